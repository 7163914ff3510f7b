/*
 * Edits the stored report printer settings. The constructor fills the printer list and the format
 * drop-downs before selecting values read from the settings service; SelectFormat needs this order
 * because it can only pick items already present. The printer list starts with an empty entry
 * meaning no default printer, and each document-type drop-down holds FormatOption items that pair
 * a format with its display label. Save_Click validates the numeric fields, builds a new settings
 * object from the controls, saves it through the service, then reports success through
 * SettingsSaved and DialogResult. Close_Click returns false without saving.
 */
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using WpfBrushes = System.Windows.Media.Brushes;

namespace ObtaVex.Windows;

public partial class ReportPrinterSettingsWindow : Window
{
    /// <summary>
    /// Resolved from the app's service provider; supplies the settings file path, the current
    /// settings and the save.
    /// </summary>
    private readonly IReportPrinterSettingsService _settingsService;

    /// <summary>
    /// Set only after SaveSettings returns, so a save that throws leaves it false.
    /// </summary>
    public bool SettingsSaved { get; private set; }

    public ReportPrinterSettingsWindow()
    {
        InitializeComponent();
        _settingsService = App.Services.GetRequiredService<IReportPrinterSettingsService>();
        ConfigPathText.Text = $"Settings file: {_settingsService.GetSettingsFilePath()}";
        LoadPrinters();
        LoadFormatCombos();
        LoadSettings();
    }

    private void LoadPrinters()
    {
        PrinterCombo.Items.Clear();
        // The empty first entry stands for no default printer: LoadSettings selects it when no
        // name is stored, and Save_Click turns it back into null.
        PrinterCombo.Items.Add(string.Empty);

        foreach (string printer in PrinterSettings.InstalledPrinters)
            PrinterCombo.Items.Add(printer);

        // A new PrinterSettings reports the system default printer. It is appended only if it is
        // not already among the installed names, so no duplicate appears.
        string? defaultPrinter = new PrinterSettings().PrinterName;
        if (!string.IsNullOrWhiteSpace(defaultPrinter)
            && !PrinterCombo.Items.Contains(defaultPrinter))
        {
            PrinterCombo.Items.Add(defaultPrinter);
        }
    }

