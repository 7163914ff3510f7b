/*
 * Keeps the report printer settings in one JSON file and hands out copies of them. The constructor
 * runs the AppPaths migrations for the file name before loading, so Load reads any migrated file.
 * A missing file is replaced by defaults written to disk, while a read or parse error falls back
 * to defaults in memory only. SaveSettings normalises its input, replaces the held settings and
 * writes them out. ConfigurePrintDialog applies the saved printer name to a WPF print dialog. File
 * write errors are swallowed, so the service keeps working from in-memory values.
 */
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaVex.Models.DTOs;
using WpfPrintDialog = System.Windows.Controls.PrintDialog;

namespace ObtaVex.Services.Reporting;

public sealed class ReportPrinterSettingsService : IReportPrinterSettingsService
{
    private const string SettingsFileName = "ReportPrinterSettings.json";
    /// <summary>
    /// The held settings are never returned directly, only as copies from GetSettings.
    /// </summary>
    private ReportPrinterSettings _settings = new();

    public ReportPrinterSettingsService()
    {
        AppPaths.MigrateDevelopmentConfigIfNeeded(SettingsFileName);
        AppPaths.MigrateLegacyUserConfigIfNeeded(SettingsFileName);
        Load();
    }

    /// <summary>
    /// Builds a new object with each field copied, so a caller's changes do not reach the held
    /// settings until passed to SaveSettings.
    /// </summary>
    public ReportPrinterSettings GetSettings()
    {
        return new ReportPrinterSettings
        {
            DefaultPrinterName = _settings.DefaultPrinterName,
            AskPrinterEachTime = _settings.AskPrinterEachTime,
            Copies = _settings.Copies,
            PreferLandscapeWhenNeeded = _settings.PreferLandscapeWhenNeeded,
            ReportMarginMm = _settings.ReportMarginMm,
            ReportDataFontScale = _settings.ReportDataFontScale,
            ReportHeaderFontScale = _settings.ReportHeaderFontScale,
            SalesInvoiceFormat = _settings.SalesInvoiceFormat,
            RetailSalesInvoiceFormat = _settings.RetailSalesInvoiceFormat,
            PurchaseInvoiceFormat = _settings.PurchaseInvoiceFormat,
            SalesReturnFormat = _settings.SalesReturnFormat,
            PurchaseReturnFormat = _settings.PurchaseReturnFormat,
            SalesOrderFormat = _settings.SalesOrderFormat,
            PurchaseOrderFormat = _settings.PurchaseOrderFormat,
            SalesChallanFormat = _settings.SalesChallanFormat,
            SalesQuotationFormat = _settings.SalesQuotationFormat,
            PurchaseChallanFormat = _settings.PurchaseChallanFormat,
            SalesReturnChallanFormat = _settings.SalesReturnChallanFormat,
            PurchaseReturnChallanFormat = _settings.PurchaseReturnChallanFormat
        };
    }

    public void SaveSettings(ReportPrinterSettings settings)
    {
        // A new object is stored instead of the argument, so later changes to the argument have no
        // effect. Blank printer names become null. Copies, margin and font scales are clamped, so
        // Copies 0 becomes 1 and 150 becomes 99. Document formats are copied unchecked here,
        // because only Load validates them.
        _settings = new ReportPrinterSettings
        {
            DefaultPrinterName = string.IsNullOrWhiteSpace(settings.DefaultPrinterName) ? null : settings.DefaultPrinterName.Trim(),
            AskPrinterEachTime = settings.AskPrinterEachTime,
            Copies = Math.Clamp(settings.Copies, 1, 99),
            PreferLandscapeWhenNeeded = settings.PreferLandscapeWhenNeeded,
            ReportMarginMm = Math.Clamp(settings.ReportMarginMm, 1, 25),
            ReportDataFontScale = Math.Clamp(settings.ReportDataFontScale, 0.7, 2.0),
            ReportHeaderFontScale = Math.Clamp(settings.ReportHeaderFontScale, 0.7, 2.0),
            SalesInvoiceFormat = settings.SalesInvoiceFormat,
            RetailSalesInvoiceFormat = settings.RetailSalesInvoiceFormat,
            PurchaseInvoiceFormat = settings.PurchaseInvoiceFormat,
            SalesReturnFormat = settings.SalesReturnFormat,
            PurchaseReturnFormat = settings.PurchaseReturnFormat,
            SalesOrderFormat = settings.SalesOrderFormat,
            PurchaseOrderFormat = settings.PurchaseOrderFormat,
            SalesChallanFormat = settings.SalesChallanFormat,
            SalesQuotationFormat = settings.SalesQuotationFormat,
            PurchaseChallanFormat = settings.PurchaseChallanFormat,
            SalesReturnChallanFormat = settings.SalesReturnChallanFormat,
            PurchaseReturnChallanFormat = settings.PurchaseReturnChallanFormat
        };

        Persist();
    }

    /// <summary>
    /// The path is fetched from AppPaths on every call, so Load and Persist always use the file
    /// callers are shown.
    /// </summary>
    public string GetSettingsFilePath()
    {
        return AppPaths.GetApplicationConfigFile(SettingsFileName);
    }

