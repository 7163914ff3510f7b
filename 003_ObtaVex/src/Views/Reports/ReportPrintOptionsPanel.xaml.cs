/*
 * Manages default printer settings and previews how a report will be split for delivery. The
 * constructor resolves two services from App.Services, so those services must be registered before
 * the panel is created. It then fills the printer list and loads the saved settings. The host
 * calls RefreshDeliveryPreview with a report key, the run options and the result rows, and the
 * panel shows the resolved split mode, the slices and the print layout note. The refresh and email
 * buttons only raise events for the host to handle. Saving writes a new settings object built from
 * the edited controls plus the current stored values.
 */
using System.Drawing.Printing;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Views.Reports;

public partial class ReportPrintOptionsPanel : UserControl
{
    private readonly IReportPrinterSettingsService _printerSettings;
    private readonly IReportRecipientSplitter _recipientSplitter;

    /// <summary>
    /// Both events carry no data, so a subscriber must gather any report key, options and rows it
    /// needs itself.
    /// </summary>
    public event EventHandler? DeliveryRefreshRequested;
    public event EventHandler? SendEmailRequested;

    public ReportPrintOptionsPanel()
    {
        InitializeComponent();
        _printerSettings = App.Services.GetRequiredService<IReportPrinterSettingsService>();
        _recipientSplitter = App.Services.GetRequiredService<IReportRecipientSplitter>();
        LoadPrinters();
        LoadPrinterSettings();
    }

    public void RefreshDeliveryPreview(
        string reportKey,
        ObtaVex.Models.DTOs.ReportRunOptions runOptions,
        System.Collections.IList rows)
    {
        // The profile supplies the description, the print template and the print-differs flag used
        // below.
        var profile = ReportDeliveryCatalog.GetRequired(reportKey);
        var mode = ReportDeliveryCatalog.ResolveMode(reportKey, runOptions);
        // Any mode other than the three split modes is shown as "Whole report".
        DeliveryModeText.Text = mode switch
        {
            ReportDeliveryMode.SplitByCompanyDivision => "Split by company division",
            ReportDeliveryMode.SplitByParty => "Split by party",
            ReportDeliveryMode.SplitByLedgerAccount => "Split by ledger account",
            _ => "Whole report"
        };
        DeliverySummaryText.Text = profile.Description;

        var plan = _recipientSplitter.BuildPlan(reportKey, runOptions, rows);
        // Each slice is wrapped in a display item, and the list is built immediately, so the list
        // box gets a fixed snapshot of the plan.
        DeliverySlicesList.ItemsSource = plan.Slices
            .Select(static s => new DeliverySliceViewItem(s))
            .ToList();
        // For example, 3 slices with 2 recipients and 1 skipped shows "(3 slice(s), 2 with email,
        // 1 without email)" after the description.
        DeliverySummaryText.Text =
            $"{profile.Description}  ({plan.Slices.Count} slice(s), {plan.RecipientCount} with email, {plan.SkippedCount} without email)";
        PrintLayoutText.Text = profile.PrintDiffersFromView
            ? $"Print layout: {profile.PrintTemplate} (differs from screen grid)."
            : "Print layout: standard grid.";
    }

    private void LoadPrinters()
    {
        PrinterCombo.Items.Clear();
        // The blank first entry means no default printer. Loading selects it when no name is
        // saved, and saving turns it back into null.
        PrinterCombo.Items.Add(string.Empty);
        foreach (string printer in PrinterSettings.InstalledPrinters)
            PrinterCombo.Items.Add(printer);
    }

    private void LoadPrinterSettings()
    {
        var settings = _printerSettings.GetSettings();
        AskPrinterEachTimeCheck.IsChecked = settings.AskPrinterEachTime;
        PreferLandscapeCheck.IsChecked = settings.PreferLandscapeWhenNeeded;
        CopiesTextBox.Text = settings.Copies.ToString();
        if (!string.IsNullOrWhiteSpace(settings.DefaultPrinterName))
            PrinterCombo.SelectedItem = settings.DefaultPrinterName;
        else
            PrinterCombo.SelectedIndex = 0;
    }

    private void SavePrinterButton_Click(object sender, RoutedEventArgs e)
    {
        // Non-numeric text, 0 or 100 is rejected; the warning is shown, the copies box gets focus
        // again and nothing is saved.
        if (!int.TryParse(CopiesTextBox.Text.Trim(), out int copies) || copies is < 1 or > 99)
        {
            MessageBox.Show("Copies must be between 1 and 99.", "Printer Settings",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            CopiesTextBox.Focus();
            return;
        }

        // The cast gives null when nothing is selected, and both null and a blank entry are saved
        // as null.
        string? printerName = PrinterCombo.SelectedItem as string;
        // The settings object is rebuilt in full, so every property this panel does not edit is
        // copied from the stored settings. A property added to ReportPrinterSettings must also be
        // copied here, or it will not be carried over on save.
        var existing = _printerSettings.GetSettings();
        _printerSettings.SaveSettings(new ReportPrinterSettings
        {
            DefaultPrinterName = string.IsNullOrWhiteSpace(printerName) ? null : printerName,
            AskPrinterEachTime = AskPrinterEachTimeCheck.IsChecked == true,
            Copies = copies,
            PreferLandscapeWhenNeeded = PreferLandscapeCheck.IsChecked == true,
            ReportMarginMm = existing.ReportMarginMm,
            ReportDataFontScale = existing.ReportDataFontScale,
            ReportHeaderFontScale = existing.ReportHeaderFontScale,
            SalesInvoiceFormat = existing.SalesInvoiceFormat,
            RetailSalesInvoiceFormat = existing.RetailSalesInvoiceFormat,
            PurchaseInvoiceFormat = existing.PurchaseInvoiceFormat,
            SalesReturnFormat = existing.SalesReturnFormat,
            PurchaseReturnFormat = existing.PurchaseReturnFormat,
            SalesOrderFormat = existing.SalesOrderFormat,
            PurchaseOrderFormat = existing.PurchaseOrderFormat,
            SalesChallanFormat = existing.SalesChallanFormat,
            SalesQuotationFormat = existing.SalesQuotationFormat,
            PurchaseChallanFormat = existing.PurchaseChallanFormat,
            SalesReturnChallanFormat = existing.SalesReturnChallanFormat,
            PurchaseReturnChallanFormat = existing.PurchaseReturnChallanFormat
        });
        MessageBox.Show("Printer settings saved.", "Printer Settings",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Only raises the event; this panel does not refresh the preview on its own.
    /// </summary>
    private void RefreshDeliveryButton_Click(object sender, RoutedEventArgs e)
    {
        DeliveryRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SendEmailButton_Click(object sender, RoutedEventArgs e)
    {
        SendEmailRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Flattens a slice into three strings for the list, for example 12 rows gives "12 row(s)".
    /// </summary>
    private sealed class DeliverySliceViewItem
    {
        public DeliverySliceViewItem(ReportDeliverySlice slice)
        {
            DisplayName = slice.DisplayName;
            RecipientSummary = slice.RecipientSummary;
            RowCountLabel = $"{slice.Rows.Count} row(s)";
        }

        public string DisplayName { get; }
        public string RecipientSummary { get; }
        public string RowCountLabel { get; }
    }
}