    private void LoadFormatCombos()
    {
        // Every combo in FormatCombos gets the same eleven general formats.
        // RetailSalesInvoiceFormatCombo is not in that list and is filled separately below.
        foreach (ComboBox combo in FormatCombos())
        {
            combo.Items.Clear();
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfPageDetailed, "Existing half page detailed"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.FullPageDetailed, "Full page detailed pharma"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.CompactWholesale, "Compact wholesale"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.GstSummary, "GST summary detailed"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.A4PortraitHalfPageWholesale, "A4 portrait half page wholesale"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4WholesaleTradePro, "Half A4 wholesale 1 - Trade Pro"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4WholesaleGstPro, "Half A4 wholesale 2 - GST Pro"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4WholesaleDispatch, "Half A4 wholesale 3 - Dispatch & Scheme"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4RetailClean, "Half A4 retail 1 - Clean Customer"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4RetailWellness, "Half A4 retail 2 - Wellness"));
            combo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4RetailSavings, "Half A4 retail 3 - Savings Spotlight"));
        }

        // Five of those combos also get the two full-page trade formats, appended after the shared
        // list.
        AddSalesTradeFormats(SalesInvoiceFormatCombo);
        AddSalesTradeFormats(SalesOrderFormatCombo);
        AddSalesTradeFormats(PurchaseOrderFormatCombo);
        AddSalesTradeFormats(SalesQuotationFormatCombo);
        AddSalesTradeFormats(SalesChallanFormatCombo);

        // The retail invoice combo offers only the three half A4 retail formats.
        RetailSalesInvoiceFormatCombo.Items.Clear();
        RetailSalesInvoiceFormatCombo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4RetailClean, "Half A4 retail 1 - Clean (no GST breakup)"));
        RetailSalesInvoiceFormatCombo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4RetailWellness, "Half A4 retail 2 - Wellness (with GST bifurcation)"));
        RetailSalesInvoiceFormatCombo.Items.Add(new FormatOption(DocumentPrintFormat.HalfA4RetailSavings, "Half A4 retail 3 - Savings (no GST breakup)"));
    }

    /// <summary>
    /// Adds each trade format only when no item with that format is present yet, so calling this
    /// twice on one combo still leaves one of each.
    /// </summary>
    private static void AddSalesTradeFormats(ComboBox combo)
    {
        if (!combo.Items.OfType<FormatOption>().Any(o => o.Format == DocumentPrintFormat.GenerateTradeFullPage))
            combo.Items.Add(new FormatOption(DocumentPrintFormat.GenerateTradeFullPage, "Generate Trade Full Page (Lot No, no expiry)"));
        if (!combo.Items.OfType<FormatOption>().Any(o => o.Format == DocumentPrintFormat.GeneralTradeFullPage))
            combo.Items.Add(new FormatOption(DocumentPrintFormat.GeneralTradeFullPage, "General Trade Full Page (no batch/expiry)"));
    }

    private void LoadSettings()
    {
        // Runs after the combos are filled so stored values can be matched to existing items.
        ReportPrinterSettings settings = _settingsService.GetSettings();
        AskPrinterEachTimeCheck.IsChecked = settings.AskPrinterEachTime;
        PreferLandscapeCheck.IsChecked = settings.PreferLandscapeWhenNeeded;
        CopiesTextBox.Text = settings.Copies.ToString();
        // Shown with up to two decimals, e.g. 12.5 as "12.5" and 10 as "10".
        ReportMarginMmTextBox.Text = settings.ReportMarginMm.ToString("0.##");
        ReportDataFontScaleTextBox.Text = settings.ReportDataFontScale.ToString("0.##");
        ReportHeaderFontScaleTextBox.Text = settings.ReportHeaderFontScale.ToString("0.##");

        // A stored name selects the matching entry; with no name stored, the empty first entry is
        // selected.
        if (!string.IsNullOrWhiteSpace(settings.DefaultPrinterName))
            PrinterCombo.SelectedItem = settings.DefaultPrinterName;
        else
            PrinterCombo.SelectedIndex = 0;

        // Each stored format is matched in its own combo; a combo lacking that format falls back
        // to its first item.
        SelectFormat(SalesInvoiceFormatCombo, settings.SalesInvoiceFormat);
        SelectFormat(RetailSalesInvoiceFormatCombo, settings.RetailSalesInvoiceFormat);
        SelectFormat(PurchaseInvoiceFormatCombo, settings.PurchaseInvoiceFormat);
        SelectFormat(SalesReturnFormatCombo, settings.SalesReturnFormat);
        SelectFormat(PurchaseReturnFormatCombo, settings.PurchaseReturnFormat);
        SelectFormat(SalesOrderFormatCombo, settings.SalesOrderFormat);
        SelectFormat(PurchaseOrderFormatCombo, settings.PurchaseOrderFormat);
        SelectFormat(SalesQuotationFormatCombo, settings.SalesQuotationFormat);
        SelectFormat(SalesChallanFormatCombo, settings.SalesChallanFormat);
        SelectFormat(PurchaseChallanFormatCombo, settings.PurchaseChallanFormat);
        SelectFormat(SalesReturnChallanFormatCombo, settings.SalesReturnChallanFormat);
        SelectFormat(PurchaseReturnChallanFormatCombo, settings.PurchaseReturnChallanFormat);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Fields are checked in order, and the first bad one stops the save with a warning and
        // focuses its box, so nothing is saved until all pass. Copies must parse as a whole number
        // from 1 to 99, so "0" or "2.5" is rejected.
        if (!int.TryParse(CopiesTextBox.Text.Trim(), out int copies) || copies < 1 || copies > 99)
        {
            MessageBox.Show("Copies must be between 1 and 99.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            CopiesTextBox.Focus();
            return;
        }

        // Margin accepts 1 to 25 mm inclusive; parsing uses the current culture, so the decimal
        // separator follows the user's locale.
        if (!double.TryParse(ReportMarginMmTextBox.Text.Trim(), out double margin)
            || margin < 1 || margin > 25)
        {
            MessageBox.Show("Report margin must be between 1 and 25 mm.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ReportMarginMmTextBox.Focus();
            return;
        }

        // Both font scales accept 0.7 to 2.0 inclusive, e.g. 1.25 passes and 0.5 fails.
        if (!double.TryParse(ReportDataFontScaleTextBox.Text.Trim(), out double dataScale)
            || dataScale < 0.7 || dataScale > 2.0)
        {
            MessageBox.Show("Report data font scale must be between 0.7 and 2.0.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ReportDataFontScaleTextBox.Focus();
            return;
        }

        if (!double.TryParse(ReportHeaderFontScaleTextBox.Text.Trim(), out double headerScale)
            || headerScale < 0.7 || headerScale > 2.0)
        {
            MessageBox.Show("Report header font scale must be between 0.7 and 2.0.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ReportHeaderFontScaleTextBox.Focus();
            return;
        }

        // A blank selection or the empty first entry is saved as null, meaning no default printer.
        string? selectedPrinter = PrinterCombo.SelectedItem as string;
        // A fresh object is built from the controls, so every setting is replaced on save.
        var settings = new ReportPrinterSettings
        {
            DefaultPrinterName = string.IsNullOrWhiteSpace(selectedPrinter)
                ? null
                : selectedPrinter,
            AskPrinterEachTime = AskPrinterEachTimeCheck.IsChecked == true,
            Copies = copies,
            PreferLandscapeWhenNeeded = PreferLandscapeCheck.IsChecked == true,
            ReportMarginMm = margin,
            ReportDataFontScale = dataScale,
            ReportHeaderFontScale = headerScale,
            SalesInvoiceFormat = GetSelectedFormat(SalesInvoiceFormatCombo),
            RetailSalesInvoiceFormat = GetSelectedFormat(RetailSalesInvoiceFormatCombo),
            PurchaseInvoiceFormat = GetSelectedFormat(PurchaseInvoiceFormatCombo),
            SalesReturnFormat = GetSelectedFormat(SalesReturnFormatCombo),
            PurchaseReturnFormat = GetSelectedFormat(PurchaseReturnFormatCombo),
            SalesOrderFormat = GetSelectedFormat(SalesOrderFormatCombo),
            PurchaseOrderFormat = GetSelectedFormat(PurchaseOrderFormatCombo),
            SalesQuotationFormat = GetSelectedFormat(SalesQuotationFormatCombo),
            SalesChallanFormat = GetSelectedFormat(SalesChallanFormatCombo),
            PurchaseChallanFormat = GetSelectedFormat(PurchaseChallanFormatCombo),
            SalesReturnChallanFormat = GetSelectedFormat(SalesReturnChallanFormatCombo),
            PurchaseReturnChallanFormat = GetSelectedFormat(PurchaseReturnChallanFormatCombo)
        };

        _settingsService.SaveSettings(settings);
        SettingsSaved = true;
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Marks the dialog as cancelled; nothing is written.
        DialogResult = false;
        Close();
    }

    private void ImportedTemplates_Click(object sender, RoutedEventArgs e)
    {
        // Opens the template manager modally, owned by this window.
        new PrintTemplateManagerWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Lists the combos that receive the shared format list; the retail invoice combo is absent, so
    /// it keeps only its retail items.
    /// </summary>
    private ComboBox[] FormatCombos() =>
    [
        SalesInvoiceFormatCombo,
        SalesOrderFormatCombo,
        PurchaseOrderFormatCombo,
        SalesQuotationFormatCombo,
        PurchaseInvoiceFormatCombo,
        SalesReturnFormatCombo,
        PurchaseReturnFormatCombo,
        SalesChallanFormatCombo,
        PurchaseChallanFormatCombo,
        SalesReturnChallanFormatCombo,
        PurchaseReturnChallanFormatCombo
    ];

    /// <summary>
    /// Selects the item with the given format, or else the first item. For example, a stored
    /// GeneralTradeFullPage on PurchaseInvoiceFormatCombo selects "Existing half page detailed".
    /// </summary>
    private static void SelectFormat(ComboBox combo, DocumentPrintFormat format)
    {
        combo.SelectedItem = combo.Items.OfType<FormatOption>().FirstOrDefault(o => o.Format == format)
            ?? combo.Items.OfType<FormatOption>().FirstOrDefault();
    }

    /// <summary>
    /// Falls back to HalfPageDetailed when nothing is selected.
    /// </summary>
    private static DocumentPrintFormat GetSelectedFormat(ComboBox combo)
    {
        return combo.SelectedItem is FormatOption option
            ? option.Format
            : DocumentPrintFormat.HalfPageDetailed;
    }

    /// <summary>
    /// Combo item pairing a format with its label; ToString supplies the text the combo displays.
    /// </summary>
    private sealed class FormatOption
    {
        public DocumentPrintFormat Format { get; }

        public FormatOption(DocumentPrintFormat format, string label)
        {
            Format = format;
            Label = label;
        }

        private string Label { get; }

        public override string ToString() => Label;
    }
}
