/*
 * Adds a one-line introduction above a printed report when the print template looked up for its
 * report key is not the standard grid. The text names the kind of statement, the slice when one is
 * given, and the filter period. When the text comes out empty, nothing is added.
 */
using System.Windows;
using System.Windows.Documents;
using CoreModels = ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Slice intro blocks by print template.
/// </summary>
public static class ReportSpecializedPrintBuilder
{
    public static void AppendIntroBlock(
        FlowDocument document,
        string reportKey,
        string sliceDisplayName,
        CoreModels.ReportRunOptions? runOptions)
    {
        var template = ReportPrintLayoutCatalog.GetTemplate(reportKey);
        // Standard grid reports get no intro paragraph.
        if (template == ReportPrintTemplate.StandardGrid)
        {
            return;
        }

        var intro = BuildIntroText(template, sliceDisplayName, runOptions);
        if (string.IsNullOrWhiteSpace(intro))
        {
            return;
        }

        document.Blocks.Add(new Paragraph(new Run(intro))
        {
            FontSize = 10,
            Margin = new Thickness(0, 0, 0, 10),
            TextAlignment = TextAlignment.Left
        });
    }

    private static string BuildIntroText(
        ReportPrintTemplate template,
        string sliceDisplayName,
        CoreModels.ReportRunOptions? runOptions)
    {
        var period = FormatPeriod(runOptions);
        // Templates not listed here yield an empty string, which AppendIntroBlock treats as
        // nothing to add. With slice North and no period, the stock template gives "Stock
        // statement — North.".
        return template switch
        {
            ReportPrintTemplate.OutstandingStatement => string.IsNullOrWhiteSpace(sliceDisplayName)
                ? $"Outstanding statement{period}."
                : $"Outstanding statement for {sliceDisplayName}{period}.",
            ReportPrintTemplate.LedgerAccount => string.IsNullOrWhiteSpace(sliceDisplayName)
                ? $"Ledger account statement{period}."
                : $"Ledger account statement for {sliceDisplayName}{period}.",
            ReportPrintTemplate.StockDivisionStatement => string.IsNullOrWhiteSpace(sliceDisplayName)
                ? $"Stock statement{period}."
                : $"Stock statement — {sliceDisplayName}{period}.",
            _ => string.Empty
        };
    }

    private static string FormatPeriod(CoreModels.ReportRunOptions? runOptions)
    {
        // A default DateTime counts as an unset bound.
        if (runOptions?.Filter is null)
        {
            return string.Empty;
        }

        var from = runOptions.Filter.FromDate;
        var to = runOptions.Filter.ToDate;
        if (from == default && to == default)
        {
            return string.Empty;
        }

        // The result starts with a space so it can sit directly before the closing full stop of
        // the intro sentence, as in "Ledger account statement for X from dd-MM-yyyy to
        // dd-MM-yyyy.".
        if (from != default && to != default)
        {
            return $" from {from.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.CurrentCulture)} to {to.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.CurrentCulture)}";
        }

        // When only the end date is set, this gives "as on" plus that date; when only the start
        // date is set, no period is shown.
        return to != default
            ? $" as on {to.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.CurrentCulture)}"
            : string.Empty;
    }
}
