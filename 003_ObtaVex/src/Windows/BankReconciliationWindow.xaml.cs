/*
 * Drives a bank reconciliation screen. The user picks a bank party with F1 or Enter, loads its
 * unreconciled ledger postings for a date range into the book grid, and fills the statement grid
 * by CSV import or by hand. Auto-match pairs book and statement rows by amount plus cheque number
 * or date closeness. Mark cleared sends the selected postings to the engine as reconciled, clears
 * deposited cheques with those numbers and drops the rows. Saving stores the statement lines and
 * both net totals, and most actions end by refreshing the summary through UpdateDiff.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class BankReconciliationWindow : Window
    {
        private readonly IDatabaseManager _db;
        private readonly IChequeBankingEngine _engine;
        /// <summary>
        /// Id of the chosen bank party; 0 means none is chosen, which LoadBook_Click and
        /// SaveSession_Click both refuse.
        /// </summary>
        private int _bankId;
        /// <summary>
        /// Both collections are bound as grid sources in the constructor, so adding or removing
        /// rows shows up at once in the grids.
        /// </summary>
        private readonly ObservableCollection<BookRow> _book = new();
        private readonly ObservableCollection<StmtRow> _stmt = new();

        public BankReconciliationWindow()
        {
            InitializeComponent();
            AppBrandingService.ApplyWindowIcon(this);
            _db = App.Services.GetRequiredService<IDatabaseManager>();
            _engine = App.Services.GetRequiredService<IChequeBankingEngine>();
            // The default range runs from the first day of the current month through today.
            FromDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToDate.SelectedDate = DateTime.Today;
            BookGrid.ItemsSource = _book;
            StatementGrid.ItemsSource = _stmt;
        }

        private void BankBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.F1 && e.Key != System.Windows.Input.Key.Enter)
                return;
            using var master = _db.GetMasterContext();
            // The current id goes to the picker only when a bank is already chosen, and null
            // otherwise.
            var party = PartyMasterHelp.PickCashBank(master, BankBox.Text, _bankId > 0 ? _bankId : null);
            // A cancelled pick keeps the previous bank and leaves the key unhandled.
            if (party == null)
                return;
            _bankId = party.Id;
            BankBox.Text = party.Code + " - " + party.Name;
            e.Handled = true;
        }

        private void LoadBook_Click(object sender, RoutedEventArgs e)
        {
            if (_bankId <= 0)
            {
                MessageBox.Show("Select bank (F1).", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A cleared date picker falls back to one month ago for the start and to today for the
            // end.
            var from = FromDate.SelectedDate ?? DateTime.Today.AddMonths(-1);
            var to = ToDate.SelectedDate ?? DateTime.Today;
            // Book rows are replaced on every load, while statement rows are kept.
            _book.Clear();
            using var year = _db.GetActiveYearContext();
            // Runs the schema upgrade on the year context before any query against it.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            // Only this bank's unreconciled postings inside the inclusive range are loaded,
            // ordered by date and then by id so the order is stable.
            var postings = year.LedgerPostings.AsNoTracking()
                .Where(p => p.PartyId == _bankId && p.PostingDate >= from && p.PostingDate <= to && !p.IsReconciled)
                .OrderBy(p => p.PostingDate).ThenBy(p => p.Id).ToList();

            // Cheque numbers sit on the voucher rows, so ids are gathered per voucher type and
            // fetched with one query each instead of one lookup per posting.
            var receiptIds = postings.Where(p => p.VoucherType == "Receipt").Select(p => p.VoucherId).Distinct().ToList();
            var paymentIds = postings.Where(p => p.VoucherType == "Payment").Select(p => p.VoucherId).Distinct().ToList();
            var receipts = year.ReceiptVouchers.AsNoTracking().Where(r => receiptIds.Contains(r.Id)).ToDictionary(r => r.Id, r => r.ChequeNo);
            var payments = year.PaymentVouchers.AsNoTracking().Where(p => paymentIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p.ChequeNo);

            foreach (var p in postings)
            {
                // Postings of other voucher types, or whose voucher is not found, keep a null
                // cheque number, since TryGetValue sets null on a miss.
                string? chq = null;
                if (p.VoucherType == "Receipt") receipts.TryGetValue(p.VoucherId, out chq);
                else if (p.VoucherType == "Payment") payments.TryGetValue(p.VoucherId, out chq);
                _book.Add(new BookRow
                {
                    LedgerPostingId = p.Id,
                    PostingDate = p.PostingDate,
                    VoucherNo = p.VoucherNo,
                    Narration = p.Narration,
                    DebitAmount = p.DebitAmount,
                    CreditAmount = p.CreditAmount,
                    ChequeNo = chq
                });
            }
            UpdateDiff();
        }

        private void ImportCsv_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV / Text (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*",
                Title = "Import bank statement"
            };
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                // Parsing finishes before any row is added, so a file that fails adds nothing;
                // parsed rows are appended after the existing ones.
                var lines = BankStatementCsvImporter.ParseCsv(dialog.FileName);
                foreach (var line in lines)
                    _stmt.Add(new StmtRow
                    {
                        StatementDate = line.StatementDate,
                        ChequeNo = line.ChequeNo,
                        Narration = line.Narration,
                        DebitAmount = line.DebitAmount,
                        CreditAmount = line.CreditAmount,
                        Balance = line.Balance
                    });
                UpdateDiff();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Import CSV", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds a blank line dated today for manual entry; the summary is not refreshed until an
        /// action that calls UpdateDiff.
        /// </summary>
        private void AddStatementLine_Click(object sender, RoutedEventArgs e) =>
            _stmt.Add(new StmtRow { StatementDate = DateTime.Today });

        private void AutoMatch_Click(object sender, RoutedEventArgs e)
        {
            // This is a greedy pass in book order: each unmatched book row takes the first free
            // statement row that qualifies, so earlier book rows win ties.
            foreach (var book in _book.Where(b => !b.IsMatched))
            {
                // The amount compared is the debit if it is positive, else the credit, and
                // direction is not checked. For example, a book debit of 500 matches a statement
                // credit of 500.004, because the gap is under 0.01.
                var amount = book.DebitAmount > 0 ? book.DebitAmount : book.CreditAmount;
                // Besides the amount, a book row with no cheque number always qualifies. Otherwise
                // the cheque numbers must match ignoring case, or the dates must lie within 3
                // days: a posting on the 10th matches a line on the 13th but not one on the 14th.
                var stmt = _stmt.FirstOrDefault(s =>
                    !s.IsMatched &&
                    Math.Abs((s.DebitAmount > 0 ? s.DebitAmount : s.CreditAmount) - amount) < 0.01m &&
                    (string.IsNullOrWhiteSpace(book.ChequeNo) || string.Equals(book.ChequeNo, s.ChequeNo, StringComparison.OrdinalIgnoreCase) ||
                     Math.Abs((s.StatementDate - book.PostingDate).TotalDays) <= 3));
                if (stmt == null) continue;
                // Both sides are flagged and preselected for clearing, and the statement row
                // records the paired posting, which SaveSession_Click stores.
                book.IsMatched = true;
                book.IsSelected = true;
                stmt.IsMatched = true;
                stmt.IsSelected = true;
                stmt.MatchedLedgerPostingId = book.LedgerPostingId;
            }
            UpdateDiff();
        }

        private async void MarkCleared_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rows are chosen by IsSelected, not IsMatched, so manual ticks are cleared the
                // same way as auto-matches.
                var ids = _book.Where(b => b.IsSelected).Select(b => b.LedgerPostingId).ToList();
                // Postings are marked before cheques are cleared; if a later step throws, the rows
                // stay in the grid and the error is shown.
                await _engine.MarkLedgerPostingsReconciledAsync(ids, DateTime.Today);

                using var year = _db.GetActiveYearContext();
                // Cheque numbers are deduplicated ignoring case, and the query then keeps only
                // instruments in Deposited status.
                var chequeNos = _book.Where(b => b.IsSelected && !string.IsNullOrWhiteSpace(b.ChequeNo))
                    .Select(b => b.ChequeNo!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var chequeIds = await year.ChequeInstruments.AsNoTracking()
                    .Where(c => chequeNos.Contains(c.ChequeNo) && c.Status == ChequeStatus.Deposited)
                    .Select(c => c.Id).ToListAsync();
                await _engine.MarkChequesClearedAsync(chequeIds, DateTime.Today);

                // ToList takes a snapshot first, so removing rows does not change the collection
                // while it is being enumerated.
                foreach (var row in _book.Where(x => x.IsSelected).ToList())
                    _book.Remove(row);
                UpdateDiff();
                MessageBox.Show("Marked selected book lines as reconciled.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SaveSession_Click(object sender, RoutedEventArgs e)
        {
            if (_bankId <= 0)
            {
                MessageBox.Show("Select bank first.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The two closing figures use the same sign rules as UpdateDiff and cover every
                // loaded row, matched or not.
                var session = new BankReconSession
                {
                    OurBankLedgerId = _bankId,
                    FromDate = FromDate.SelectedDate ?? DateTime.Today,
                    ToDate = ToDate.SelectedDate ?? DateTime.Today,
                    ClosingBalanceBook = _book.Sum(b => b.DebitAmount - b.CreditAmount),
                    ClosingBalanceStatement = _stmt.Sum(s => s.CreditAmount - s.DebitAmount),
                    StatementLines = _stmt.Select(s => new BankReconStatementLine
                    {
                        StatementDate = s.StatementDate,
                        ChequeNo = s.ChequeNo,
                        Narration = s.Narration,
                        DebitAmount = s.DebitAmount,
                        CreditAmount = s.CreditAmount,
                        Balance = s.Balance,
                        MatchedLedgerPostingId = s.MatchedLedgerPostingId,
                        IsMatched = s.IsMatched
                    }).ToList()
                };
                await _engine.SaveReconSessionAsync(session);
                MessageBox.Show("Reconciliation session saved.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The book net is debit minus credit and the statement net is credit minus debit. For
        /// example, a book debit of 1000 paired with a statement credit of 1000 gives 1000 on each
        /// side and a difference of 0.
        /// </summary>
        private void UpdateDiff()
        {
            var bookNet = _book.Sum(b => b.DebitAmount - b.CreditAmount);
            var stmtNet = _stmt.Sum(s => s.CreditAmount - s.DebitAmount);
            DiffText.Text = $"Uncleared book net: {bookNet:N2}   Statement net: {stmtNet:N2}   Difference: {(bookNet - stmtNet):N2}   Matched: {_book.Count(b => b.IsMatched)}";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Grid row for one ledger posting. Only IsMatched and IsSelected raise change events,
        /// because AutoMatch_Click changes them after the row is already shown.
        /// </summary>
        private sealed class BookRow : INotifyPropertyChanged
        {
            private bool _sel;
            private bool _matched;
            public int LedgerPostingId { get; set; }
            public DateTime PostingDate { get; set; }
            public string VoucherNo { get; set; } = "";
            public string? Narration { get; set; }
            public decimal DebitAmount { get; set; }
            public decimal CreditAmount { get; set; }
            public string? ChequeNo { get; set; }
            public bool IsMatched
            {
                get => _matched;
                set { _matched = value; OnPropertyChanged(); }
            }
            public bool IsSelected
            {
                get => _sel;
                set { _sel = value; OnPropertyChanged(); }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName supplies the name of the property that calls this.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Grid row for one statement line, imported or typed in; MatchedLedgerPostingId links it
        /// to the posting that AutoMatch_Click paired with it.
        /// </summary>
        private sealed class StmtRow : INotifyPropertyChanged
        {
            private bool _sel;
            private bool _matched;
            public DateTime StatementDate { get; set; }
            public string? ChequeNo { get; set; }
            public string? Narration { get; set; }
            public decimal DebitAmount { get; set; }
            public decimal CreditAmount { get; set; }
            public decimal? Balance { get; set; }
            public int? MatchedLedgerPostingId { get; set; }
            public bool IsMatched
            {
                get => _matched;
                set { _matched = value; OnPropertyChanged(); }
            }
            public bool IsSelected
            {
                get => _sel;
                set { _sel = value; OnPropertyChanged(); }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
