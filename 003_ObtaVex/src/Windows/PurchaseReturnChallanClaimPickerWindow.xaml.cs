/*
 * Runs a dialog that spreads a supplier credit note amount, up to a ceiling, across a supplier's
 * pending purchase return challans and returns one settlement record per challan that receives an
 * amount. The caller passes in the challans, the ceiling and optional credit note defaults, may
 * call ApplyExisting to restore earlier allocations, and then shows the window. Grid edits,
 * ApplyExisting and auto-allocation all change the rows, and each of these paths ends by
 * refreshing the running total. Only a validated OK fills SelectedSettlements and sets
 * DialogResult to true, while Cancel and Escape set it to false.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using ObtaVex.Models.DTOs;
using Key = System.Windows.Input.Key;

namespace ObtaVex.Windows
{
    public partial class PurchaseReturnChallanClaimPickerWindow : Window
    {
        /// <summary>
        /// The caller's input for one challan; its amounts are copied into a grid row as given, and
        /// PendingAmount is not recomputed from the other two.
        /// </summary>
        public sealed class ChallanClaimSource
        {
            public int ChallanId { get; set; }
            public string ChallanNo { get; set; } = string.Empty;
            public DateTime ChallanDate { get; set; }
            public decimal ClaimAmount { get; set; }
            public decimal AlreadySettled { get; set; }
            public decimal PendingAmount { get; set; }
        }

        /// <summary>
        /// Only AllocateAmount and CloseRemainingAsSettled raise change notifications, because
        /// these are the values that code changes after the rows are already bound.
        /// </summary>
        private sealed class ChallanClaimRow : INotifyPropertyChanged
        {
            public int ChallanId { get; set; }
            public string ChallanNo { get; set; } = string.Empty;
            public DateTime ChallanDate { get; set; }
            public decimal ClaimAmount { get; set; }
            public decimal AlreadySettled { get; set; }
            public decimal PendingAmount { get; set; }
            private decimal _allocateAmount;
            public decimal AllocateAmount
            {
                get => _allocateAmount;
                set
                {
                    // Returning early on an unchanged value avoids raising a change notification
                    // when nothing changed.
                    if (_allocateAmount == value) return;
                    _allocateAmount = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllocateAmount)));
                }
            }
            private bool _closeRemainingAsSettled;
            public bool CloseRemainingAsSettled
            {
                get => _closeRemainingAsSettled;
                set
                {
                    if (_closeRemainingAsSettled == value) return;
                    _closeRemainingAsSettled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CloseRemainingAsSettled)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        private readonly ObservableCollection<ChallanClaimRow> _rows = new();
        private readonly decimal _maxAllocate;

        /// <summary>
        /// Starts as an empty array, so a caller that reads it after Cancel gets an empty list
        /// rather than null.
        /// </summary>
        public IReadOnlyList<PurchaseReturnChallanSettlementDto> SelectedSettlements { get; private set; } = Array.Empty<PurchaseReturnChallanSettlementDto>();

        public PurchaseReturnChallanClaimPickerWindow(
            string supplierName,
            decimal maxAllocate,
            IEnumerable<ChallanClaimSource> challans,
            string? defaultCnNo = null,
            DateTime? defaultCnDate = null)
        {
            InitializeComponent();
            // A negative ceiling is clamped to zero, so for example -50 becomes 0 and
            // auto-allocation then gives every row 0.
            _maxAllocate = Math.Max(0m, maxAllocate);
            HeaderText.Text =
                $"Allocate Supplier Credit Note (amt+tax) to pending Purchase Return Challans for {supplierName}. " +
                $"Max from this bill: ₹ {_maxAllocate:N2}";
            CnNoBox.Text = defaultCnNo ?? string.Empty;
            CnDatePicker.SelectedDate = (defaultCnDate ?? DateTime.Today).Date;

            foreach (var c in challans)
            {
                _rows.Add(new ChallanClaimRow
                {
                    ChallanId = c.ChallanId,
                    ChallanNo = c.ChallanNo,
                    ChallanDate = c.ChallanDate,
                    ClaimAmount = c.ClaimAmount,
                    AlreadySettled = c.AlreadySettled,
                    PendingAmount = c.PendingAmount
                });
            }

            ChallansGrid.ItemsSource = _rows;
            UpdateTotal();
        }

        /// <summary>
        /// Matches settlements to rows by challan id and ignores settlements for challans that are
        /// not in the list. Rows without a matching settlement keep their current values. The
        /// credit note number and date come from the first settlement only; a blank number keeps
        /// the box's text, but the date is always replaced.
        /// </summary>
        public void ApplyExisting(IEnumerable<PurchaseReturnChallanSettlementDto> existing)
        {
            foreach (var adj in existing)
            {
                var row = _rows.FirstOrDefault(r => r.ChallanId == adj.PurchaseReturnChallanId);
                if (row == null) continue;
                row.AllocateAmount = adj.SettledAmount;
                row.CloseRemainingAsSettled = adj.CloseRemainingAsSettled;
            }
            var first = existing.FirstOrDefault();
            if (first != null)
            {
                if (!string.IsNullOrWhiteSpace(first.SupplierCreditNoteNo))
                    CnNoBox.Text = first.SupplierCreditNoteNo;
                CnDatePicker.SelectedDate = first.SupplierCreditNoteDate.Date;
            }
            UpdateTotal();
        }

        private void AutoAllocate_Click(object sender, RoutedEventArgs e)
        {
            // Fills challans in list order until the ceiling is used. Example: a ceiling of 500
            // over pendings 300 and 400 gives 300 and 200. Rows after the break are left at
            // zero.
            var remaining = _maxAllocate;
            // All rows are zeroed first because the loop below stops early, and any rows after the
            // break would otherwise keep earlier manual or restored amounts.
            foreach (var r in _rows) r.AllocateAmount = 0m;
            foreach (var row in _rows)
            {
                var take = Math.Min(row.PendingAmount, remaining);
                row.AllocateAmount = take;
                remaining -= take;
                if (remaining <= 0) break;
            }
            UpdateTotal();
        }

        private void ChallansGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value is committed to the row, so the total
            // is recalculated later through the dispatcher, once the new value is in place.
            Dispatcher.BeginInvoke(new Action(UpdateTotal));
        }

        private void UpdateTotal()
        {
            var sum = _rows.Sum(r => r.AllocateAmount);
            TotalText.Text = $"Allocated: ₹ {sum:N2} / ₹ {_maxAllocate:N2}";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var cnNo = (CnNoBox.Text ?? string.Empty).Trim();
            // Rows with zero or negative amounts are dropped entirely, together with their
            // close-remaining flag.
            var selected = _rows.Where(r => r.AllocateAmount > 0).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Enter at least one allocate amount.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(cnNo))
            {
                MessageBox.Show("Enter Supplier Credit Note No.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                CnNoBox.Focus();
                return;
            }

            var sum = selected.Sum(r => r.AllocateAmount);
            // The 0.009 tolerance lets the sum exceed the ceiling by less than one hundredth; a
            // ceiling of 100.00 accepts 100.009 but rejects 100.01.
            if (sum > _maxAllocate + 0.009m)
            {
                MessageBox.Show($"Allocated ₹{sum:N2} exceeds available ₹{_maxAllocate:N2}.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            foreach (var row in selected)
            {
                // The same tolerance applies to each row's own pending amount.
                if (row.AllocateAmount > row.PendingAmount + 0.009m)
                {
                    MessageBox.Show($"Allocate on {row.ChallanNo} exceeds pending ₹{row.PendingAmount:N2}.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            var cnDate = CnDatePicker.SelectedDate?.Date ?? DateTime.Today;
            // Amounts are rounded to two places only after validation, so 123.456 passes the
            // checks against its unrounded value and is stored as 123.46.
            SelectedSettlements = selected.Select(r => new PurchaseReturnChallanSettlementDto
            {
                PurchaseReturnChallanId = r.ChallanId,
                SupplierCreditNoteNo = cnNo,
                SupplierCreditNoteDate = cnDate,
                SettledAmount = Math.Round(r.AllocateAmount, 2),
                CloseRemainingAsSettled = r.CloseRemainingAsSettled
            }).ToList();

            // The settlements are assigned before DialogResult, so the caller finds them filled in
            // as soon as the dialog reports true.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Escape counts as a cancel and leaves SelectedSettlements unchanged.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }
    }
}
