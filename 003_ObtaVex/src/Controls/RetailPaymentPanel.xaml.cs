/*
 * Shows a retail bill's split of its net total across payment lines in an editable grid, filled
 * either from the Transaction Entry setup slots or from lines saved on a bill. Amount allocation,
 * pending-line recalculation, validation and DTO conversion are handed to
 * RetailPaymentAllocationHelper. The _loading flag is raised whenever code rather than the user
 * changes amounts, so those changes are not fed back into reallocation. SyncNetTotal and
 * ApplyDocumentAmounts only act once a load has produced lines. Pressing Enter walks down the
 * editable amount rows and raises NavigationCompleted after the last one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.Enums;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.Controls;

public partial class RetailPaymentPanel : UserControl
{
    /// <summary>
    /// Each load replaces this collection, so PropertyChanged handlers are attached per line
    /// instance and must be detached in Clear.
    /// </summary>
    private ObservableCollection<RetailPaymentLineViewModel> _lines = new();
    /// <summary>
    /// Stored by each load and by SyncNetTotal; reused by edits and by TryValidate.
    /// </summary>
    private decimal _netTotal;
    /// <summary>
    /// While true, Line_PropertyChanged ignores Amount changes, which stops reallocation from
    /// re-entering itself.
    /// </summary>
    private bool _loading;

    public RetailPaymentPanel()
    {
        InitializeComponent();
    }

    public bool HasLines => _lines.Count > 0;
    /// <summary>
    /// Handlers are detached before the lines are dropped so old view models no longer call back;
    /// _netTotal is left unchanged.
    /// </summary>
    public void Clear()
    {
        foreach (var line in _lines)
            line.PropertyChanged -= Line_PropertyChanged;
        _lines.Clear();
        PaymentLinesGrid.ItemsSource = null;
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Raised when Enter moves past the last editable amount row.
    /// </summary>
    public event Action? NavigationCompleted;

    /// <summary>New retail transaction — default slots from Transaction Entry setup.</summary>
    public void LoadFromSettings(TransactionEntrySettings settings, decimal netTotal)
    {
        Clear();
        if (!settings.RetailPaymentModesEnabled)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        int? cashPartyId = null;
        // If the ledger service cannot be resolved or throws, cashPartyId stays null and the slots
        // are built without a cash ledger.
        try
        {
            cashPartyId = App.Services.GetRequiredService<ISystemLedgerAccountService>()
                .GetPartyId(SystemLedgerRole.CashAccount);
        }
        catch
        {
        }

        _loading = true;
        _netTotal = netTotal;
        // Slots are normalized, given default ledgers, and then turned into lines carrying the net
        // total.
        var slots = RetailPaymentAllocationHelper.NormalizeSlots(settings.RetailPaymentSlots);
        RetailPaymentAllocationHelper.ApplyDefaultLedgers(slots, cashPartyId, null);
        _lines = RetailPaymentAllocationHelper.CreateLines(slots, netTotal, cashPartyId);
        foreach (var line in _lines)
            line.PropertyChanged += Line_PropertyChanged;

        PaymentLinesGrid.ItemsSource = _lines;
        Visibility = _lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _loading = false;
    }

    /// <summary>Saved bill — no setup slots; show lines stored on the transaction.</summary>
    public void LoadFromDocument(IEnumerable<RetailPaymentLineDto>? paymentLines, decimal netTotal)
    {
        Clear();
        // A null sequence counts as empty and leaves the panel hidden.
        var saved = paymentLines?.ToList() ?? new List<RetailPaymentLineDto>();
        if (saved.Count == 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        _loading = true;
        _netTotal = netTotal;
        // Rows are shown in SlotIndex order, whatever order they were saved in.
        _lines = new ObservableCollection<RetailPaymentLineViewModel>(
            saved.OrderBy(l => l.SlotIndex).Select(l => new RetailPaymentLineViewModel
            {
                SlotIndex = l.SlotIndex,
                Label = l.Label,
                PartyId = l.PartyId,
                IsPendingSlot = l.IsPendingSlot,
                Amount = l.Amount
            }));

        foreach (var line in _lines)
            line.PropertyChanged += Line_PropertyChanged;

        // Runs under _loading, so the pending amount it sets does not trigger OnAmountEdited.
        RetailPaymentAllocationHelper.RecomputePending(_lines, netTotal);
        PaymentLinesGrid.ItemsSource = _lines;
        Visibility = Visibility.Visible;
        _loading = false;
    }

    /// <summary>Apply amounts from an existing bill while keeping preset ledger rows on screen.</summary>
    public void ApplyDocumentAmounts(IEnumerable<RetailPaymentLineDto>? paymentLines, decimal netTotal)
    {
        // Does nothing until a load has produced lines.
        if (_lines.Count == 0)
            return;

        var saved = paymentLines?.ToList() ?? new List<RetailPaymentLineDto>();
        _loading = true;
        _netTotal = netTotal;

        // Every row is zeroed first, so rows with no saved match end at 0 rather than keeping
        // their defaults.
        foreach (var line in _lines)
            line.SetAmountSilent(0);

        foreach (var dto in saved)
        {
            // Only non-pending rows receive saved amounts; the pending row is recomputed
            // afterwards from the net total.
            if (dto.Amount <= 0 && !dto.IsPendingSlot)
                continue;

            var match = FindMatchingLine(dto);
            if (match != null && !match.IsPendingSlot)
                match.SetAmountSilent(dto.Amount);
        }

        RetailPaymentAllocationHelper.RecomputePending(_lines, netTotal);
        _loading = false;
    }

    /// <summary>
    /// Tries three matches in order: same pending flag and case-insensitive label, then the same
    /// SlotIndex, then the label alone. For example, saved "Card" at slot 3 matches a preset "CARD"
    /// row at slot 2 through the first rule.
    /// </summary>
    private RetailPaymentLineViewModel? FindMatchingLine(RetailPaymentLineDto saved)
    {
        return _lines.FirstOrDefault(l =>
                   l.IsPendingSlot == saved.IsPendingSlot &&
                   string.Equals(l.Label, saved.Label, StringComparison.OrdinalIgnoreCase))
               ?? _lines.FirstOrDefault(l => l.SlotIndex == saved.SlotIndex)
               ?? _lines.FirstOrDefault(l => string.Equals(l.Label, saved.Label, StringComparison.OrdinalIgnoreCase));
    }

    public void SyncNetTotal(decimal netTotal, bool resetToCashFirst = false)
    {
        if (_lines.Count == 0) return;
        _netTotal = netTotal;
        _loading = true;

        RetailPaymentAllocationHelper.ApplyNetTotal(_lines, netTotal, resetToCashFirst);
        _loading = false;
    }
    /// <summary>
    /// Validates against the last net total stored by a load or by SyncNetTotal.
    /// </summary>
    public bool TryValidate(out string error) => RetailPaymentAllocationHelper.TryValidate(_lines, _netTotal, out error);

    public List<RetailPaymentLineDto> ToDto() => RetailPaymentAllocationHelper.ToDtoAll(_lines);

    /// <summary>
    /// Returns false when there is nothing to focus, so the caller can send focus elsewhere.
    /// </summary>
    public bool FocusFirstAmount()
    {
        if (_lines.Count == 0 || Visibility != Visibility.Visible)
            return false;

        FocusAmountRow(0);
        return true;
    }

    private void FocusAmountRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _lines.Count)
            return;

        var item = _lines[rowIndex];
        // The layout update runs before ScrollIntoView so that row containers exist. Columns[1] is
        // the column the editor opens in.
        PaymentLinesGrid.UpdateLayout();
        PaymentLinesGrid.ScrollIntoView(item);
        PaymentLinesGrid.SelectedItem = item;
        PaymentLinesGrid.CurrentCell = new DataGridCellInfo(item, PaymentLinesGrid.Columns[1]);
        PaymentLinesGrid.Focus();
        PaymentLinesGrid.BeginEdit();
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only user edits to non-pending rows reach the helper. _loading stays set during the
        // call, so amounts the helper writes to other rows are ignored here.
        if (_loading || e.PropertyName != nameof(RetailPaymentLineViewModel.Amount)) return;
        if (sender is not RetailPaymentLineViewModel line || line.IsPendingSlot) return;
        _loading = true;
        RetailPaymentAllocationHelper.OnAmountEdited(_lines, line, _netTotal);
        _loading = false;
    }

    private void PaymentLinesGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is RetailPaymentLineViewModel vm && vm.IsAmountReadOnly)
            e.Cancel = true;
    }

    private void PaymentLinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are ignored. Text that does not parse under the current culture leaves
        // Amount unchanged.
        if (e.EditAction != DataGridEditAction.Commit)
            return;
        if (e.EditingElement is TextBox tb && e.Row.Item is RetailPaymentLineViewModel vm
            && decimal.TryParse(tb.Text, out var amt))
            vm.Amount = amt;
    }

    private void PaymentLinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter is always consumed. The cell and the row are committed first so the typed amount
        // reaches the view model before focus moves.
        e.Handled = true;
        PaymentLinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        PaymentLinesGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var currentIndex = PaymentLinesGrid.Items.IndexOf(PaymentLinesGrid.CurrentItem);
        if (currentIndex < 0 && PaymentLinesGrid.SelectedItem != null)
            currentIndex = PaymentLinesGrid.Items.IndexOf(PaymentLinesGrid.SelectedItem);
        if (currentIndex < 0)
            return;

        // Skips read-only rows. With rows 0 and 2 editable and row 1 read-only, Enter on row 0
        // moves to row 2, and Enter on row 2 raises NavigationCompleted.
        for (var i = currentIndex + 1; i < _lines.Count; i++)
        {
            if (!_lines[i].IsAmountReadOnly)
            {
                FocusAmountRow(i);
                return;
            }
        }

        NavigationCompleted?.Invoke();
    }
}
