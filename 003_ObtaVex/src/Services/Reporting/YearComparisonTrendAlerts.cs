/*
 * Builds dashboard alerts for parties and products whose sales fell between the active financial
 * year and the one before it. For each dimension it asks the report builder for a year-total
 * sales-plus-returns comparison, then scans the grid's per-year amount columns for large drops. At
 * most ten alerts per dimension are kept, largest absolute drop first.
 */
using System.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>FY trend alerts for declining customers and products.</summary>
public static class YearComparisonTrendAlerts
{
    /// <summary>Last two FYs (oldest first): AlertType DecliningCustomer/DecliningItem; ReferenceId DimensionId.</summary>
    public static async Task<List<DashboardAlert>> BuildAsync(IDatabaseManager manager,
        YearComparisonReportBuilder builder, decimal declinePercent = 20m)
    {
        // Newest first, so the Take(2) below picks the active year and its predecessor.
        var years = manager.GetAvailableYears().OrderByDescending(y => y.StartYear).ToList();
        // Falls back to the newest year if the active id is absent; with no years, active is null
        // and nothing is selected.
        var active = years.FirstOrDefault(y => y.FinancialYearId == manager.ActiveFinancialYearId)
                     ?? years.FirstOrDefault();
        // Reorders oldest first so selected[0] is the earlier year and selected[1] the latest.
        var selected = years
            .Where(y => active != null && y.StartYear <= active.StartYear)
            .Take(2)
            .OrderBy(y => y.StartYear)
            .ToList();
        // Returns one informational alert rather than an empty list.
        if (selected.Count < 2)
            return new List<DashboardAlert>
            {
                new() { AlertType = "Comparison", Message = "At least two financial years are needed for FY trend alerts." }
            };

        var alerts = new List<DashboardAlert>();
        // Column names must match the builder's grid columns: year label plus " Amt".
        var beforeColumn = YearComparisonReportBuilder.Label(selected[0]) + " Amt";
        var latestColumn = YearComparisonReportBuilder.Label(selected[1]) + " Amt";

        foreach (var dimension in new[] { MonthwiseRowDimension.Party, MonthwiseRowDimension.Product })
        {
            var options = new ReportRunOptions
            {
                ReportKey = "SalesYearComparison",
                IncludeSales = true,
                IncludeSalesReturn = true,
                IncludePurchase = false,
                IncludePurchaseReturn = false,
                Comparison = new YearComparisonOptions
                {
                    FinancialYearIds = selected.Select(y => y.FinancialYearId).ToList(),
                    RowDimension = dimension,
                    PeriodMode = ComparisonPeriodMode.SamePeriod,
                    Breakdown = ComparisonBreakdown.YearTotal,
                    MeasureMode = MonthwiseMeasureMode.AmountOnly
                }
            };
            var grid = (await builder.BuildAsync(options)).GridData.AsEnumerable();
            // Skips the total row and any cell that is not a decimal. With declinePercent 20 and
            // before 1000, the threshold is 800: current 750 qualifies, 800 does not.
            foreach (var row in grid
                         .Where(r => r["Name"]?.ToString() != "GRAND TOTAL"
                                     && r[beforeColumn] is decimal b && b > 0
                                     && r[latestColumn] is decimal c
                                     && c < b * (1 - declinePercent / 100))
                         .Select(r => new
                         {
                             Name = r["Name"]?.ToString() ?? string.Empty,
                             Before = (decimal)r[beforeColumn],
                             Current = (decimal)r[latestColumn],
                             DimensionId = (int)r["DimensionId"]
                         })
                         .OrderByDescending(x => x.Before - x.Current)
                         .Take(10))
            {
                // Relative drop, e.g. (1000 - 750) / 1000 * 100 = 25.0; before is positive here,
                // so no division by zero.
                var pct = (row.Before - row.Current) / row.Before * 100;
                // Critical when the latest amount is zero or negative, otherwise Warning.
                alerts.Add(new DashboardAlert
                {
                    AlertType = dimension == MonthwiseRowDimension.Party ? "DecliningCustomer" : "DecliningItem",
                    Message = $"{row.Name}: down {pct:N1}% ({YearComparisonReportBuilder.Label(selected[0])} ₹{row.Before:N0} → {YearComparisonReportBuilder.Label(selected[1])} ₹{row.Current:N0})",
                    Severity = row.Current <= 0 ? "Critical" : "Warning",
                    ReferenceId = row.DimensionId
                });
            }
        }

        return alerts;
    }
}
