/*
 * Lets the user split a target amount across a party's outstanding bills, and optionally keep any
 * shortfall as an advance. The constructor builds one row per bill, oldest first, and every change
 * to a row's AllocateAmount is summarised by UpdateTotal. Keyboard handlers and buttons all go
 * through the same helpers: ApplyRowAllocate, MoveAllocateRow, AutoAllocate_Click,
 * ConfirmFullMatch and AdvanceRemainder_Click. SelectedAllocations, AdvanceAmount and Accepted are
 * filled only by ConfirmFullMatch or AdvanceRemainder_Click. When settlement is required, the
 * _allowClose flag lets the window close only through those paths.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Windows;

public partial class BillAllocationPickerWindow : Window
{
    private readonly decimal _targetAmount;
    private readonly bool _requireSettlement;
    private readonly ObservableCollection<BillPickerRow> _rows = new();
    /// <summary>
    /// Set just before each deliberate Close(). Window_Closing cancels any other close, such as the
    /// title bar or Alt+F4, while settlement is required.
    /// </summary>
    private bool _allowClose;

    public IReadOnlyList<BillAllocationDto> SelectedAllocations { get; private set; } = new List<BillAllocationDto>();
    public decimal AdvanceAmount { get; private set; }
    public bool Accepted { get; private set; }

    public BillAllocationPickerWindow(
        string partyName,
        decimal targetAmount,
        IEnumerable<OutstandingBillPickerSource> bills,
        bool requireSettlement = false)
    {
        InitializeComponent();
        _targetAmount = targetAmount;
        _requireSettlement = requireSettlement;
        HeaderText.Text = $"Select bills for {partyName}. Target: ₹ {targetAmount:N2}";
        if (_requireSettlement)
        {
            HintText.Text = "Bill-to-Bill: allocate bills to match the target, or use OK + Advance Remainder for any leftover. Cancel is blocked.";
            CancelButton.IsEnabled = false;
            CancelButton.Opacity = 0.5;
        }

        var cumulative = 0m;
        // Rows are ordered by date, then by bill number, and keep a running total of pending
        // amounts. For example, pending amounts of 100 and 250 give cumulative values of 100 and
        // 350. The source's CumulativeAmount is not copied.
        foreach (var bill in bills.OrderBy(b => b.BillDate).ThenBy(b => b.BillNo))
        {
            cumulative += bill.PendingAmount;
            _rows.Add(new BillPickerRow
            {
                BillNo = bill.BillNo,
                BillDate = bill.BillDate,
                BillAmount = bill.BillAmount,
                ReceivedAmount = bill.ReceivedAmount,
                PendingAmount = bill.PendingAmount,
                Days = bill.Days,
                Age = bill.Age,
                CumulativeAmount = cumulative,
            });
        }

        BillsGrid.ItemsSource = _rows;
        UpdateTotal();
    }

    /// <summary>
    /// Call this after construction, because it needs the rows to exist. Bill numbers are matched
    /// without regard to case, and an allocation for an unknown bill is dropped. If the same bill
    /// appears twice, the later amount overwrites the earlier one.
    /// </summary>
    public void ApplyExistingAllocations(IEnumerable<BillAllocationDto> existing)
    {
        foreach (var alloc in existing)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.BillNo, alloc.BillNumber, StringComparison.OrdinalIgnoreCase));
            if (row != null)
                row.AllocateAmount = alloc.AllocatedAmount;
        }

        UpdateTotal();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // IsDefault is switched on only at ApplicationIdle priority, after the input and layout
        // work already queued has run.
        Dispatcher.BeginInvoke(() =>
        {
            OkButton.IsDefault = true;
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        if (_rows.Count == 0)
            return;

        SelectAllocateRow(0, beginEdit: true);
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose || !_requireSettlement)
            return;

        e.Cancel = true;
        MessageBox.Show(
            "Bill-to-Bill settlement is required.\n\n" +
            "• Allocate bills until the target matches, then OK\n" +
            "• Or click OK + Advance Remainder for any leftover amount",
            "Bill Adjustment",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so both forms
    /// are checked.
    /// </summary>
    private static bool IsAutoAllocateKey(KeyEventArgs e) =>
        Keyboard.Modifiers == ModifierKeys.Alt &&
        (e.Key == Key.A || (e.Key == Key.System && e.SystemKey == Key.A));

    private static bool IsAdvanceKey(KeyEventArgs e) =>
        Keyboard.Modifiers == ModifierKeys.Alt &&
        (e.Key == Key.V || (e.Key == Key.System && e.SystemKey == Key.V));

    private void BillsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding fires before the edited value reaches the row. Deferring the call lets
        // the total read the committed amount.
        Dispatcher.BeginInvoke(UpdateTotal);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsAutoAllocateKey(e))
        {
            e.Handled = true;
            AutoAllocate_Click(sender, e);
            return;
        }

        if (IsAdvanceKey(e))
        {
            e.Handled = true;
            AdvanceRemainder_Click(sender, e);
            return;
        }

        if (e.Key == Key.Enter && ReferenceEquals(Keyboard.FocusedElement, OkButton) && IsMatched())
        {
            e.Handled = true;
            ConfirmFullMatch();
        }
    }

    private void BillsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsAutoAllocateKey(e))
        {
            e.Handled = true;
            AutoAllocate_Click(sender, e);
            return;
        }

        if (IsAdvanceKey(e))
        {
            e.Handled = true;
            AdvanceRemainder_Click(sender, e);
            return;
        }

        // The edit is committed first so that any typed amount is on the row. Space clears a row
        // that already has an amount, while F2, or Space on an empty row, fills it up to what is
        // left of the target.
        if (e.Key == Key.Space || e.Key == Key.F2)
        {
            e.Handled = true;
            BillsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            if (BillsGrid.CurrentItem is BillPickerRow currentRow)
            {
                if (e.Key == Key.Space && currentRow.AllocateAmount > 0)
                    currentRow.AllocateAmount = 0;
                else
                    ApplyRowAllocate(currentRow);
                UpdateTotal();

                if (IsMatched())
                    FocusOkButton();
            }

            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            BillsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            if (IsMatched())
            {
                FocusOkButton();
                return;
            }

            // Shift+Enter moves up a row and plain Enter moves down. When the total matches, focus
            // goes to OK instead.
            MoveAllocateRow(forward: !(Keyboard.Modifiers == ModifierKeys.Shift));
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            BillsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            MoveAllocateRow(forward: false);
            return;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            BillsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            MoveAllocateRow(forward: true);
        }
    }

    private void ApplyRowAllocate(BillPickerRow row)
    {
        // The row gets the lesser of its pending amount and the target minus all other rows. For
        // example, with a target of 1000, other rows at 700 and a pending amount of 500, the row
        // gets 300. If the other rows already reach the target, the row keeps its current value.
        var remainingForRow = Math.Max(0, _targetAmount - _rows.Where(candidate => candidate != row).Sum(candidate => candidate.AllocateAmount));
        if (remainingForRow <= 0)
            return;

        row.AllocateAmount = Math.Min(row.PendingAmount, remainingForRow);
    }

    private decimal AllocatedTotal() => _rows.Sum(r => r.AllocateAmount);

    private bool IsMatched()
    {
        // Totals within 0.01 of the target count as matched.
        return Math.Abs(AllocatedTotal() - _targetAmount) < 0.01m;
    }

    private void MoveAllocateRow(bool forward)
    {
        var current = BillsGrid.CurrentItem as BillPickerRow;

        // With no current row, this jumps to the first row (forward) or the last row without
        // starting an edit. At either end of the list the current row stays put.
        if (current == null)
        {
            if (_rows.Count > 0)
                SelectAllocateRow(forward ? 0 : _rows.Count - 1, beginEdit: false);
            return;
        }

        var currentIndex = _rows.IndexOf(current);
        var targetIndex = forward ? currentIndex + 1 : currentIndex - 1;

        if (targetIndex < 0 || targetIndex >= _rows.Count)
            return;

        SelectAllocateRow(targetIndex, beginEdit: true);
    }

    private void SelectAllocateRow(int index, bool beginEdit)
    {
        if (index < 0 || index >= _rows.Count)
            return;

        var row = _rows[index];
        BillsGrid.SelectedItem = row;
        // The current cell is pinned to the allocate column so that the editor opens there.
        BillsGrid.CurrentCell = new DataGridCellInfo(row, AllocateColumn);
        BillsGrid.Focus();
        Keyboard.Focus(BillsGrid);

        if (beginEdit)
        {
            // BeginEdit is queued at Input priority so that the grid handles the new current cell
            // and focus first.
            Dispatcher.BeginInvoke(() =>
            {
                BillsGrid.BeginEdit();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void FocusOkButton()
    {
        OkButton.Focus();
        Keyboard.Focus(OkButton);
    }

    private void UpdateTotal()
    {
        var total = AllocatedTotal();
        var difference = _targetAmount - total;
        // The "matched" text needs exact equality, which is stricter than the 0.01 tolerance in
        // IsMatched. A positive difference is shown as advance and a negative one as
        // over-allocation.
        TotalText.Text = difference == 0
            ? $"Allocated: ₹ {total:N2} (matched)"
            : difference > 0
                ? $"Allocated: ₹ {total:N2} | Remaining as Advance: ₹ {difference:N2}"
                : $"Allocated: ₹ {total:N2} | Over by: ₹ {Math.Abs(difference):N2}";
    }

    private void AutoAllocate_Click(object sender, RoutedEventArgs e)
    {
        // Every row is cleared first, so earlier manual amounts are discarded.
        foreach (var row in _rows)
            row.AllocateAmount = 0;

        var remaining = _targetAmount;
        // Bills are filled oldest first until the target runs out. For example, with a target of
        // 300 and pending amounts of 100 and 250, the rows get 100 and 200. If the total pending
        // is below the target, the shortfall stays unallocated and editing reopens on the first
        // row.
        foreach (var row in _rows.OrderBy(r => r.BillDate).ThenBy(r => r.BillNo))
        {
            if (remaining <= 0)
                break;
            var take = Math.Min(row.PendingAmount, remaining);
            row.AllocateAmount = take;
            remaining -= take;
        }

        UpdateTotal();

        if (IsMatched())
        {
            FocusOkButton();
            return;
        }

        if (_rows.Count > 0)
            SelectAllocateRow(0, beginEdit: true);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ConfirmFullMatch();
    }

    private void AdvanceRemainder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any in-progress cell or row edit is committed first so that a typed amount is
            // counted. The catch swallows whatever the commits throw.
            BillsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            BillsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }
        catch
        {
            // ignore when grid is not in edit mode
        }

        var allocated = AllocatedTotal();
        // Over-allocation beyond 0.009 is refused. Only a shortfall can become an advance.
        if (allocated - _targetAmount > 0.009m)
        {
            MessageBox.Show(
                $"Allocated ₹ {allocated:N2} is more than target ₹ {_targetAmount:N2}. Reduce allocations first.",
                "Bill Adjustment",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var advance = Math.Round(_targetAmount - allocated, 2, MidpointRounding.AwayFromZero);
        if (advance < 0)
            advance = 0;

        // This branch runs only when both the shortfall and the allocated total are below 0.01,
        // meaning the target itself is near zero. Answering Yes stores the unrounded target as the
        // advance.
        if (advance < 0.01m && allocated < 0.01m && _rows.Count > 0)
        {
            if (MessageBox.Show(
                    "No bills allocated. Save the full amount as No Adjustment / Advance?",
                    "Advance / No Adjustment",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }

            advance = _targetAmount;
        }
        else if (advance >= 0.01m)
        {
            // A real shortfall must be confirmed. Answering No leaves the dialog open with the
            // allocations unchanged. A matched total skips both prompts and closes with a rounded
            // advance, which is 0 when the shortfall rounds to 0.
            if (MessageBox.Show(
                    $"Save allocated ₹ {allocated:N2} against bills and keep ₹ {advance:N2} as Advance / No Adjustment?",
                    "Advance Remainder",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Only rows with a positive amount become allocations. The projection is the same as in
        // ConfirmFullMatch.
        SelectedAllocations = _rows
            .Where(r => r.AllocateAmount > 0)
            .Select(r => new BillAllocationDto
            {
                BillNumber = r.BillNo,
                BillDate = r.BillDate,
                AllocatedAmount = r.AllocateAmount,
            })
            .ToList();

        AdvanceAmount = advance;
        Accepted = true;
        _allowClose = true;
        DialogResult = true;
        Close();
    }

    private void ConfirmFullMatch()
    {
        var allocated = AllocatedTotal();
        // Accepts only when the total is within 0.01 of the target, and then records the
        // allocations with a zero advance.
        if (Math.Abs(allocated - _targetAmount) >= 0.01m)
        {
            MessageBox.Show(
                $"Allocated total ₹ {allocated:N2} must match target ₹ {_targetAmount:N2}.\n\n" +
                "Use OK + Advance Remainder if leftover should stay unadjusted.",
                "Bill Adjustment",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        SelectedAllocations = _rows
            .Where(r => r.AllocateAmount > 0)
            .Select(r => new BillAllocationDto
            {
                BillNumber = r.BillNo,
                BillDate = r.BillDate,
                AllocatedAmount = r.AllocateAmount,
            })
            .ToList();

        AdvanceAmount = 0;
        Accepted = true;
        _allowClose = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // In settlement mode this refuses and keeps the dialog open. Otherwise it closes with
        // DialogResult false, leaving Accepted false and the outputs at their defaults.
        if (_requireSettlement)
        {
            MessageBox.Show(
                "Bill-to-Bill requires settlement. Use OK or OK + Advance Remainder.",
                "Bill Adjustment",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        _allowClose = true;
        DialogResult = false;
        Close();
    }
}

public sealed class OutstandingBillPickerSource
{
    public string BillNo { get; init; } = string.Empty;
    public DateTime BillDate { get; init; }
    public decimal BillAmount { get; init; }
    public decimal ReceivedAmount { get; init; }
    public decimal PendingAmount { get; init; }
    public int Days { get; init; }
    public string Age { get; init; } = string.Empty;
    public decimal CumulativeAmount { get; init; }
}

/// <summary>
/// AllocateAmount is the only settable member after initialisation. It raises PropertyChanged so
/// that the grid shows amounts set in code by auto-allocate, Space and prefill.
/// </summary>
public sealed class BillPickerRow : INotifyPropertyChanged
{
    private decimal _allocateAmount;

    public string BillNo { get; init; } = string.Empty;
    public DateTime BillDate { get; init; }
    public decimal BillAmount { get; init; }
    public decimal ReceivedAmount { get; init; }
    public decimal PendingAmount { get; init; }
    public int Days { get; init; }
    public string Age { get; init; } = string.Empty;
    public decimal CumulativeAmount { get; init; }

    public decimal AllocateAmount
    {
        get => _allocateAmount;
        set
        {
            // The equality guard skips notifications when nothing changes, for example when an
            // already-zero row is cleared during auto-allocate.
            if (_allocateAmount == value)
                return;

            _allocateAmount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllocateAmount)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
