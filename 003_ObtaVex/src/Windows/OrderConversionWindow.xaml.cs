/*
 * Runs a modal dialog that builds a sales invoice from one party's open sales orders. The user
 * picks a party and loads that party's orders, as returned by the conversion service, into a
 * tickable grid. The user then loads the ticked orders' items that still have pending quantity
 * into an editable lines grid, adjusts the convert quantities and converts. The order ids used to
 * build the lines are kept, so conversion can tell when the ticked set has since changed. On
 * success the service's invoice is exposed through ResultSalesInvoiceDto and the dialog closes
 * with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class OrderConversionWindow : Window
{
    private readonly IDocumentConversionService _conversionService;
    private readonly IDatabaseManager _databaseManager;
    private readonly int? _initialPartyId;
    /// <summary>
    /// Order ids whose items are currently shown in ConversionLines. It is compared element by
    /// element with the current selection, which works because both lists come from PendingOrders
    /// in the same order.
    /// </summary>
    private List<int> _linesOrderIds = new();

    public ObservableCollection<OrderPickRow> PendingOrders { get; } = new();
    public ObservableCollection<OrderConvertLineRow> ConversionLines { get; } = new();
    /// <summary>
    /// Stays null until a conversion succeeds, so callers should read it only after DialogResult is
    /// true.
    /// </summary>
    public SalesInvoiceDto? ResultSalesInvoiceDto { get; private set; }

    public OrderConversionWindow(int? initialPartyId = null)
    {
        InitializeComponent();
        _conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _initialPartyId = initialPartyId;

        InventoryLabelSettings.ApplyToDataGrid(LinesGrid);
        OrdersGrid.ItemsSource = PendingOrders;
        LinesGrid.ItemsSource = ConversionLines;
        // Parties are loaded before SelectedValue is set, so the preset id can be matched against
        // each party's Id.
        LoadParties();
        if (_initialPartyId.HasValue)
            PartyCombo.SelectedValue = _initialPartyId.Value;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Orders load on their own only when a party was preset. Otherwise focus starts on the
        // party box.
        if (_initialPartyId.HasValue)
            await LoadPendingOrdersAsync();
        if (PendingOrders.Count > 0)
            FocusOrdersGrid();
        else
            PartyCombo.Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
            return;
        }

        if (e.Key == Key.F5)
        {
            e.Handled = true;
            // The task is not awaited; load errors are caught inside and shown in ErrorText.
            _ = LoadPendingOrdersAsync();
            return;
        }

        if (e.Key == Key.F6)
        {
            e.Handled = true;
            _ = LoadConversionLinesAsync();
            return;
        }

        if (KeyboardService.IsKey(e, Key.F10))
        {
            e.Handled = true;
            // The current cell is committed first, so a convert quantity still being typed is in
            // its row before validation reads it.
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            Convert_Click(sender, e);
        }
    }

    private void OrdersGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Space or Key.Return)
        {
            e.Handled = true;
            ToggleSelectedOrder();
        }
        else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            foreach (var row in PendingOrders)
                row.IsSelected = true;
        }
        else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            foreach (var row in PendingOrders)
                row.IsSelected = false;
        }
    }

    private void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return)
            return;

        e.Handled = true;
        LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        // Enter steps to the next row and reopens editing there. On the last row it hands focus to
        // the Convert button instead.
        if (LinesGrid.SelectedIndex < LinesGrid.Items.Count - 1)
        {
            LinesGrid.SelectedIndex++;
            LinesGrid.CurrentItem = LinesGrid.SelectedItem;
            LinesGrid.BeginEdit();
            return;
        }

        ConvertButton.Focus();
    }

    private void ToggleSelectedOrder()
    {
        if (OrdersGrid.SelectedItem is not OrderPickRow row)
            return;
        row.IsSelected = !row.IsSelected;
    }

    private void FocusOrdersGrid()
    {
        // With no rows there is nothing to select, so the grid is only focused.
        if (PendingOrders.Count == 0)
        {
            OrdersGrid.Focus();
            return;
        }

        OrdersGrid.SelectedIndex = 0;
        OrdersGrid.CurrentItem = OrdersGrid.Items[0];
        // Layout is updated before scrolling so the first row's container exists when
        // ScrollIntoView and focus run.
        OrdersGrid.UpdateLayout();
        OrdersGrid.ScrollIntoView(OrdersGrid.Items[0]);
        OrdersGrid.Focus();
        Keyboard.Focus(OrdersGrid);
    }

    private void FocusLinesGrid()
    {
        if (ConversionLines.Count == 0)
            return;
        LinesGrid.SelectedIndex = 0;
        LinesGrid.CurrentItem = LinesGrid.Items[0];
        // The cell in column index 4 is made current, so BeginEdit below opens editing in that
        // column of the first row.
        LinesGrid.CurrentCell = new DataGridCellInfo(LinesGrid.Items[0], LinesGrid.Columns[4]);
        LinesGrid.UpdateLayout();
        LinesGrid.ScrollIntoView(LinesGrid.Items[0]);
        LinesGrid.Focus();
        Keyboard.Focus(LinesGrid);
        LinesGrid.BeginEdit();
    }

    private void LoadParties()
    {
        // The context is disposed once ToList has run. AsNoTracking is enough because the parties
        // are only displayed.
        using var context = _databaseManager.GetMasterContext();
        PartyCombo.ItemsSource = context.Parties
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToList();
        PartyCombo.DisplayMemberPath = "Name";
        PartyCombo.SelectedValuePath = "Id";
    }

    private async void LoadOrders_Click(object sender, RoutedEventArgs e)
    {
        await LoadPendingOrdersAsync();
    }

    private async Task LoadPendingOrdersAsync()
    {
        // Both lists are cleared, so lines from an earlier party or order set cannot survive into
        // a conversion.
        PendingOrders.Clear();
        ConversionLines.Clear();
        ErrorText.Text = string.Empty;
        // A null selection fails this pattern as well, covering the case where no party is chosen.
        if (PartyCombo.SelectedValue is not int partyId)
        {
            ErrorText.Text = "Select a party.";
            return;
        }

        try
        {
            var orders = await _conversionService.GetPendingSalesOrders(partyId);
            foreach (var order in orders)
            {
                PendingOrders.Add(new OrderPickRow
                {
                    OrderId = order.Id,
                    OrderNo = order.OrderNo,
                    OrderDate = order.OrderDate,
                    NetTotal = order.NetTotal,
                    Status = order.Status
                });
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }

        if (PendingOrders.Count > 0)
            FocusOrdersGrid();
    }

    private async void LoadLines_Click(object sender, RoutedEventArgs e)
    {
        await LoadConversionLinesAsync();
    }

    private async Task LoadConversionLinesAsync()
    {
        ConversionLines.Clear();
        ErrorText.Text = string.Empty;
        var selectedIds = PendingOrders.Where(o => o.IsSelected).Select(o => o.OrderId).ToList();
        if (selectedIds.Count == 0)
        {
            ErrorText.Text = "Select at least one order.";
            return;
        }
        // This is recorded before the query runs, so it reflects the attempted selection even when
        // the load fails.
        _linesOrderIds = selectedIds;

        try
        {
            using var context = _databaseManager.GetActiveYearContext();
            // Only items with pending quantity above zero become lines. Fully delivered items
            // never appear.
            var items = await context.SalesOrderItems.AsNoTracking()
                .Where(i => selectedIds.Contains(i.SalesOrderId) && i.PendingQty > 0)
                .ToListAsync();
            // The whole order is stored by id only so each line can show its order number.
            var orderNos = await context.SalesOrders.AsNoTracking()
                .Where(o => selectedIds.Contains(o.Id))
                .ToDictionaryAsync(o => o.Id, o => o);

            // The list is cleared again after the awaits, so two overlapping loads, such as F6
            // pressed twice, do not leave duplicate rows.
            ConversionLines.Clear();
            foreach (var item in items)
            {
                // If the order is not found, order is null and the line shows an empty order
                // number.
                orderNos.TryGetValue(item.SalesOrderId, out var order);
                ConversionLines.Add(new OrderConvertLineRow
                {
                    ItemId = item.Id,
                    OrderNo = order?.OrderNo ?? string.Empty,
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo ?? string.Empty,
                    PendingQty = item.PendingQty,
                    ConvertQty = item.PendingQty,
                    Rate = item.Rate
                });
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }

        if (ConversionLines.Count > 0)
            FocusLinesGrid();
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        // The selection is read again at convert time. If it differs from the one used to load the
        // lines, the lines are reloaded for review instead of converting.
        var selectedIds = PendingOrders.Where(o => o.IsSelected).Select(o => o.OrderId).ToList();
        if (selectedIds.Count == 0)
        {
            ErrorText.Text = "Select at least one order.";
            return;
        }

        // For example, the lines were loaded for orders [3, 7] and the user then unticks 7. The
        // selection [3] differs, so the lines are rebuilt for [3] and nothing is converted this
        // time. The hint appears only if the reload set no error of its own.
        if (ConversionLines.Count > 0 && !_linesOrderIds.SequenceEqual(selectedIds))
        {
            await LoadConversionLinesAsync();
            if (ErrorText.Text.Length == 0)
                ErrorText.Text = "Order selection changed. Check the reloaded lines and convert again.";
            return;
        }

        // When no lines were ever loaded, they are loaded now and conversion continues at once,
        // with every line at its full pending quantity.
        if (ConversionLines.Count == 0)
        {
            await LoadConversionLinesAsync();
            if (ConversionLines.Count == 0)
            {
                ErrorText.Text = "No pending items on selected orders.";
                return;
            }
        }

        // A line with pending 10 and convert 12 fails this check. A convert quantity of 0 is
        // allowed and simply leaves that line out.
        var invalid = ConversionLines.Any(l => l.ConvertQty < 0 || l.ConvertQty > l.PendingQty);
        if (invalid)
        {
            ErrorText.Text = "Convert quantity must be between 0 and pending quantity.";
            return;
        }

        // Only positive quantities are sent, keyed by item id. Each line comes from a distinct
        // item, so the keys do not collide.
        var qtyByItem = ConversionLines
            .Where(l => l.ConvertQty > 0)
            .ToDictionary(l => l.ItemId, l => l.ConvertQty);
        if (qtyByItem.Count == 0)
        {
            ErrorText.Text = "Enter at least one convert quantity.";
            return;
        }

        try
        {
            // If the service throws, the dialog stays open and shows the message, so the user can
            // correct the lines and retry.
            ResultSalesInvoiceDto = await _conversionService.ConvertOrdersToSalesInvoice(selectedIds, qtyByItem);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/// <summary>
/// Only IsSelected raises change notifications. This lets the grid's check state follow Space/Enter
/// toggles and Ctrl+A/Ctrl+D, while the other values are fixed once the row is built.
/// </summary>
public sealed class OrderPickRow : INotifyPropertyChanged
{
    private bool _isSelected;
    public int OrderId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public decimal NetTotal { get; set; }
    public OrderStatus Status { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value again raises no notification.
            if (_isSelected == value)
                return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A plain row without notifications. ConvertQty is written by grid editing and read back in
/// Convert_Click, and the other values are set once from the order item.
/// </summary>
public sealed class OrderConvertLineRow
{
    public int ItemId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public decimal PendingQty { get; set; }
    public decimal ConvertQty { get; set; }
    public decimal Rate { get; set; }
}
