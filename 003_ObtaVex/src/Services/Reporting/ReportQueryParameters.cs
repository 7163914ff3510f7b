/*
 * Holds the filter values passed to a report query. Id lists default to empty arrays rather than
 * null. Most properties are init-only, while the financial-year fields can still be set after
 * construction. SeriesChoice turns either the older boolean or the newer scope and id pair into
 * one document-series choice.
 */
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportQueryParameters
{
    public DateTime FromDate { get; init; }
    public DateTime ToDate { get; init; }
    public IReadOnlyList<int> PartyIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> CompanyIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> AreaIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> CityIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> RootIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> SalesmanIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> ProductIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> MainCompanyIds { get; init; } = Array.Empty<int>();
    public int? PartyId { get; init; }
    public bool IncludeSales { get; init; } = true;
    public bool IncludePurchase { get; init; } = true;
    public bool IncludeSalesReturn { get; init; }
    public bool IncludePurchaseReturn { get; init; }
    public int? BillType { get; init; }
    /// <summary>Legacy boolean; prefer <see cref="SeriesScope"/> + <see cref="DocumentSeriesId"/>.</summary>
    public bool IncludeStockOnlyDocuments { get; init; }
    public bool IncludeStockSettlementVouchers { get; init; }
    public DocumentSeriesScope SeriesScope { get; init; }
    public int? DocumentSeriesId { get; init; }
    /// <summary>0 = pre–series UI (use <see cref="IncludeStockOnlyDocuments"/> only).</summary>
    public int SeriesFilterVersion { get; init; }
    /// <summary>
    /// With version 0, the legacy flag picks All when true and AccountingOnly when false. From
    /// version 1 on, the scope is used, and DocumentSeriesId is passed only when the scope is
    /// OneSeries.
    /// </summary>
    public SeriesDocumentChoice SeriesChoice =>
        SeriesFilterVersion < 1
            ? IncludeStockOnlyDocuments
                ? SeriesDocumentChoice.All
                : SeriesDocumentChoice.AccountingOnly
            : new SeriesDocumentChoice(SeriesScope, SeriesScope == DocumentSeriesScope.OneSeries ? DocumentSeriesId : null);
    /// <summary>
    /// Unlike the init-only filters, these use set, so they can be assigned after the object is
    /// created.
    /// </summary>
    public int? FinancialYearId { get; set; }
    public DateTime? FyStartDate { get; set; }
    public DateTime? FyEndDate { get; set; }
}
