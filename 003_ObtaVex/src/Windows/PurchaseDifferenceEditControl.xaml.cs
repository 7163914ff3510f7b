/*
 * Compares billed against received quantity, free quantity, batch and expiry for each line of one
 * purchase invoice, then saves, prints or emails the differences. The sheet is loaded once, on the
 * first Loaded event, and turned into DifferenceRow grid rows. Every action first commits pending
 * grid edits and validates all rows through TryReadLines. Saving maps the rows to save lines for
 * PurchaseDifferenceService, and printing previews a letter built from the rows that produce
 * letter lines. Emailing saves first, splits the differing lines into recipients the user chooses
 * from, then writes and sends one PDF per chosen recipient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows
{
    public partial class PurchaseDifferenceEditControl : UserControl
    {
        private readonly int _purchaseInvoiceId;
        private readonly PurchaseDifferenceService _service;
        private readonly IReportEmailService _email;
        private PurchaseDifferenceSheet? _sheet;
        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control is re-added to the
        /// visual tree; this flag keeps the sheet from being reloaded and user edits from being
        /// lost.
        /// </summary>
        private bool _loaded;

        public PurchaseDifferenceEditControl(int purchaseInvoiceId)
        {
            InitializeComponent();
            _purchaseInvoiceId = purchaseInvoiceId;
            _service = App.Services.GetRequiredService<PurchaseDifferenceService>();
            _email = App.Services.GetRequiredService<IReportEmailService>();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            LoadSheet();
        }

        private void LoadSheet()
        {
            try
            {
                // If Load throws, _sheet stays null, and TrySave and email then return early
                // without acting.
                _sheet = _service.Load(_purchaseInvoiceId);
                HeaderText.Text = $"{_sheet.InvoiceNo}    {_sheet.InvoiceDate:dd/MM/yyyy}    {_sheet.SupplierName}";
                var rows = _sheet.Lines.Select(DifferenceRow.FromSheet).ToList();
                LinesGrid.ItemsSource = rows;
                // Counts rows that already report a difference when the sheet is opened, for
                // example "5 line(s). 2 already differ."
                StatusText.Text = rows.Count == 0
                    ? "This purchase has no lines."
                    : $"{rows.Count} line(s). {rows.Count(row => row.Evaluate().HasDifference)} already differ.";
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                MessageBox.Show(ex.Message, "Purchase difference", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Saves and ignores the difference count that TrySave returns.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e) => TrySave(out _);

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing does not save. TryReadLines returns false when _sheet is null, which makes
            // the null-forgiving _sheet below hold.
            if (!TryReadLines(out var lines))
            {
                return;
            }
            var different = Differing(lines);
            if (different.Count == 0)
            {
                MessageBox.Show("No difference to print.", "Purchase difference", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ShowLetter(_sheet!, "Supplier", different);
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            // Email always saves first; the count returned by the save decides whether there is
            // anything to send.
            if (_sheet == null || !TrySave(out var count))
            {
                return;
            }
            if (count == 0)
            {
                MessageBox.Show("No difference to email.", "Purchase difference", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!TryReadLines(out var lines))
            {
                return;
            }
            var different = Differing(lines);
            // The loop below reads Send and Emails from the same recipient objects that are handed
            // to the chooser dialog.
            var recipients = PurchaseDifferenceMath.SplitRecipients(_sheet.SupplierName, _sheet.SupplierEmail, different);
            var chooser = new PurchaseDifferenceEmailWindow(recipients, null) { Owner = Window.GetWindow(this) };
            if (!chooser.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            var results = new List<string>();
            // A failure for one recipient is recorded and the loop moves on, so the other
            // recipients are still sent.
            foreach (var recipient in recipients.Where(item => item.Send))
            {
                var emails = MultiEmailService.ParseList(recipient.Emails);
                if (emails.Count == 0)
                {
                    results.Add(recipient.Detail + ": no email address.");
                    continue;
                }
                try
                {
                    var document = PurchaseDifferenceDocumentBuilder.Build(FirmName(), _sheet.SupplierName,
                        _sheet.InvoiceNo, _sheet.InvoiceDate, recipient.Detail, recipient.Lines);
                    var path = LetterDocument.WritePdf(document, $"PurchaseDifference-{_sheet.InvoiceNo}-{recipient.Detail}.pdf");
                    var result = _email.SendMessage(emails,
                        PurchaseDifferenceMath.Subject(FirmName(), _sheet.InvoiceNo, recipient.Detail),
                        PurchaseDifferenceMath.Body(FirmName(), _sheet.SupplierName, _sheet.InvoiceNo, _sheet.InvoiceDate,
                            recipient.Detail, recipient.Lines), new[] { path }, true);
                    // The service's message is preferred; otherwise the text is chosen from
                    // Success.
                    results.Add(result.Message ?? (result.Success ? "Sent." : "Email was not sent."));
                }
                catch (Exception ex)
                {
                    results.Add(recipient.Detail + ": " + ex.Message);
                }
            }
            MessageBox.Show(string.Join(Environment.NewLine, results), "Email purchase difference",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private bool TrySave(out int count)
        {
            count = 0;
            // count stays 0 on every path that returns false.
            if (_sheet == null || !TryReadLines(out var lines))
            {
                return false;
            }
            try
            {
                // The returned count is the number of saved difference lines, shown in the status
                // text and used by email.
                count = _service.Save(_purchaseInvoiceId, lines.Select(ToSaveLine).ToList());
                StatusText.Text = count == 0
                    ? "Saved. This bill has no difference."
                    : $"Saved. {count} difference line(s).";
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Purchase difference", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private bool TryReadLines(out List<DifferenceRow> lines)
        {
            // The list holds the same row objects the grid edits, so edits committed on the next
            // two lines still show up in it. Cell then row is committed so an edit in progress is
            // applied before validation. The first row that fails stops the read and shows its
            // product name with the error.
            lines = (LinesGrid.ItemsSource as IEnumerable<DifferenceRow>)?.ToList() ?? new List<DifferenceRow>();
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var row in lines)
            {
                if (!row.TryRead(out var error))
                {
                    MessageBox.Show(row.ProductName + ": " + error, "Purchase difference", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            // Returns false when no sheet is loaded, even if every row is valid.
            return _sheet != null;
        }

        private static List<PurchaseDifferenceLetterLine> Differing(IEnumerable<DifferenceRow> lines)
        {
            // Rows whose ToLetterLine returns null are dropped, and the Cast turns the remaining
            // nullable results into non-null letter lines.
            return lines.Select(line => line.ToLetterLine()).Where(line => line != null).Cast<PurchaseDifferenceLetterLine>().ToList();
        }

        private void ShowLetter(PurchaseDifferenceSheet sheet, string audience, IReadOnlyList<PurchaseDifferenceLetterLine> lines)
        {
            var document = PurchaseDifferenceDocumentBuilder.Build(FirmName(), sheet.SupplierName, sheet.InvoiceNo,
                sheet.InvoiceDate, audience, lines);
            new LetterPreviewWindow("Purchase difference - " + sheet.InvoiceNo, document) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private string FirmName()
        {
            // A null or blank firm name falls back to "Firm"; for example, "  " becomes "Firm".
            var firm = (_sheet?.FirmName ?? "").Trim();
            return firm.Length == 0 ? "Firm" : firm;
        }

        /// <summary>
        /// Billed quantities come from the row's parsed values and the billed batch from its text.
        /// TryReadLines must have succeeded first so these values reflect the validated input.
        /// </summary>
        private static PurchaseDifferenceSaveLine ToSaveLine(DifferenceRow row) => new()
        {
            PurchaseInvoiceItemId = row.PurchaseInvoiceItemId,
            ProductId = row.ProductId,
            LineNo = row.LineNo,
            ReceivedQty = row.ReceivedQty,
            ReceivedFreeQty = row.ReceivedFreeQty,
            PhysicalBatch = row.PhysicalBatch,
            PhysicalExpiry = row.PhysicalExpiry,
            BilledQty = row.ParsedBilledQty,
            BilledFreeQty = row.ParsedBilledFreeQty,
            BilledBatch = row.BilledBatchText,
            BilledExpiry = row.BilledExpiry,
            Rate = row.Rate
        };
    }
}
