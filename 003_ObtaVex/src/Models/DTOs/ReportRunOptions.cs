/*
 * Plain data carriers for one report run, with no logic of their own. ReportRunOptions holds every
 * choice made for the run. ReportFilter carries the date range and the single-value filters.
 * ReportRuntimeOptions carries inputs that are prompted at run time. List properties start empty
 * and sub-option objects start null, so a consumer can tell which settings were never supplied.
 * Several settings exist on both ReportRunOptions and ReportFilter, and nothing here keeps the two
 * copies in step. These are the series, pending-challan, stock-only and settlement flags, the
 * statement cycle day and the party ids.
 */
namespace ObtaVex.Models.DTOs;

/// <summary>
/// Everything the report options screen chose for one run: report key, filter, columns, grouping and per-report settings.
/// </summary>
public class ReportRunOptions
{
    /// <summary>
    /// Each id list below starts as an empty list, so callers can add ids without a null check, but
    /// a setter can still assign null.
    /// </summary>
    public List<int> AccountGroupIds { get; set; } = new();
    public bool ActiveOnly { get; set; }
    public List<int> AreaIds { get; set; } = new();
    public ReportBillTypeFilter BillTypeFilter { get; set; }
    public List<int> CategoryIds { get; set; } = new();
    public List<int> CityIds { get; set; } = new();
    public List<ReportColumnOption> Columns { get; set; } = new();
    public List<int> CompanyIds { get; set; } = new();
    /// <summary>
    /// Null means the run has no year comparison; the same holds for DynamicTrade, Monthwise,
    /// Runtime and StockSalesStatement.
    /// </summary>
    public YearComparisonOptions? Comparison { get; set; }
    /// <summary>
    /// Free-form per-report settings keyed by string; the default dictionary compares keys
    /// case-sensitively.
    /// </summary>
    public Dictionary<string, string> Config { get; set; } = new();
    public ReportDetailMode DetailMode { get; set; }
    public List<int> DoctorIds { get; set; } = new();
    public int? DocumentSeriesId { get; set; }
    public List<int> DrugSaltIds { get; set; } = new();
    public DynamicTradeReportOptions? DynamicTrade { get; set; }
    /// <summary>
    /// Starts as a fresh ReportFilter, so Filter is never null unless a caller assigns null.
    /// </summary>
    public ReportFilter Filter { get; set; } = new();
    public ReportGroupDisplay GroupDisplay { get; set; }
    public List<ReportGroupLevel> GroupHierarchy { get; set; } = new();
    public List<int> HsnIds { get; set; } = new();
    public bool IncludeClosingStock { get; set; }
    public bool IncludeGstB2B { get; set; }
    public bool IncludeGstB2C { get; set; }
    public bool IncludeGstCdn { get; set; }
    public bool IncludePendingChallan { get; set; }
    public bool IncludePurchase { get; set; }
    public bool IncludePurchaseReturn { get; set; }
    public bool IncludeSales { get; set; }
    public bool IncludeSalesReturn { get; set; }
    public bool IncludeStockOnlyDocuments { get; set; }
    public bool IncludeStockSettlementVouchers { get; set; }
    public List<int> ItemCategoryIds { get; set; } = new();
    public List<int> ItemGroupIds { get; set; } = new();
    public List<int> MainCompanyIds { get; set; } = new();
    public MonthwiseReportOptions? Monthwise { get; set; }
    public bool OutstandingBillsOnly { get; set; }
    public OutstandingPartyOrder OutstandingPartyOrder { get; set; }
    public OutstandingPrintLayout OutstandingPrintLayout { get; set; }
    public List<int> PartyIds { get; set; } = new();
    public ReportPartyScope PartyScope { get; set; }
    public List<int> ProductIds { get; set; } = new();
    public string ReportKey { get; set; } = string.Empty;
    public List<int> RootIds { get; set; } = new();
    public ReportRuntimeOptions? Runtime { get; set; }
    public StockSaleValueMode SaleAmountMode { get; set; }
    public ReportValuationBasis SaleValueBasis { get; set; }
    public List<int> SalesmanIds { get; set; } = new();
    public string? SelectedPartyName { get; set; }
    public int SeriesFilterVersion { get; set; }
    /// <summary>
    /// Left unset, this is DocumentSeriesScope.All, the enum's zero value.
    /// </summary>
    public DocumentSeriesScope SeriesScope { get; set; }
    public bool ShowBillAdjustments { get; set; }
    public bool ShowDateTotals { get; set; }
    public bool ShowGrandTotal { get; set; }
    public bool ShowMonthTotals { get; set; }
    public bool ShowZeroFinalAccountHeads { get; set; }
    public List<int> StateIds { get; set; } = new();
    /// <summary>
    /// Null leaves the cycle day unset; StockSalesStatementOptions carries its own
    /// StatementCycleDay as well.
    /// </summary>
    public int? StatementCycleDay { get; set; }
    public int StockOnlyOptionVersion { get; set; }
    public StockSalesStatementOptions? StockSalesStatement { get; set; }
    public ReportValuationBasis StockValueBasis { get; set; }
    public bool StockValueIncludeGst { get; set; }
    public ReportGroupDisplay SubGroupDisplay { get; set; }
    public List<int> TaxIds { get; set; } = new();
}

/// <summary>
/// Inputs asked for at run time by some reports (months ahead, top N, idle days, years to compare).
/// </summary>
public class ReportRuntimeOptions
{
    /// <summary>
    /// The integer inputs default to 0 when a report does not ask for them.
    /// </summary>
    public int CurrentYear { get; set; }
    public int DaysIdle { get; set; }
    /// <summary>
    /// DaysIdle alone cannot tell a chosen 0 from an unset 0, so this flag records that separately.
    /// </summary>
    public bool DaysIdleChosen { get; set; }
    public DateTime? ExpiryUpto { get; set; }
    public int MonthsAhead { get; set; }
    public int PreviousYear { get; set; }
    public int? ProductId { get; set; }
    public int TopN { get; set; }
    public DateTime? ToDate { get; set; }
    public DateTime? SourceToDate { get; set; }
    public int? CompareWithCompanyId { get; set; }
}

/// <summary>
/// Date range and party/product/series filter handed to the report engine.
/// </summary>
public class ReportFilter
{
    public bool AdverseCashBankBalancesOnly { get; set; }
    public int? DocumentSeriesId { get; set; }
    /// <summary>
    /// Not nullable, so an unset range reads as DateTime.MinValue for both FromDate and ToDate.
    /// </summary>
    public DateTime FromDate { get; set; }
    public bool IncludePendingChallan { get; set; }
    public bool IncludeStockOnlyDocuments { get; set; }
    public bool IncludeStockSettlementVouchers { get; set; }
    public int NonMovingDays { get; set; }
    /// <summary>
    /// A single PartyId and a PartyIds list both exist, and nothing here stops both from being set.
    /// </summary>
    public int? PartyId { get; set; }
    public List<int> PartyIds { get; set; } = new();
    public int? ProductId { get; set; }
    public int? SalesmanId { get; set; }
    public int SeriesFilterVersion { get; set; }
    public DocumentSeriesScope SeriesScope { get; set; }
    public int SlowMovingDays { get; set; }
    public int? StatementCycleDay { get; set; }
    public DateTime ToDate { get; set; }
    public int? CompanyId { get; set; }
}
