/*
 * Renders a report from untyped rows plus column and summary definitions to a PDF file, a print
 * preview or a printer. SupportsReport tells whether a report key is handled. ExportPdf returns a
 * string, while preview and print return a ReportPrintResult. The print context name and run
 * options are optional in all three.
 */
using System.Collections;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportPrintService
{
    bool SupportsReport(string reportKey);

    string ExportPdf(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string outputPath,
        string? printContextName = null,
        ReportRunOptions? runOptions = null);

    ReportPrintResult ShowPrintPreview(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string? printContextName = null,
        ReportRunOptions? runOptions = null);

    ReportPrintResult PrintToPrinter(
        string reportKey,
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string? printContextName = null,
        ReportRunOptions? runOptions = null);
}
