using System;
using System.Collections.Generic;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

/// <summary>
/// Default option surface for a report action.
/// </summary>
public sealed class ReportOptionProfile
{
    /// <summary>
    /// Every flag defaults to false, so a profile only exposes the options its initializer turns
    /// on; init-only flags are fixed once the profile is built.
    /// </summary>
    public bool SupportsDateRange { get; init; }
    public bool SupportsAsOfDate { get; init; }
    public bool SupportsEntryTypes { get; init; }

    /// <summary>Entry-type filters appropriate for sales register / sales summary.</summary>
    public bool SupportsSaleEntryTypes { get; init; }

    /// <summary>Entry-type filters appropriate for purchase register / purchase summary.</summary>
    public bool SupportsPurchaseEntryTypes { get; init; }

    /// <summary>Include sale delivery / credit note / purchase return / debit note GST columns.</summary>
    public bool SupportsGstSupplySections { get; init; }
    /// <summary>
    /// Each Supports...Filter flag only says whether the option screen shows that control; it holds
    /// no selected value.
    /// </summary>
    public bool SupportsPartyScope { get; init; }
    public bool SupportsCompanyFilter { get; init; }
    public bool SupportsAreaFilter { get; init; }
    public bool SupportsCityFilter { get; init; }
    public bool SupportsRouteFilter { get; init; }
    public bool SupportsSalesmanFilter { get; init; }
    public bool SupportsProductFilter { get; init; }
    public bool SupportsAccountGroupFilter { get; init; }
    public bool SupportsCategoryFilter { get; init; }
    public bool SupportsItemGroupFilter { get; init; }
    public bool SupportsItemCategoryFilter { get; init; }
    public bool SupportsStateFilter { get; init; }
    public bool SupportsMainCompanyFilter { get; init; }
    public bool SupportsDoctorFilter { get; init; }
    public bool SupportsHsnFilter { get; init; }
    public bool SupportsTaxFilter { get; init; }
    public bool SupportsDrugSaltFilter { get; init; }
    public bool SupportsActiveOnlyFilter { get; init; }
    public bool SupportsDetailSummary { get; init; }

    /// <summary>Allow "None" plus report-level grouping rules (date / party).</summary>
    public bool SupportsGrouping { get; set; }
    public bool SupportsDateTotals { get; init; }
    public bool SupportsMonthTotals { get; init; }
    public bool SupportsSaleValuation { get; init; }
    public bool SupportsSaleAmountMode { get; init; }
    public bool SupportsStockValuation { get; init; }

    /// <summary>Show "Stock Value Include GST" checkbox (Stock Sales Statement / Stock Report).</summary>
    public bool SupportsStockValueIncludeGst { get; init; }
    public bool SupportsBillTypeFilter { get; init; }
    public bool SupportsClosingStock { get; init; }

    // Stock & Sales Statement options page fields
    public bool SupportsStockSalesStatementOptions { get; init; }

    // Dynamic Trade Statement options page fields
    public bool SupportsDynamicTradeOptions { get; init; }

    // Monthwise Performance + Month vs Last Year Compare options page fields
    public bool SupportsMonthwiseOptions { get; init; }

    // Yearly Comparison (reused for YearCompareProduct) options page fields
    public bool SupportsComparisonOptions { get; init; }

    /// <summary>Show include-stock-only document checkbox (sales / purchase summary).</summary>
    public bool SupportsIncludePendingChallan { get; init; }

    /// <summary>Include documents marked stock-only (typically challan) — sales / purchase summary + gp statement).</summary>
    public bool SupportsIncludeStockOnlyDocuments { get; init; }

    /// <summary>
    /// Not shown unless a profile sets it, the same as every other flag.
    /// </summary>
    public bool SupportsIncludeStockSettlementVouchers { get; init; }

    /// <summary>Show bill adjustment detail rows (Receipt / Payment page).</summary>
    public bool SupportsShowBillAdjustments { get; init; }

    // Outstanding Receivable / Payable filter-page fields
    public bool SupportsOutstandingPartyOrder { get; init; }

    /// <summary>
    /// Sits with the outstanding receivable / payable fields, like SupportsOutstandingPartyOrder
    /// above.
    /// </summary>
    public bool SupportsOutstandingPrintOptions { get; init; }

    // Short Expired + Expiry Planner options page fields
    public bool SupportsTopN { get; init; }
    /// <summary>
    /// Sits with the short expired and expiry planner fields, like SupportsTopN above.
    /// </summary>
    public bool SupportsMonthsAhead { get; init; }
    public bool SupportsDaysIdle { get; init; }

    // Product Expiry Report filter-page fields
    public bool SupportsExpiryUpto { get; init; }

    // Comparative Performance (Year Compare) filter-page fields
    public bool SupportsYearCompare { get; init; }
    /// <summary>
    /// Empty by default, so a profile built without group levels offers no grouping level choices;
    /// the setter is public, so a caller may replace the list after construction.
    /// </summary>
    public IReadOnlyList<ReportGroupLevel> AllowedGroupLevels { get; set; } = Array.Empty<ReportGroupLevel>();
    /// <summary>
    /// Settable after construction like SupportsGrouping and AllowedGroupLevels, so these
    /// grouping-related fields can be adjusted together on an existing profile.
    /// </summary>
    public bool SupportsGroupDisplay { get; set; }
    public bool SupportsMainSubGrouping { get; set; }

    /// <summary>Month-opening statements (sales / purchase / gp): filter by bill-date inside the selected calendar month.</summary>
    public bool SupportsStatementCycle { get; init; }

    /// <summary>Output columns the user can place and reorder.</summary>
    public IReadOnlyList<ReportColumnOption> DefaultColumns { get; init; } = Array.Empty<ReportColumnOption>();
}
