/*
 * Builds the printed title and a one-line subtitle from the run options. The subtitle collects
 * date range, party, company, group path, stock-statement selections and an optional slice note as
 * separate parts. It drops blank parts and joins the rest with a padded vertical bar.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public static class ReportPrintMetadataBuilder
{
    /// <summary>
    /// A null runOptions leaves only the slice context, and nothing at all gives an empty string.
    /// </summary>
    public static string BuildSubtitle(ReportRunOptions? runOptions, string? sliceContext = null)
    {
        var parts = new List<string>();

        if (runOptions?.Filter is { } filter)
        {
            var from = filter.FromDate;
            var to = filter.ToDate;

            // A DateTime equal to default counts as unset. Both dates give a range, only ToDate
            // gives "As on", and only FromDate gives an open "From".
            if (from != default && to != default)
                parts.Add($"From {from:dd-MM-yyyy} To {to:dd-MM-yyyy}");
            else if (to != default)
                parts.Add($"As on {to:dd-MM-yyyy}");
            else if (from != default)
                parts.Add($"From {from:dd-MM-yyyy}");
        }

        // A party name takes precedence over the id. The id is shown only when exactly one party
        // is selected, and several parties add nothing.
        if (!string.IsNullOrWhiteSpace(runOptions?.SelectedPartyName))
            parts.Add($"Party: {runOptions.SelectedPartyName}");
        else if (runOptions?.PartyIds.Count == 1)
            parts.Add($"Party ID: {runOptions.PartyIds[0]}");

        if (runOptions?.CompanyIds.Count == 1)
            parts.Add($"Company ID: {runOptions.CompanyIds[0]}");

        if (runOptions?.GroupHierarchy.Count > 0)
            parts.Add("Group: " + string.Join(" > ", runOptions.GroupHierarchy));

        // One id is shown directly, while several are summarised as a count, for example
        // "Divisions: 3".
        if (runOptions?.StockSalesStatement is { } stock)
        {
            if (stock.MainCompanyIds.Count == 1)
                parts.Add($"Main Company ID: {stock.MainCompanyIds[0]}");
            else if (stock.MainCompanyIds.Count > 1)
                parts.Add($"Main Companies: {stock.MainCompanyIds.Count}");

            if (stock.CompanyDivisionIds.Count == 1)
                parts.Add($"Division ID: {stock.CompanyDivisionIds[0]}");
            else if (stock.CompanyDivisionIds.Count > 1)
                parts.Add($"Divisions: {stock.CompanyDivisionIds.Count}");

            if (stock.BatchWise)
                parts.Add("Batch wise");
        }

        if (!string.IsNullOrWhiteSpace(sliceContext))
            parts.Add(sliceContext);

        return string.Join("   |   ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Falls back to "Report" for a null or whitespace title. runOptions does not affect the
    /// result.
    /// </summary>
    public static string BuildHeaderTitle(string? reportTitle, ReportRunOptions? runOptions)
    {
        if (!string.IsNullOrWhiteSpace(reportTitle))
            return reportTitle.Trim();

        return "Report";
    }
}
