/*
 * Routes report PDF export, preview and printing to one of two rendering paths. PDF export for the
 * stock sales statement and the product and location final balance templates, and every preview
 * and print, go through BuildPrintArtifacts. BuildPrintArtifacts picks the columns, checks their
 * estimated width against A4 portrait and may ask the user for an orientation. It then builds a
 * template-specific WPF FlowDocument and paginates it. Other PDF exports are built as a FastReport
 * report and written with PDFSimpleExport. Printer settings and firm print details are read again
 * on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using FastReport.Export.PdfSimple;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Report export/print orchestrator.
/// Tabular reports go through FastReport for PDF export.
/// Compact statement reports use the existing structured WPF document/pagination pipeline.
/// </summary>
public sealed class FastReportPrintService : IReportPrintService
{
    private readonly ReportWpfPrintService _wpfPrintService;
    private readonly IReportPrinterSettingsService _printerSettings;
    private readonly IFirmContextService _firmContext;
    /// <summary>
    /// Both builders are created here rather than injected; the WPF builder also paginates the
    /// document produced by every template-specific builder.
    /// </summary>
    private readonly ReportFastReportDocumentBuilder _fastReportBuilder = new();
    private readonly ReportWpfDocumentBuilder _wpfDocumentBuilder = new();

    public FastReportPrintService(
        IReportPrinterSettingsService printerSettings,
        ReportWpfPrintService wpfPrintService,
        IFirmContextService firmContext)
    {
        _printerSettings = printerSettings;
        _wpfPrintService = wpfPrintService;
        _firmContext = firmContext;
    }

    /// <summary>
    /// Whether a key is supported is decided by ReportFormattedExportService, not by the templates
    /// handled in this class.
    /// </summary>
    public bool SupportsReport(string reportKey) => ReportFormattedExportService.SupportsReport(reportKey);

    public string ExportPdf(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string outputPath,
        string? printContextName = null,
        ReportRunOptions? runOptions = null)
    {
        var template = ReportPrintLayoutCatalog.GetTemplate(reportKey);
        // Only these three templates take the WPF path for PDF; other templates, including
        // hierarchical sales and outstanding statements, export through FastReport even though
        // preview and print use their dedicated WPF builders.
        if (template is ReportPrintTemplate.StockSalesStatement or ReportPrintTemplate.ProductFinalBalance or ReportPrintTemplate.LocationFinalBalance)
        {
            // A width dialog may appear here; choosing Cancel throws OperationCanceledException,
            // which this method does not catch, so it reaches the caller.
            var artifacts = BuildPrintArtifacts(reportKey, title, rows, columns, summary, printContextName, runOptions, askWhenWide: true);
            // The page size comes from the paginator, so the PDF pages match the pagination.
            return ReportWpfPdfExporter.Export(artifacts.Paginator, outputPath, artifacts.Paginator.PageSize);
        }

        // The FastReport path shows no width dialog; orientation follows the landscape preference
        // in settings, and margins and font scales also come from settings.
        var printerSettings = _printerSettings.GetSettings();
        var exportColumns = ResolveExportColumns(reportKey, columns);
        using var report = _fastReportBuilder.BuildReport(
            title,
            rows,
            exportColumns,
            summary,
            _firmContext.GetPrintDetails(),
            printerSettings.PreferLandscapeWhenNeeded,
            runOptions,
            printContextName,
            marginMmOverride: printerSettings.ReportMarginMm,
            dataFontScale: printerSettings.ReportDataFontScale,
            headerFontScale: printerSettings.ReportHeaderFontScale);

        // Prepare builds the report pages, and it must run before Export or there is nothing to
        // write.
        report.Prepare();
        using var export = new PDFSimpleExport();
        report.Export(export, outputPath);
        return outputPath;
    }

    public ReportPrintResult ShowPrintPreview(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string? printContextName = null,
        ReportRunOptions? runOptions = null)
    {
        try
        {
            // The cursor is cleared before the preview opens so the preview is not shown under the
            // wait cursor; the finally block clears it again if building throws.
            Mouse.OverrideCursor = Cursors.Wait;
            var artifacts = BuildPrintArtifacts(reportKey, title, rows, columns, summary, printContextName, runOptions, askWhenWide: true);
            Mouse.OverrideCursor = null;
            return _wpfPrintService.ShowPreview(artifacts.Document, artifacts.Paginator, title);
        }
        catch (OperationCanceledException)
        {
            // A Cancel answer in the width dialog reaches this point and is reported as a
            // cancellation, not a failure.
            return ReportPrintResult.CancelledResult();
        }
        catch (Exception ex)
        {
            // Any other error becomes a failed result carrying only the exception message.
            return ReportPrintResult.Fail(ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    public ReportPrintResult PrintToPrinter(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string? printContextName = null,
        ReportRunOptions? runOptions = null)
    {
        try
        {
            // Unlike the preview, the wait cursor stays on while Print runs and is cleared only in
            // finally.
            Mouse.OverrideCursor = Cursors.Wait;
            var artifacts = BuildPrintArtifacts(reportKey, title, rows, columns, summary, printContextName, runOptions, askWhenWide: true);
            return _wpfPrintService.Print(artifacts.Paginator, title, artifacts.Paginator.PageSize);
        }
        catch (OperationCanceledException)
        {
            return ReportPrintResult.CancelledResult();
        }
        catch (Exception ex)
        {
            return ReportPrintResult.Fail(ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Preview needs both the document and the paginator, while print and PDF use only the
    /// paginator.
    /// </summary>
    private (FlowDocument Document, DocumentPaginator Paginator) BuildPrintArtifacts(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string? printContextName,
        ReportRunOptions? runOptions,
        bool askWhenWide = false)
    {
        var firmContext = _firmContext.GetPrintDetails();
        var printerSettings = _printerSettings.GetSettings();
        var subtitle = ReportPrintMetadataBuilder.BuildSubtitle(runOptions, printContextName);
        var template = ReportPrintLayoutCatalog.GetTemplate(reportKey);
        var printColumns = ResolveExportColumns(reportKey, columns);
        var orientationMode = ResolveWidthOverflowMode(printColumns, printerSettings, askWhenWide);
        if (orientationMode == WidthOverflowMode.Cancel)
            throw new OperationCanceledException("Print cancelled.");

        // Auto maps to null, so the settings preference applies; a Yes or No answer overrides it.
        var preferLandscape = orientationMode switch
        {
            WidthOverflowMode.PortraitFit => (bool?)false,
            WidthOverflowMode.LandscapeFit => (bool?)true,
            _ => null
        };

        var effectivePreferLandscape = preferLandscape ?? printerSettings.PreferLandscapeWhenNeeded;
        FlowDocument document;
        if (template == ReportPrintTemplate.StockSalesStatement)
        {
            document = ReportStockSalesStatementPrintBuilder.BuildDocument(
                title, rows, firmContext, runOptions, effectivePreferLandscape);
        }
        else if (template == ReportPrintTemplate.OutstandingStatement &&
                 runOptions?.OutstandingPrintLayout == OutstandingPrintLayout.A4TwoColumn)
        {
            document = ReportOutstandingTwoColumnPrintBuilder.BuildDocument(title, rows, runOptions);
        }
        else if (template == ReportPrintTemplate.HierarchicalSales)
        {
            // If the catalog returns no sales layout for the key, the default value of the layout
            // type is used.
            var layout = ReportPrintLayoutCatalog.GetSalesLayout(reportKey).GetValueOrDefault();
            document = ReportHierarchicalSalesPrintBuilder.BuildDocument(title, rows, layout, runOptions, effectivePreferLandscape);
        }
        else if (template == ReportPrintTemplate.FinalAccountDetailed)
        {
            // This builder receives neither the title nor the landscape preference; the title
            // reaches the page only through the paginator.
            document = ReportFinalAccountPrintBuilder.BuildDocument(reportKey, rows, runOptions);
        }
        else
        {
            document = _wpfDocumentBuilder.BuildDocument(
                title, rows, printColumns, summary, firmContext,
                effectivePreferLandscape, reportKey, printContextName, runOptions,
                printerSettings, preferLandscape);
        }
        var paginator = _wpfDocumentBuilder.BuildPaginator(document, firmContext, title, subtitle, printerSettings);
        return (document, paginator);
    }

    private static IReadOnlyList<ReportColumnOption> ResolveExportColumns(
        string reportKey,
        IReadOnlyList<ReportColumnOption> viewColumns)
    {
        if (!ReportPrintLayoutCatalog.PrintDiffersFromView(reportKey))
            return viewColumns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
        // When the print layout differs from the view, the catalog chooses the columns from the
        // view's columns.
        return ReportPrintLayoutCatalog.ResolvePrintColumns(reportKey, viewColumns);
    }

    private enum WidthOverflowMode
    {
        Auto,
        PortraitFit,
        LandscapeFit,
        Cancel
    }

    private static WidthOverflowMode ResolveWidthOverflowMode(
        IReadOnlyList<ReportColumnOption> columns,
        ReportPrinterSettings settings,
        bool askWhenWide)
    {
        // The margin is floored at 1 mm, so a setting of 0 is measured as 1.
        var marginMm = (float)Math.Max(1, settings.ReportMarginMm);
        var estimatedWidthMm = ReportPrintLayoutHelper.EstimateTableWidthMm(columns, columns.Count);
        var printablePortraitMm = ReportPrintLayoutHelper.GetPrintableWidthMm(landscape: false, marginMm);
        // Content that fits A4 portrait never triggers the dialog.
        if (estimatedWidthMm <= printablePortraitMm)
            return WidthOverflowMode.Auto;
        if (!askWhenWide)
            return WidthOverflowMode.Auto;

        var choice = System.Windows.MessageBox.Show(
            "Printed content is wider than A4 portrait.\n\n" +
            "Yes = Landscape\n" +
            "No = Fit to page in Portrait\n" +
            "Cancel = Stop printing\n\n" +
            "If Landscape is still too wide, the report will auto-fit inside landscape.",
            "Wide Print Content",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        // Cancel, and any other result such as closing the dialog, stops printing.
        return choice switch
        {
            MessageBoxResult.Yes => WidthOverflowMode.LandscapeFit,
            MessageBoxResult.No => WidthOverflowMode.PortraitFit,
            _ => WidthOverflowMode.Cancel
        };
    }
}