    public void ConfigurePrintDialog(WpfPrintDialog dialog)
    {
        // With no saved printer, the dialog keeps its own default queue.
        if (!string.IsNullOrWhiteSpace(_settings.DefaultPrinterName))
        {
            try
            {
                var printServer = new LocalPrintServer();
                dialog.PrintQueue = printServer.GetPrintQueue(_settings.DefaultPrinterName);
            }
            catch
            {
                // Keep the dialog usable even if the saved printer is unavailable/renamed.
            }
        }
    }

    private void Load()
    {
        try
        {
            var filePath = GetSettingsFilePath();
            // On first run, defaults are written out so the file exists on the next start.
            if (!File.Exists(filePath))
            {
                _settings = CreateDefaults();
                Persist();
                return;
            }

            var json = File.ReadAllText(filePath);
            // A JSON null deserialises to null and is replaced by defaults. Properties absent from
            // the file keep the values ReportPrinterSettings gives them.
            _settings = JsonSerializer.Deserialize<ReportPrinterSettings>(json, CreateSerializerOptions()) ?? CreateDefaults();
            ApplyMissingDocumentDefaults(_settings);
        }
        catch
        {
            // A malformed or unreadable file falls back to defaults without being rewritten, so
            // that file stays on disk unchanged.
            _settings = CreateDefaults();
        }
    }

    private void Persist()
    {
        try
        {
            var filePath = GetSettingsFilePath();
            // Creates the settings folder when needed; the call does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var json = JsonSerializer.Serialize(_settings, CreateSerializerOptions(writeIndented: true));
            File.WriteAllText(filePath, json);
        }
        catch
        {
            // Ignore failures to write the local settings file.
        }
    }

    /// <summary>
    /// Enums are read and written by name through JsonStringEnumConverter. Indentation is used only
    /// when writing.
    /// </summary>
    private static JsonSerializerOptions CreateSerializerOptions(bool writeIndented = false)
    {
        return new JsonSerializerOptions
        {
            WriteIndented = writeIndented,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// <summary>
    /// Repairs loaded values, since the converter also accepts numbers that match no enum member.
    /// Each document format outside DocumentPrintFormat gets its own default. The retail invoice
    /// must be one of the three HalfA4Retail formats, and a quotation set to FullPageDetailed is
    /// replaced too.
    /// </summary>
    private static void ApplyMissingDocumentDefaults(ReportPrinterSettings settings)
    {
        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.SalesInvoiceFormat))
        {
            settings.SalesInvoiceFormat = DocumentPrintFormat.HalfPageDetailed;
        }

        if (settings.RetailSalesInvoiceFormat is not (DocumentPrintFormat.HalfA4RetailClean
            or DocumentPrintFormat.HalfA4RetailWellness
            or DocumentPrintFormat.HalfA4RetailSavings))
        {
            settings.RetailSalesInvoiceFormat = DocumentPrintFormat.HalfA4RetailClean;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.PurchaseInvoiceFormat))
        {
            settings.PurchaseInvoiceFormat = DocumentPrintFormat.FullPageDetailed;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.SalesReturnFormat))
        {
            settings.SalesReturnFormat = DocumentPrintFormat.HalfPageDetailed;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.PurchaseReturnFormat))
        {
            settings.PurchaseReturnFormat = DocumentPrintFormat.FullPageDetailed;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.SalesOrderFormat))
        {
            settings.SalesOrderFormat = DocumentPrintFormat.GeneralTradeFullPage;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.PurchaseOrderFormat))
        {
            settings.PurchaseOrderFormat = DocumentPrintFormat.GeneralTradeFullPage;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.SalesChallanFormat))
        {
            settings.SalesChallanFormat = DocumentPrintFormat.CompactWholesale;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.SalesQuotationFormat) ||
            settings.SalesQuotationFormat == DocumentPrintFormat.FullPageDetailed)
        {
            settings.SalesQuotationFormat = DocumentPrintFormat.GenerateTradeFullPage;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.PurchaseChallanFormat))
        {
            settings.PurchaseChallanFormat = DocumentPrintFormat.CompactWholesale;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.SalesReturnChallanFormat))
        {
            settings.SalesReturnChallanFormat = DocumentPrintFormat.CompactWholesale;
        }

        if (!Enum.IsDefined(typeof(DocumentPrintFormat), settings.PurchaseReturnChallanFormat))
        {
            settings.PurchaseReturnChallanFormat = DocumentPrintFormat.FullPageDetailed;
        }

        // Out-of-range layout values are reset here, not clamped as SaveSettings does. A margin of
        // 30 becomes 1, not 25, and a font scale of 2.5 becomes 1.0.
        if (settings.ReportMarginMm < 1 || settings.ReportMarginMm > 25)
        {
            settings.ReportMarginMm = 1;
        }

        if (settings.ReportDataFontScale < 0.7 || settings.ReportDataFontScale > 2.0)
        {
            settings.ReportDataFontScale = 1.0;
        }

        if (settings.ReportHeaderFontScale < 0.7 || settings.ReportHeaderFontScale > 2.0)
        {
            settings.ReportHeaderFontScale = 1.0;
        }
    }

    private static ReportPrinterSettings CreateDefaults()
    {
        return new ReportPrinterSettings();
    }
}
