/*
 * Shows a modal grid where the user spreads a capped amount over one party's pending credit or
 * debit notes. The constructor copies each source note into an observable row bound to the grid.
 * The caller may then prefill allocations through one of the ApplyExisting methods, which match
 * rows by note number. Totals are recomputed from the rows after every edit, prefill and
 * auto-allocation. Confirming validates the rows, fills all three result lists from the same rows
 * and sets DialogResult true; Enter or Cancel closes with false and leaves the lists empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Models.DTOs;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObtaVex.Windows;

public partial class CnDnAdjustmentPickerWindow : Window
{
    /// <summary>
    /// Cap on the sum of all row allocations; it is shown in the header, tested by the
    /// over-allocation checks and used as the budget for auto-allocation.
    /// </summary>
    private readonly decimal _maxAdjustableAmount;
    private readonly bool _isCreditNote;
    /// <summary>
    /// Bound as the grid's ItemsSource, so cell edits write back to AllocateAmount; every total is
    /// recomputed from this collection.
    /// </summary>
    private readonly ObservableCollection<CnDnPickerRow> _rows = new();

    /// <summary>
    /// Starts as an empty list so a caller reading it after cancel gets no adjustments rather than
    /// null; only ConfirmAndClose replaces it.
    /// </summary>
    public IReadOnlyList<SalesInvoiceCreditAdjustmentDto> SelectedCreditAdjustments { get; private set; } = new List<SalesInvoiceCreditAdjustmentDto>();
    public IReadOnlyList<PurchaseInvoiceCreditAdjustmentDto> SelectedPurchaseCreditAdjustments { get; private set; } = new List<PurchaseInvoiceCreditAdjustmentDto>();
    public IReadOnlyList<PurchaseInvoiceDebitAdjustmentDto> SelectedDebitAdjustments { get; private set; } = new List<PurchaseInvoiceDebitAdjustmentDto>();

    public CnDnAdjustmentPickerWindow(
        string partyName,
        decimal maxAdjustableAmount,
        IEnumerable<CnDnPickerSource> notes,
        bool isCreditNote)
    {
        InitializeComponent();
        _maxAdjustableAmount = maxAdjustableAmount;
        _isCreditNote = isCreditNote;

        var noteType = isCreditNote ? "Credit Notes" : "Debit Notes";
        HeaderText.Text = $"Select {noteType} for {partyName}. Max adjustable: ₹ {maxAdjustableAmount:N2}";

        foreach (var note in notes)
        {
            // Each row starts with AllocateAmount 0; the note, adjusted and pending amounts are
            // copied as given and not recomputed here.
            _rows.Add(new CnDnPickerRow
            {
                NoteId = note.NoteId,
                NoteNo = note.NoteNo,
                NoteDate = note.NoteDate,
                NoteAmount = note.NoteAmount,
                AdjustedAmount = note.AdjustedAmount,
                PendingAmount = note.PendingAmount
            });
        }

        NotesGrid.ItemsSource = _rows;
        // Shows the full adjustable amount in gray before anything is allocated.
        UpdateTotal();
    }

    /// <summary>
    /// Matches rows by note number, ignoring case. An adjustment with no matching row is dropped,
    /// and for duplicate numbers only the first row is set. A later entry with the same number
    /// overwrites an earlier one.
    /// </summary>
    public void ApplyExistingAdjustments(IEnumerable<SalesInvoiceCreditAdjustmentDto> existing)
    {
        foreach (var adj in existing)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.NoteNo, adj.CreditNoteNo, StringComparison.OrdinalIgnoreCase));
            if (row != null)
                row.AllocateAmount = adj.AdjustedAmount;
        }

        UpdateTotal();
    }

    /// <summary>
    /// Same matching and overwrite rules as ApplyExistingAdjustments, for purchase credit
    /// adjustments.
    /// </summary>
    public void ApplyExistingAdjustmentsForPurchase(IEnumerable<PurchaseInvoiceCreditAdjustmentDto> existing)
    {
        foreach (var adj in existing)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.NoteNo, adj.CreditNoteNo, StringComparison.OrdinalIgnoreCase));
            if (row != null)
                row.AllocateAmount = adj.AdjustedAmount;
        }

        UpdateTotal();
    }

    /// <summary>
    /// Same matching and overwrite rules, keyed on the debit note number.
    /// </summary>
    public void ApplyExistingAdjustmentsForDebit(IEnumerable<PurchaseInvoiceDebitAdjustmentDto> existing)
    {
        foreach (var adj in existing)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.NoteNo, adj.DebitNoteNo, StringComparison.OrdinalIgnoreCase));
            if (row != null)
                row.AllocateAmount = adj.AdjustedAmount;
        }

        UpdateTotal();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // With no rows there is no cell to edit, and reading Items[0] would throw.
        if (_rows.Count == 0)
        {
            NotesGrid.Focus();
            return;
        }

        // Select the first row
        NotesGrid.SelectedIndex = 0;

        // Force proper current item and cell context
        NotesGrid.CurrentItem = NotesGrid.Items[0];
        // Index 5 must be the Allocate column as laid out in the XAML; the Tab handler relies on
        // the same index, so reordering columns affects both places.
        NotesGrid.CurrentCell = new DataGridCellInfo(NotesGrid.Items[0], NotesGrid.Columns[5]); // Allocate column

        // Ensure the grid is visible and updated
        NotesGrid.UpdateLayout();
        NotesGrid.ScrollIntoView(NotesGrid.Items[0]);

        NotesGrid.Focus();
        Keyboard.Focus(NotesGrid);

        // Begin editing the Allocate cell for immediate keyboard input
        NotesGrid.BeginEdit();
    }

    /// <summary>
    /// Deferred through the dispatcher so UpdateTotal runs after the edited value has been
    /// committed to the row; reading it during this event would still see the old AllocateAmount.
    /// </summary>
    private void NotesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // After editing ends, update totals once the grid is back to normal state
        Dispatcher.BeginInvoke(new Action(UpdateTotal));
    }

    /// <summary>
    /// The window's preview handler runs before the focused grid's handler, so these keys are seen
    /// here first.
    /// </summary>
    private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter key = Cancel (no adjustment, just close)
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
            return;
        }

        // Ctrl+A = Auto-allocate available notes in date order
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
        {
            e.Handled = true;
            AutoAllocate_Click(this, new RoutedEventArgs());
            return;
        }

        // Tab on Adjust button = Close dialog (only if over-allocation is resolved)
        if (e.Key == Key.Tab && Keyboard.FocusedElement == OkButton)
        {
            // When over-allocated, Tab is left unhandled and moves focus normally instead of
            // confirming.
            if (IsOverAllocated())
            {
                // Don't close if over-allocated - let Tab do its normal cycling
                return;
            }

            e.Handled = true;
            // ConfirmAndClose still rejects a zero total or a row above its pending amount, so
            // this can show a message instead of closing.
            ConfirmAndClose();
            return;
        }
    }

    private void NotesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter key = Cancel (no adjustment, just close)
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
            return;
        }

        // Ctrl+A = Auto-allocate available notes in date order
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
        {
            e.Handled = true;
            AutoAllocate_Click(this, new RoutedEventArgs());
            return;
        }

        // Tab key (handled at DataGrid level to stop DataGrid from stealing Tab)
        if (e.Key == Key.Tab)
        {
            e.Handled = true; // Always suppress DataGrid's Tab handling
            
            // Try to move to next row
            NotesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            UpdateTotal();

            if (NotesGrid.SelectedIndex < NotesGrid.Items.Count - 1)
            {
                // Move to next row if there are more rows
                NotesGrid.SelectedIndex++;
                NotesGrid.CurrentItem = NotesGrid.SelectedItem;
                NotesGrid.CurrentCell = new DataGridCellInfo(NotesGrid.SelectedItem, NotesGrid.Columns[5]); // Allocate column
                NotesGrid.BeginEdit();
                return;
            }

            // No more rows - move to Adjust button if not over-allocated and total > 0
            if (!IsOverAllocated() && GetTotalAllocated() > 0)
            {
                OkButton.Focus();
            }
            return;
        }
    }

    private decimal GetTotalAllocated()
    {
        // Negative entries are left out, so they neither lower the total nor count toward the cap.
        // Rows of 100, -50 and 30 give 130.
        return _rows.Where(r => r.AllocateAmount > 0).Sum(r => r.AllocateAmount);
    }

    private decimal GetRemainingAmount()
    {
        var totalAllocated = GetTotalAllocated();
        // Floors at zero; when over the cap, UpdateTotal shows the excess instead of the
        // remainder.
        return Math.Max(0, _maxAdjustableAmount - totalAllocated);
    }

    private bool IsOverAllocated()
    {
        return GetTotalAllocated() > _maxAdjustableAmount;
    }

    private void UpdateTotal()
    {
        var totalAllocated = GetTotalAllocated();
        var remaining = GetRemainingAmount();
        // Positive only when over-allocated and used only in that branch. A cap of 500 with 650
        // allocated gives 150.
        var overAmount = totalAllocated - _maxAdjustableAmount;

        if (totalAllocated == 0)
        {
            TotalText.Text = $"Adjustable: ₹ {_maxAdjustableAmount:N2}";
            TotalText.Foreground = Brushes.Gray;
        }
        else if (IsOverAllocated())
        {
            TotalText.Text = $"⚠ Over by ₹ {overAmount:N2}";
            TotalText.Foreground = Brushes.Red;
        }
        else
        {
            TotalText.Text = $"Allocated: ₹ {totalAllocated:N2} | Remaining: ₹ {remaining:N2}";
            TotalText.Foreground = Brushes.DarkGreen;
        }
    }

    private void AutoAllocate_Click(object sender, RoutedEventArgs e)
    {
        // Allocate the available adjustable amount across available notes in date order.
        var remaining = _maxAdjustableAmount;
        // Fills the oldest note first, with note number breaking ties on the same date. With a cap
        // of 1000 and pending amounts 600, 300 and 400 in date order, the rows get 600, 300 and
        // 100, and any later row gets 0.
        foreach (var row in _rows.OrderBy(r => r.NoteDate).ThenBy(r => r.NoteNo))
        {
            if (remaining <= 0)
            {
                // Rows reached after the budget is used up are cleared, which overwrites any
                // manual entry.
                row.AllocateAmount = 0;
                continue;
            }

            var allocation = Math.Min(row.PendingAmount, remaining);
            // A zero or negative pending amount leaves the row at 0.
            row.AllocateAmount = allocation > 0 ? allocation : 0;
            remaining -= allocation;
        }

        UpdateTotal();

        // If allocation is valid (not over-allocated) and total > 0, move focus to Adjust button
        if (!IsOverAllocated() && GetTotalAllocated() > 0)
        {
            OkButton.Focus();
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ConfirmAndClose();
    }

    private void ConfirmAndClose()
    {
        // Checks run in order: zero total, total over the cap, then per-row overage. Only the
        // first failure is reported.
        var totalAllocated = GetTotalAllocated();

        // Handle no allocation case
        if (totalAllocated == 0)
        {
            MessageBox.Show("Please allocate at least one note.", "No Adjustment",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Handle over-allocation case
        if (IsOverAllocated())
        {
            var excess = totalAllocated - _maxAdjustableAmount;
            
            MessageBox.Show(
                $"Allocated total ₹ {totalAllocated:N2} exceeds maximum adjustable ₹ {_maxAdjustableAmount:N2} by ₹ {excess:N2}.",
                "Over Allocation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            
            return;
        }

        // Handle a row allocated beyond its note's pending amount
        var overRow = _rows.FirstOrDefault(r => r.AllocateAmount > 0 && r.AllocateAmount > r.PendingAmount);
        if (overRow != null)
        {
            MessageBox.Show(
                $"Allocated ₹ {overRow.AllocateAmount:N2} on {overRow.NoteNo} exceeds its pending ₹ {overRow.PendingAmount:N2}.",
                "Over Allocation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Valid allocation - select allocated notes
        var allocated = _rows.Where(r => r.AllocateAmount > 0).ToList();

        // All three lists are built from the same rows whatever the note type. The caller reads
        // the one matching its invoice; each item carries the row's id, number, date and allocated
        // amount.
        SelectedCreditAdjustments = allocated
            .Select(r => new SalesInvoiceCreditAdjustmentDto
            {
                CreditNoteId = r.NoteId,
                CreditNoteNo = r.NoteNo,
                CreditNoteDate = r.NoteDate,
                AdjustedAmount = r.AllocateAmount
            })
            .ToList();

        SelectedPurchaseCreditAdjustments = allocated
            .Select(r => new PurchaseInvoiceCreditAdjustmentDto
            {
                CreditNoteId = r.NoteId,
                CreditNoteNo = r.NoteNo,
                CreditNoteDate = r.NoteDate,
                AdjustedAmount = r.AllocateAmount
            })
            .ToList();

        SelectedDebitAdjustments = allocated
            .Select(r => new PurchaseInvoiceDebitAdjustmentDto
            {
                DebitNoteId = r.NoteId,
                DebitNoteNo = r.NoteNo,
                DebitNoteDate = r.NoteDate,
                AdjustedAmount = r.AllocateAmount
            })
            .ToList();

        DialogResult = true;
        Close();
    }


    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The Selected lists are left as they were set at construction, so the caller sees no
        // adjustments.
        DialogResult = false;
        Close();
    }
}

/// <summary>
/// Per-note input supplied by the caller; the constructor copies it field for field into a
/// CnDnPickerRow.
/// </summary>
public sealed class CnDnPickerSource
{
    public int NoteId { get; init; }
    public string NoteNo { get; init; } = string.Empty;
    public DateTime NoteDate { get; init; }
    public decimal NoteAmount { get; init; }
    public decimal AdjustedAmount { get; init; }
    public decimal PendingAmount { get; init; }
}

/// <summary>
/// Grid row whose only settable value after creation is AllocateAmount. It raises change
/// notification so values set by prefill and auto-allocation appear in the grid.
/// </summary>
public sealed class CnDnPickerRow : INotifyPropertyChanged
{
    private decimal _allocateAmount;
    public int NoteId { get; init; }
    public string NoteNo { get; init; } = string.Empty;
    public DateTime NoteDate { get; init; }
    public decimal NoteAmount { get; init; }
    public decimal AdjustedAmount { get; init; }
    public decimal PendingAmount { get; init; }
    public decimal AllocateAmount
    {
        get => _allocateAmount;
        set
        {
            // No notification is raised when the value is unchanged, which avoids redundant grid
            // refreshes.
            if (_allocateAmount == value)
                return;
            _allocateAmount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllocateAmount)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
