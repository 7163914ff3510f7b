using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Joins an entry screen to its party product order panel: loads the selected party's earlier
/// products, hides the ones already on the bill, hands a picked product back to the screen and
/// shows or hides the panel with F6.
/// </summary>
public sealed class PartyProductOrderHost : IDisposable
{
    private readonly PartyProductOrderPanel _panel;
    private readonly GridSplitter _splitter;
    private readonly ICrossYearHistoryService _historyService;
    private readonly Func<int?> _getPartyId;
    private readonly Func<string?> _getPartyName;
    private readonly Func<IReadOnlyCollection<int>> _getEnteredProductIds;
    private readonly Action<PartySalesProductSummaryLine> _applyProduct;

    private List<PartySalesProductSummaryLine> _partyRows = new();
    private int? _loadedPartyId;
    private int _loadVersion;
    private bool _disposed;

    public PartyProductOrderHost(
        PartyProductOrderPanel panel,
        GridSplitter splitter,
        ICrossYearHistoryService historyService,
        Func<int?> getPartyId,
        Func<string?> getPartyName,
        Func<IReadOnlyCollection<int>> getEnteredProductIds,
        Action<PartySalesProductSummaryLine> applyProduct)
    {
        _panel = panel;
        _splitter = splitter;
        _historyService = historyService;
        _getPartyId = getPartyId;
        _getPartyName = getPartyName;
        _getEnteredProductIds = getEnteredProductIds;
        _applyProduct = applyProduct;

        var preferences = TransactionEntryHistoryPreferencesService.Get();
        _panel.ApplyPanelWidth(preferences.PartyOrderPanelWidth);
        SetPanelVisible(preferences.PartyOrderPanelAutoOn);

        _panel.ProductPickRequested += OnProductPickRequested;
    }

    private bool IsPanelVisible => _panel.Visibility == Visibility.Visible;

    /// <summary>
    /// Called when the screen's party changes. The party's products are loaded only while the
    /// panel is shown; a hidden panel loads them when it is opened.
    /// </summary>
    public void OnPartyChanged()
    {
        if (_disposed)
            return;

        _panel.SetPartyDisplay(_getPartyName());
        if (IsPanelVisible)
            LoadPartyRows();
        else
            _loadedPartyId = null;
    }

    /// <summary>
    /// Called when the bill's lines change, so products already entered drop out of the list.
    /// </summary>
    public void OnItemsChanged()
    {
        if (_disposed || !IsPanelVisible)
            return;

        ShowRows();
    }

    /// <summary>
    /// F6 shows or hides the panel. Returns true when the key was handled.
    /// </summary>
    public bool HandlePreviewKeyDown(KeyEventArgs e)
    {
        if (_disposed || e.Key != Key.F6 || Keyboard.Modifiers != ModifierKeys.None)
            return false;

        e.Handled = true;
        SetPanelVisible(!IsPanelVisible);
        if (IsPanelVisible)
        {
            _panel.SetPartyDisplay(_getPartyName());
            if (_loadedPartyId != _getPartyId())
                LoadPartyRows();
            else
                ShowRows();
        }

        return true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _panel.ProductPickRequested -= OnProductPickRequested;
    }

    private void SetPanelVisible(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _panel.Visibility = visibility;
        _splitter.Visibility = visibility;
    }

    private void OnProductPickRequested(object? sender, PartySalesProductSummaryLine line)
    {
        if (_disposed)
            return;

        _applyProduct(line);
    }

    /// <summary>
    /// Loads the party's products. A load that finishes after a newer one started is dropped, so
    /// switching parties quickly never shows the earlier party's list.
    /// </summary>
    private async void LoadPartyRows()
    {
        var version = ++_loadVersion;
        var partyId = _getPartyId();
        _loadedPartyId = partyId;

        if (partyId is not > 0)
        {
            _partyRows = new List<PartySalesProductSummaryLine>();
            _panel.SetRows(_partyRows);
            return;
        }

        _panel.SetStatus("Loading…");
        try
        {
            var rows = await _historyService.GetPartySalesProductSummary(partyId.Value);
            if (_disposed || version != _loadVersion)
                return;

            _partyRows = rows ?? new List<PartySalesProductSummaryLine>();
            ShowRows();
        }
        catch (Exception ex)
        {
            if (_disposed || version != _loadVersion)
                return;

            _loadedPartyId = null;
            _panel.SetStatus("Could not load party products: " + ex.Message);
        }
    }

    private void ShowRows()
    {
        var entered = _getEnteredProductIds();
        _panel.SetRows(entered.Count == 0
            ? _partyRows
            : _partyRows.Where(r => !entered.Contains(r.ProductId)));
    }
}
