/*
 * Immutable records describe dashboard charts, detail rows and metrics, each with an optional
 * action id; a non-blank id marks the item as clickable. A metric can carry a report scope, which
 * writes its period, return flags and bill type onto report run options and limits the run to
 * accounting-series documents that are not stock-only.
 */
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed record DashboardChartPoint(string Name, decimal Value, string? ActionId = null)
{
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
}

public sealed record DashboardChart(string Title, string Description, DashboardChartKind Kind, IReadOnlyList<DashboardChartPoint> Points, string? ActionId = null)
{
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
    public bool IsEmpty => Points.Count == 0;
}

public sealed record DashboardDetailRow(string Label, string SubLabel, string Value, string Hint, string? ActionId = null)
{
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
}

public sealed record DashboardReportScope(DateTime FromDate, DateTime ToDate, bool? IncludeSalesReturn = null, bool? IncludePurchaseReturn = null, ReportBillTypeFilter BillType = ReportBillTypeFilter.Both)
{
    /// <summary>
    /// Changes the given options in place. It compares dates without their time parts and throws
    /// before changing anything when the start falls after the end.
    /// </summary>
    public void ApplyTo(ReportRunOptions options)
    {
        if (FromDate.Date > ToDate.Date)
        {
            throw new ArgumentException("Dashboard report period must have a start on or before its end.");
        }

        options.Filter.FromDate = FromDate.Date;
        options.Filter.ToDate = ToDate.Date;
        options.BillTypeFilter = BillType;

        // Each return flag picks one side: a sales-return value switches the run to sales only, a
        // purchase-return value to purchases only. If both are set, the second block wins; if
        // neither is set, the existing sales and purchase flags stay as they were.
        if (IncludeSalesReturn.HasValue)
        {
            options.IncludeSales = true;
            options.IncludePurchase = false;
            options.IncludeSalesReturn = IncludeSalesReturn.Value;
            options.IncludePurchaseReturn = false;
        }
        if (IncludePurchaseReturn.HasValue)
        {
            options.IncludeSales = false;
            options.IncludePurchase = true;
            options.IncludePurchaseReturn = IncludePurchaseReturn.Value;
            options.IncludeSalesReturn = false;
        }

        // The same settings are written to both the options and their filter so the two agree.
        options.IncludeStockOnlyDocuments = false;
        options.Filter.IncludeStockOnlyDocuments = false;
        options.SeriesScope = DocumentSeriesScope.Accounting;
        options.SeriesFilterVersion = 1;
        options.DocumentSeriesId = null;
        options.Filter.SeriesScope = DocumentSeriesScope.Accounting;
        options.Filter.SeriesFilterVersion = 1;
        options.Filter.DocumentSeriesId = null;
        options.ActiveOnly = false;
    }
}

public sealed record DashboardMetric(
    string Label,
    string Value,
    string Detail,
    string? ActionId = null,
    DashboardReportScope? ReportScope = null)
{
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
}
