/*
 * Exports posted accounts for a date range to Tally XML files in a folder the user picks. The
 * constructor fills the default dates from the financial-year scope, or from today, and fills the
 * company name from the active firm. The export click checks the options and dates, asks for a
 * folder, builds the data through TallyExportService, and writes a notes file plus the masters and
 * vouchers files when the service produced them. FileStem turns the company name into the shared
 * file name prefix.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Tally;

namespace ObtaVex.Windows
{
    public partial class TallyExportWindow : Window
    {
        /// <summary>
        /// Because the service is created as a field, IDatabaseManager is resolved from
        /// App.Services when the window is constructed.
        /// </summary>
        private readonly TallyExportService _service =
            new(App.Services.GetRequiredService<IDatabaseManager>());

        public TallyExportWindow()
        {
            InitializeComponent();

            var scope = FinancialYearReportScope.TryResolve();
            // With no financial-year scope, both dates default to today; otherwise the scope's
            // default range fills From and To.
            if (scope == null)
            {
                FromDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                ToDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            }
            else
            {
                var range = scope.GetDefaultDateRange();
                FromDateText.Text = DateEntryService.ToDisplayString(range.Item1);
                ToDateText.Text = DateEntryService.ToDisplayString(range.Item2);
            }

            try
            {
                var firm = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirm();
                CompanyBox.Text = firm?.Name ?? string.Empty;
            }
            catch
            {
                // Any failure to get the active firm just leaves the company name blank, so the
                // window still opens.
                CompanyBox.Text = string.Empty;
            }
        }

        private void Date_LostFocus(object sender, RoutedEventArgs e)
        {
            // Valid text is rewritten in its normalised form; text that does not parse is left as
            // typed for the export check to reject.
            if (sender is TextBox box && DateEntryService.TryParse(box.Text, out _, out var normalised))
                box.Text = normalised;
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // Ticking only openings or unused ledgers is not enough; masters or vouchers must be
            // ticked.
            if (MastersBox.IsChecked != true && VouchersBox.IsChecked != true)
            {
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    "Choose ledgers, vouchers, or both.", "Export to Tally",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The check fails if either date does not parse or To is before From; using the same
            // day for both is allowed.
            if (!DateEntryService.TryParse(FromDateText.Text, out var from, out var fromText)
                || !DateEntryService.TryParse(ToDateText.Text, out var to, out var toText)
                || to < from)
            {
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    "Enter From and To as dd/mm/yyyy.", "Export to Tally",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Writing the normalised text back shows the user the exact dates the export will use.
            FromDateText.Text = fromText;
            ToDateText.Text = toText;

            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose a folder for the Tally files",
                Multiselect = false
            };

            if (!TryPickFolder(dialog) || string.IsNullOrWhiteSpace(dialog.FolderName))
                return;

            // The button stays disabled during the async build and writes, and the finally block
            // enables it again after success or failure.
            ExportButton.IsEnabled = false;
            StatusText.Text = "Reading the posted accounts…";

            try
            {
                var options = new TallyExportOptions
                {
                    FromDate = from,
                    ToDate = to,
                    CompanyName = CompanyBox.Text.Trim(),
                    IncludeMasters = MastersBox.IsChecked == true,
                    IncludeOpenings = OpeningsBox.IsChecked == true,
                    IncludeVouchers = VouchersBox.IsChecked == true,
                    IncludeUnusedLedgers = UnusedBox.IsChecked == true,
                    AlterExistingMasters = AlterBox.IsChecked == true
                };

                var result = await _service.BuildAsync(options);
                var folder = dialog.FolderName;
                // For company "North Traders" the files are named North Traders-Tally-Notes.txt,
                // North Traders-Tally-Masters.xml and North Traders-Tally-Vouchers.xml;
                // File.WriteAllTextAsync replaces any existing files with those names.
                var stem = FileStem(CompanyBox.Text);

                // The notes file is always written; the masters and vouchers files are written
                // only when the service returned their XML.
                await File.WriteAllTextAsync(Path.Combine(folder, stem + "-Tally-Notes.txt"), result.Notes);
                if (result.MastersXml != null)
                    await File.WriteAllTextAsync(Path.Combine(folder, stem + "-Tally-Masters.xml"), result.MastersXml);
                if (result.VouchersXml != null)
                    await File.WriteAllTextAsync(Path.Combine(folder, stem + "-Tally-Vouchers.xml"), result.VouchersXml);

                // The skipped-voucher sentence appears only when that count is above zero.
                StatusText.Text =
                    $"Wrote {result.LedgerCount} ledgers, {result.GroupCount} account heads, and {result.VoucherCount} vouchers in {folder}. " +
                    (result.SkippedVoucherCount > 0
                        ? $"{result.SkippedVoucherCount} unbalanced vouchers were left out. "
                        : string.Empty) +
                    "Import the Masters file in Tally before the Vouchers file. The notes file lists the steps.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export did not finish.";
                // The inner exception's message is shown in place of the outer one when there is
                // one.
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    ex.InnerException?.Message ?? ex.Message, "Export to Tally",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ExportButton.IsEnabled = true;
            }
        }

        private static bool TryPickFolder(Microsoft.Win32.OpenFolderDialog dialog)
        {
            var owner = System.Windows.Application.Current?.MainWindow;
            // The dialog is owned by the main window only if that window exists and is visible;
            // otherwise it opens without an owner.
            return owner is { IsVisible: true }
                ? dialog.ShowDialog(owner) == true
                : dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Builds the file name prefix: invalid characters become spaces and runs of spaces
        /// collapse, e.g. "A/B  Pharma" gives "A B Pharma". Blank or all-invalid input falls back
        /// to "ObtaVex".
        /// </summary>
        private static string FileStem(string company)
        {
            var text = string.IsNullOrWhiteSpace(company) ? "ObtaVex" : company.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
                text = text.Replace(invalid, ' ');
            text = string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return text.Length == 0 ? "ObtaVex" : text;
        }
    }
}
