/*
 * Builds and repairs the option sets that drive report runs, keyed by report key. A static
 * constructor fills a case-insensitive table of per-report profiles. Each profile says which
 * filters, groupings, valuation switches and default columns a report offers. A final pass then
 * widens every profile's allowed grouping levels from its filter flags. CreateDefaults turns a
 * profile into a fresh ReportRunOptions and overlays report-specific rules in a fixed order.
 * LoadForReport hands those defaults to the saved-settings service, then sanitizes what comes
 * back: it clamps dates, prunes grouping levels the profile no longer allows, and runs the
 * stock-only and series upgrades gated by version numbers.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Holds no instance state; the only shared state is the Profiles table, filled once by the static
/// constructor and read afterwards. The string patterns throughout compare report keys exactly,
/// while the table lookup ignores case. So a key in different casing still finds its profile but
/// skips every key-specific rule below.
/// </summary>
public static class ReportOptionsCatalog
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so registering the same key twice in different casing
    /// replaces the earlier entry rather than adding a second one. Registration uses indexer
    /// assignment throughout, so a later registration for an existing key replaces the earlier one
    /// without any error.
    /// </summary>
    private static readonly Dictionary<string, ReportOptionProfile> Profiles =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once, before the first access to any member of the class. If any step of RegisterAll
    /// throws, the type fails to initialize. Every later call into the class then throws
    /// TypeInitializationException, not just the first one.
    /// </summary>
    static ReportOptionsCatalog()
    {
        RegisterAll();
    }

    /// <summary>
    /// Returns the registered profile for a key, matched without regard to case. An unknown key is
    /// a hard error rather than an empty profile, so CreateDefaults and SanitizeLoadedOptions stop
    /// before building options for a report with no registration. A null key makes the dictionary
    /// lookup itself throw ArgumentNullException.
    /// </summary>
    public static ReportOptionProfile GetRequired(string reportKey)
    {
        if (!Profiles.TryGetValue(reportKey, out var profile))
            throw new InvalidOperationException($"No option profile for report '{reportKey}'.");
        return profile;
    }

    /// <summary>
    /// Builds a brand-new option set for one report without reading any saved settings. The object
    /// initializer sets broad defaults, then a sequence of key-specific blocks overwrites fields;
    /// later blocks run after earlier ones, so their values win. For example, SalesYearComparison
    /// first gets IncludeSales true and IncludePurchase false from the initializer. The
    /// year-comparison block then recomputes all four include flags from the key.
    /// </summary>
    public static ReportRunOptions CreateDefaults(string reportKey)
    {
        // The catalog definition is used only for its FilterKind in the as-of check below. The
        // profile lookup on the next line throws for keys that have no registered profile.
        var def = ReportCatalogService.GetRequired(reportKey);
        var profile = GetRequired(reportKey);

        // A single call supplies both ends of the default period. The pair seeds the filter and is
        // reused later when the report's filter kind is AsOfDate.
        var (fyStart, fyEnd) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();

        // The include flags are computed inline. IncludeSalesReturn is true for SalesRegister,
        // InvoiceDetailRegister and departmental sale keys. IncludePurchase is true for
        // PurchaseRegister, StockSalesStatement and departmental purchase keys.
        // IncludePurchaseReturn is true only for departmental purchase keys. DetailMode becomes
        // Summary only for keys listed in IsSummaryReport. Columns are rebuilt as new objects from
        // the profile defaults, with DisplayOrder set to each column's position, so editing the
        // returned columns leaves the shared profile objects untouched.
        var opts = new ReportRunOptions
        {
            ReportKey = reportKey,
            Filter = new ReportFilter
            {
                FromDate = fyStart,
                ToDate = fyEnd
            },
            Runtime = new ReportRuntimeOptions
            {
                MonthsAhead = 3,
                TopN = 10,
                CurrentYear = DateTime.Today.Year,
                PreviousYear = DateTime.Today.Year - 1
            },
            IncludeSales = true,
            IncludeSalesReturn = reportKey is "SalesRegister" or "InvoiceDetailRegister"
                || DepartmentalDrugReport.IsSale(reportKey),
            IncludePurchase = reportKey is "PurchaseRegister" or "StockSalesStatement"
                || DepartmentalDrugReport.IsPurchase(reportKey),
            IncludePurchaseReturn = DepartmentalDrugReport.IsPurchase(reportKey),
            BillTypeFilter = ReportBillTypeFilter.Both,
            DetailMode = IsSummaryReport(reportKey) ? ReportDetailMode.Summary : ReportDetailMode.Detail,
            ShowDateTotals = reportKey == "SalesRegister" || reportKey == "PurchaseRegister",
            ShowMonthTotals = reportKey == "Ledger",
            ShowGrandTotal = true,
            GroupHierarchy = new List<ReportGroupLevel>(),
            GroupDisplay = ReportGroupDisplay.Heading,
            SubGroupDisplay = ReportGroupDisplay.Heading,
            Columns = profile.DefaultColumns
                .Select((c, i) => new ReportColumnOption
                {
                    Header = c.Header,
                    BindingPath = c.BindingPath,
                    StringFormat = c.StringFormat,
                    Width = c.Width,
                    IsStarWidth = c.IsStarWidth,
                    IsVisible = c.IsVisible,
                    DisplayOrder = i
                })
                .ToList()
        };

        // Departmental drug reports discard the profile-derived column list entirely and take
        // their columns from DepartmentalDrugReport instead.
        if (DepartmentalDrugReport.Handles(reportKey))
            opts.Columns = DepartmentalDrugReport.ColumnOptions(reportKey)!;

        // For reports whose catalog filter kind is AsOfDate, ToDate is set to the end of the
        // default period, the single date an as-of report is read at.
        if (profile.FilterKindUsesAsOf(def.FilterKind))
            opts.Filter.ToDate = fyEnd;

        // Daily summary keys get their fixed include flags here. None of the later blocks match
        // those keys, so these values survive to the end of the method.
        ApplyDailySummaryDefaults(reportKey, opts);

        // Every master-list report defaults to active records only, except
        // FinancialYearMasterList, which starts with ActiveOnly false.
        if (MasterListReportCatalog.IsMasterList(reportKey))
            opts.ActiveOnly = reportKey != "FinancialYearMasterList";

        // The four financial statements show inactive records too, include closing stock, and
        // value stock on the NPR basis. No later block resets these three settings.
        if (reportKey is "TrialBalance" or "TradingAccount" or "ProfitLoss" or "BalanceSheet")
        {
            opts.ActiveOnly = false;
            opts.IncludeClosingStock = true;
            opts.StockValueBasis = ReportValuationBasis.Npr;
        }

        // Monthwise and dynamic trade reports start from sales only. The null-coalescing
        // assignment keeps an existing Monthwise object and creates one only when the initializer
        // left it null.
        if (reportKey is "MonthwiseStatement" or "DynamicTrade")
        {
            opts.IncludeSales = true;
            opts.IncludeSalesReturn = false;
            opts.IncludePurchase = false;
            opts.IncludePurchaseReturn = false;
            opts.Monthwise ??= new MonthwiseReportOptions();
        }

        // Non-moving stock looks back 60 idle days by default.
        if (reportKey == "NonMovingStock")
            opts.Runtime.DaysIdle = 60;

        // The expiry cut-off is computed from today through StockReportRules, so calls made on
        // different days can produce different defaults.
        if (reportKey == "ExpiredStock")
            opts.Runtime.ExpiryUpto = StockReportRules.EndOfMonth(DateTime.Today);

        // Stock-sales statements group first by company, then by division. Both levels are in this
        // profile's allowed set after the grouping pass in RegisterAll, so SanitizeLoadedOptions
        // keeps this hierarchy unchanged when it is loaded back.
        if (reportKey == "StockSalesStatement")
        {
            opts.GroupHierarchy = new List<ReportGroupLevel>
            {
                ReportGroupLevel.Company,
                ReportGroupLevel.Division
            };
            opts.GroupDisplay = ReportGroupDisplay.Heading;
            opts.StockSalesStatement ??= new StockSalesStatementOptions();
        }

        // Each year-comparison key gets a new comparison object and exactly one side.
        // SalesYearComparison ends with sales and sales returns on and both purchase flags off;
        // PurchaseYearComparison ends the other way round. The return flags copy the main flags,
        // so for these keys the two always agree.
        if (reportKey is "SalesYearComparison" or "PurchaseYearComparison")
        {
            opts.Comparison = new YearComparisonOptions();
            opts.IncludeSales = reportKey == "SalesYearComparison";
            opts.IncludeSalesReturn = opts.IncludeSales;
            opts.IncludePurchase = reportKey == "PurchaseYearComparison";
            opts.IncludePurchaseReturn = opts.IncludePurchase;
        }

        // These five comparisons clear every trading include flag, keep inactive records and value
        // stock at NPR. AccountHeadYearComparison also switches to summary mode; it is the only
        // one of the five whose profile supports detail and summary.
        if (reportKey is "ProfitLossYearComparison" or "BalanceSheetYearComparison"
            or "OutstandingYearComparison" or "StockYearComparison" or "AccountHeadYearComparison")
        {
            opts.Comparison = new YearComparisonOptions();
            opts.IncludeSales = false;
            opts.IncludeSalesReturn = false;
            opts.IncludePurchase = false;
            opts.IncludePurchaseReturn = false;
            opts.ActiveOnly = false;
            opts.StockValueBasis = ReportValuationBasis.Npr;
            if (reportKey == "AccountHeadYearComparison")
                opts.DetailMode = ReportDetailMode.Summary;
        }

        // The initializer gave this key IncludeSales true and IncludeSalesReturn false, because
        // its name matches neither register pattern there; this block reverses that so only return
        // documents are included.
        if (reportKey == "SalesReturnRegister")
        {
            opts.IncludeSales = false;
            opts.IncludeSalesReturn = true;
            opts.IncludePurchase = false;
            opts.IncludePurchaseReturn = false;
        }

        // Party-item and item-party layouts default to summary rows valued at PTR less discount.
        // Only the two company keys get a preset hierarchy of Division then Item. For those
        // profiles the grouping pass replaces Item with Product in the allowed set, so on load
        // SanitizeLoadedOptions rewrites the hierarchy to Division then Product. The four
        // non-company keys keep the empty hierarchy from the initializer.
        if (reportKey is "CompanyPartyItemSales" or "CompanyItemPartySales"
            or "PartyItemSales" or "ItemPartySales" or "PartyItemPurchase" or "ItemPartyPurchase")
        {
            opts.DetailMode = ReportDetailMode.Summary;
            opts.GroupDisplay = ReportGroupDisplay.Heading;
            opts.SubGroupDisplay = ReportGroupDisplay.Heading;
            opts.SaleAmountMode = StockSaleValueMode.PtrLessDisc;
            opts.SaleValueBasis = ReportValuationBasis.Ptr;
            if (reportKey is "CompanyPartyItemSales" or "CompanyItemPartySales")
                opts.GroupHierarchy = new List<ReportGroupLevel>
                {
                    ReportGroupLevel.Division,
                    ReportGroupLevel.Item
                };
        }

        // Sale-side GST reports take sales and sales returns, all three GST supply sections, and
        // detail rows, overriding any mode chosen earlier. Each of these keys either contains Gst
        // or is HsnSummary, so the stock-only and series steps treat them as accounting-only.
        if (reportKey is "SaleTaxWiseGst" or "SaleHsnWiseGst" or "SalePartyWiseGst"
            or "SaleGstRegister" or "HsnSummary" or "PartyWiseGst")
        {
            opts.IncludeSales = true;
            opts.IncludeSalesReturn = true;
            opts.IncludePurchase = false;
            opts.IncludePurchaseReturn = false;
            opts.IncludeGstB2B = true;
            opts.IncludeGstB2C = true;
            opts.IncludeGstCdn = true;
            opts.DetailMode = ReportDetailMode.Detail;
        }

        // Purchase-side GST reports mirror the sale-side block with the sale and purchase flags
        // swapped. Without this block they would keep IncludeSales true from the initializer.
        if (reportKey is "PurchaseTaxWiseGst" or "PurchaseHsnWiseGst" or "PurchasePartyWiseGst"
            or "PurchaseGstRegister")
        {
            opts.IncludeSales = false;
            opts.IncludeSalesReturn = false;
            opts.IncludePurchase = true;
            opts.IncludePurchaseReturn = true;
            opts.IncludeGstB2B = true;
            opts.IncludeGstB2C = true;
            opts.IncludeGstCdn = true;
            opts.DetailMode = ReportDetailMode.Detail;
        }

        // Renames the Pay1 to Pay5 columns of the two sales registers to the configured
        // payment-mode names. It runs after every column change above, so it edits the final
        // column list.
        ApplyRetailPaymentColumnHeaders(reportKey, opts);

        // Passing upgradeSavedDefault true turns on the stock-only and settlement switches for
        // supporting, non-excluded reports and stamps StockOnlyOptionVersion 1. A freshly created
        // option set is therefore already at version 1, and the upgrade guard in
        // SanitizeLoadedOptions skips it.
        ApplyStockOnlyVisibility(reportKey, profile, opts, upgradeSavedDefault: true);
        return opts;
    }

    /// <summary>
    /// Returns the options a report should run with. Defaults are built on every call, before
    /// ReportColumnSettingsService.LoadOrCreate sees them, so all profile lookups and key rules run
    /// even when saved settings exist. An unknown key therefore throws here as well. Whatever comes
    /// back is then sanitized against the current profile.
    /// </summary>
    public static ReportRunOptions LoadForReport(string reportKey)
    {
        var opts = ReportColumnSettingsService.LoadOrCreate(reportKey, CreateDefaults(reportKey));
        // Sanitizing follows loading so that settings saved under an older profile, or with
        // reversed dates, are brought back in line before any report runs.
        SanitizeLoadedOptions(reportKey, opts);
        ApplyRetailPaymentColumnHeaders(reportKey, opts);
        return opts;
    }

    /// <summary>
    /// Forces the include flags of six single-purpose daily summaries. Each of the four trading
    /// summaries turns on exactly its own document kind, and the receipt and payment summaries turn
    /// all four off. Any other key, including DailyTransactionSummary, passes through unchanged.
    /// Both CreateDefaults and SanitizeLoadedOptions call it, so saved settings for these reports
    /// cannot keep a different mix.
    /// </summary>
    private static void ApplyDailySummaryDefaults(string reportKey, ReportRunOptions options)
    {
        switch (reportKey)
        {
            case "DailySalesSummary":
                options.IncludeSales = true;
                options.IncludeSalesReturn = false;
                options.IncludePurchase = false;
                options.IncludePurchaseReturn = false;
                break;
            case "DailyPurchaseSummary":
                options.IncludeSales = false;
                options.IncludeSalesReturn = false;
                options.IncludePurchase = true;
                options.IncludePurchaseReturn = false;
                break;
            case "DailySalesReturnSummary":
                options.IncludeSales = false;
                options.IncludeSalesReturn = true;
                options.IncludePurchase = false;
                options.IncludePurchaseReturn = false;
                break;
            case "DailyPurchaseReturnSummary":
                options.IncludeSales = false;
                options.IncludeSalesReturn = false;
                options.IncludePurchase = false;
                options.IncludePurchaseReturn = true;
                break;
            // Receipts and payments are not trading documents, so these two summaries clear every
            // trading include flag.
            case "DailyReceiptSummary":
            case "DailyPaymentSummary":
                options.IncludeSales = false;
                options.IncludeSalesReturn = false;
                options.IncludePurchase = false;
                options.IncludePurchaseReturn = false;
                break;
        }
    }

    /// <summary>
    /// Repairs a loaded option set in place, in this order: dates, daily-summary include flags,
    /// grouping hierarchy, payment headers, the one-time stock-only upgrade, and the series
    /// default. The profile lookup in the middle throws for an unregistered key, after the date and
    /// daily-summary steps have already changed the object.
    /// </summary>
    private static void SanitizeLoadedOptions(string reportKey, ReportRunOptions options)
    {
        // When a financial year can be resolved, its own NormalizeDateRange decides the saved
        // range. The reversed-range fallback below applies only when no year resolves.
        var fySanitize = FinancialYearReportScope.TryResolve();
        if (fySanitize != null)
        {
            var (normalizedFrom, normalizedTo) = fySanitize.NormalizeDateRange(
                options.Filter.FromDate, options.Filter.ToDate);
            options.Filter.FromDate = normalizedFrom;
            options.Filter.ToDate = normalizedTo;
        }
        else if (options.Filter.ToDate < options.Filter.FromDate)
        {
            // Without a resolvable year, only a reversed range is repaired, and it is replaced
            // wholesale by the default period rather than by swapping the two dates. An ordered
            // range is kept as saved.
            var (fyStart, fyEnd) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
            options.Filter.FromDate = fyStart;
            options.Filter.ToDate = fyEnd;
        }

        // Daily summary include flags are reapplied on every load, so any include flags saved for
        // these six reports are discarded.
        if (reportKey is "DailySalesSummary" or "DailyPurchaseSummary"
            or "DailySalesReturnSummary" or "DailyPurchaseReturnSummary"
            or "DailyReceiptSummary" or "DailyPaymentSummary")
        {
            ApplyDailySummaryDefaults(reportKey, options);
        }

        var profile = GetRequired(reportKey);
        // Saved grouping is reduced to levels the current profile still allows, with None removed
        // and duplicates collapsed. Item is read as its Product equivalent when only Product is
        // offered; any other level dropped from the profile silently disappears from old saves.
        var allowed = new HashSet<ReportGroupLevel>(profile.AllowedGroupLevels);
        // Worked example for CompanyWiseSales, whose allowed set after the grouping pass holds
        // Party and Product but not Item. A saved list Item, None, Party, Item maps to Product,
        // None, Party, Product. Filtering out None gives Product, Party, Product. Distinct keeps
        // first occurrences and gives Product, Party.
        options.GroupHierarchy = (options.GroupHierarchy ?? [])
            .Select(l => l == ReportGroupLevel.Item && !allowed.Contains(l) ? ReportGroupLevel.Product : l)
            .Where(l => l != ReportGroupLevel.None && allowed.Contains(l))
            .Distinct()
            .ToList();

        // If these two company reports are left with no grouping, their Division-then-Item default
        // is restored, but only when the profile still allows Division and Item or its Product
        // equivalent.
        if (options.GroupHierarchy.Count == 0
            && reportKey is "CompanyPartyItemSales" or "CompanyItemPartySales"
            && allowed.Contains(ReportGroupLevel.Division)
            && (allowed.Contains(ReportGroupLevel.Item) || allowed.Contains(ReportGroupLevel.Product)))
        {
            // For these two keys the allowed set after the grouping pass holds Division and
            // Product but not Item. The restored hierarchy is therefore Division then Product, the
            // same result the Item-to-Product mapping above gives.
            options.GroupHierarchy =
            [
                ReportGroupLevel.Division,
                allowed.Contains(ReportGroupLevel.Item) ? ReportGroupLevel.Item : ReportGroupLevel.Product
            ];
        }

        // Payment headers are refreshed here so that headers saved under an earlier payment-mode
        // setup are replaced by the current names.
        ApplyRetailPaymentColumnHeaders(reportKey, options);

        // Saved options below version 1 get the stock-only switches turned on once.
        // ApplyStockOnlyVisibility then stamps version 1, so later loads skip this step and keep
        // whatever the user chose.
        if (options.StockOnlyOptionVersion < 1)
            ApplyStockOnlyVisibility(reportKey, profile, options, upgradeSavedDefault: true);

        // Runs last so that, for accounting-only reports, it can turn off the settlement-voucher
        // flags regardless of what the earlier steps set.
        ApplySeriesFilterDefault(reportKey, profile, options);
    }

    /// <summary>
    /// Public view of the key test used for stock-only exclusion. GST reports, HsnSummary and the
    /// four financial statements are locked to accounting documents.
    /// </summary>
    public static bool LocksAccountingSeries(string reportKey) => ExcludesStockOnlyDocuments(reportKey);

    /// <summary>
    /// Decides which document series a report includes. Excluded reports are reset to
    /// accounting-only on every call, whatever their version. Other reports are left untouched when
    /// their profile offers neither stock-only nor settlement options, or when their saved
    /// SeriesFilterVersion is already 1 or higher. Otherwise the all-series choice is applied and
    /// then narrowed to what the profile supports.
    /// </summary>
    private static void ApplySeriesFilterDefault(
        string reportKey,
        ReportOptionProfile profile,
        ReportRunOptions options)
    {
        // A loaded option set may lack a filter object; creating one here lets the flag writes
        // below rely on it.
        options.Filter ??= new ReportFilter();

        if (ExcludesStockOnlyDocuments(reportKey))
        {
            // Settlement vouchers are turned off on both the options and its filter, so the two
            // copies of the flag agree.
            SeriesDocumentChoice.AccountingOnly.ApplyTo(options);
            options.IncludeStockSettlementVouchers = false;
            options.Filter.IncludeStockSettlementVouchers = false;
            return;
        }

        if (!profile.SupportsIncludeStockOnlyDocuments
            && !profile.SupportsIncludeStockSettlementVouchers)
            return;

        if (options.SeriesFilterVersion >= 1)
            return;

        // Example: for a profile that supports stock-only documents but not settlement vouchers,
        // such as SalesRegister, the stock-only flags keep what the all-series choice set. The
        // settlement flags are forced off in both places.
        SeriesDocumentChoice.All.ApplyTo(options);
        if (!profile.SupportsIncludeStockOnlyDocuments)
        {
            options.IncludeStockOnlyDocuments = false;
            options.Filter.IncludeStockOnlyDocuments = false;
        }

        if (!profile.SupportsIncludeStockSettlementVouchers)
        {
            options.IncludeStockSettlementVouchers = false;
            options.Filter.IncludeStockSettlementVouchers = false;
        }
    }

    /// <summary>
    /// Turns on the stock-only and settlement-voucher switches, on both the options and its filter,
    /// for each one the profile supports, unless the key is accounting-only. It then stamps
    /// StockOnlyOptionVersion 1 even when nothing changed. That stamp is what stops the upgrade
    /// from repeating on later loads.
    /// </summary>
    private static void ApplyStockOnlyVisibility(
        string reportKey,
        ReportOptionProfile profile,
        ReportRunOptions options,
        bool upgradeSavedDefault)
    {
        // With upgradeSavedDefault false, options already at version 1 are returned untouched.
        if (!upgradeSavedDefault && options.StockOnlyOptionVersion >= 1)
            return;

        if (profile.SupportsIncludeStockOnlyDocuments && !ExcludesStockOnlyDocuments(reportKey))
        {
            options.IncludeStockOnlyDocuments = true;
            options.Filter.IncludeStockOnlyDocuments = true;
        }

        if (profile.SupportsIncludeStockSettlementVouchers && !ExcludesStockOnlyDocuments(reportKey))
        {
            options.IncludeStockSettlementVouchers = true;
            options.Filter.IncludeStockSettlementVouchers = true;
        }

        options.StockOnlyOptionVersion = 1;
    }

    /// <summary>
    /// Matches any key containing Gst in any casing, such as SaleTaxWiseGst or PartyWiseGst. It
    /// also matches the exact keys HsnSummary, TrialBalance, TradingAccount, ProfitLoss and
    /// BalanceSheet. The Gst test ignores case, but the named keys must match exactly.
    /// </summary>
    private static bool ExcludesStockOnlyDocuments(string reportKey) =>
        reportKey.Contains("Gst", StringComparison.OrdinalIgnoreCase)
        || reportKey is "HsnSummary" or "TrialBalance" or "TradingAccount" or "ProfitLoss" or "BalanceSheet";

    /// <summary>
    /// Renames payment columns for the two sales registers only, and only when the option set has
    /// at least one column. Headers are matched to columns by position: header i goes to the column
    /// bound to Pay{i+1}, found case-insensitively. With three headers, Pay1 to Pay3 are renamed
    /// and Pay4 and Pay5 keep their current headers. Headers beyond the last Pay column find no
    /// column and are skipped.
    /// </summary>
    private static void ApplyRetailPaymentColumnHeaders(string reportKey, ReportRunOptions options)
    {
        if (reportKey is not ("SalesRegister" or "SalesReturnRegister"))
            return;
        if (options.Columns is not { Count: > 0 })
            return;

        // Any exception from the settings service or the header helper is swallowed and the
        // headers stay as they were. A settings failure therefore never stops options from being
        // created or loaded.
        try
        {
            var settings = TransactionEntrySettingsService.GetSettings(
                reportKey == "SalesReturnRegister" ? "RetailSalesReturn" : "RetailSalesInvoice");
            // If the chosen document type has retail payment modes switched off, or has no slots,
            // the retail sales invoice settings are used instead. For SalesRegister this fetches
            // the same document type again.
            if (!settings.RetailPaymentModesEnabled
                || settings.RetailPaymentSlots == null
                || settings.RetailPaymentSlots.Count == 0)
                settings = TransactionEntrySettingsService.GetSettings("RetailSalesInvoice");

            var headers = RetailPaymentAllocationHelper.GetRegisterColumnHeaders(settings.RetailPaymentSlots);
            for (var i = 0; i < headers.Length; i++)
            {
                var binding = $"Pay{i + 1}";
                var col = options.Columns.FirstOrDefault(c =>
                    string.Equals(c.BindingPath, binding, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                    col.Header = headers[i];
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Start of the default period, whether it comes from a resolved financial year or the calendar
    /// fallback.
    /// </summary>
    private static DateTime GetFinancialYearStart() =>
        FinancialYearReportScope.GetDefaultDateRangeOrCalendar().FromDate;

    /// <summary>
    /// Prefers the resolved year's own end date. Without one it takes March 31 of the year after
    /// the default start year; for example, a start in year Y gives March 31 of Y + 1.
    /// </summary>
    private static DateTime GetFinancialYearEnd()
    {
        var fy = FinancialYearReportScope.TryResolve();
        return fy?.FyEndDate ?? new DateTime(GetFinancialYearStart().Year + 1, 3, 31);
    }

    /// <summary>
    /// End of the default period, from the same source as GetFinancialYearStart.
    /// </summary>
    private static DateTime GetDefaultToDate() =>
        FinancialYearReportScope.GetDefaultDateRangeOrCalendar().ToDate;

    /// <summary>
    /// Keys that CreateDefaults opens in summary mode. Every other key starts in detail mode unless
    /// a later block in CreateDefaults changes it, as the trade layouts and
    /// AccountHeadYearComparison do.
    /// </summary>
    private static bool IsSummaryReport(string key) => key is
        "PartyWiseSales" or "StockValuation" or "ProductWiseSales" or "CompanyWiseSales"
        or "DailyItemSaleStockSummary"
        or "SalesmanWiseSales" or "PartyWisePurchase" or "AreaWiseSales"
        or "ProductWisePurchase" or "CompanyWisePurchase" or "StockSalesStatement"
        or "StockSummary" or "TopParties" or "TopProducts";

    /// <summary>
    /// Fills the profile table in a fixed order. Departmental drug entries go in first, so any
    /// later registration under the same key replaces them. The grouping pass must come last: it
    /// rewrites AllowedGroupLevels and the grouping flags of every profile present at that moment,
    /// including those from the master-list catalog.
    /// </summary>
    private static void RegisterAll()
    {
        // Receives the live dictionary, so whatever DepartmentalDrugReport adds goes through the
        // same grouping pass as everything else.
        DepartmentalDrugReport.RegisterOptions(Profiles);
        RegisterSalesRegister();
        RegisterPurchaseRegister();
        RegisterSummaryReports();
        RegisterStockReports();
        RegisterProfitReport();
        RegisterAccountingReports();
        RegisterMisReports();
        RegisterGstReports();
        RegisterMasterListReports();
        ApplyFilterBasedGroupingToAll();
    }

    /// <summary>
    /// Visits each profile once. It changes properties of the profile objects but never adds or
    /// removes keys, so writing to them while enumerating the values is allowed.
    /// </summary>
    private static void ApplyFilterBasedGroupingToAll()
    {
        foreach (var profile in Profiles.Values)
            ApplyFilterBasedGrouping(profile);
    }

    /// <summary>
    /// Ensures grouped reports expose filter-related fields as group level options.
    /// </summary>
    private static void ApplyFilterBasedGrouping(ReportOptionProfile profile)
    {
        // Builds the allowed levels in a fixed order. Levels implied by filter flags come first,
        // then any explicitly listed levels not yet present, which keep their own order after the
        // derived ones. Example for Ledger: date range gives Date, month totals give Month and
        // party scope gives Party. The explicit Month and Date are already present, so the result
        // is Date, Month, Party.
        var levels = new List<ReportGroupLevel>();

        if (profile.SupportsDateRange)
            levels.Add(ReportGroupLevel.Date);

        // Month is added only when the profile supports month totals; a date range alone does not
        // make Month available.
        if (profile.SupportsMonthTotals || profile.SupportsDateRange)
        {
            if (!levels.Contains(ReportGroupLevel.Month) && profile.SupportsMonthTotals)
                levels.Add(ReportGroupLevel.Month);
        }

        // A company filter or the stock-sales statement options bring in both Company and
        // Division.
        if (profile.SupportsCompanyFilter || profile.SupportsStockSalesStatementOptions)
        {
            levels.Add(ReportGroupLevel.Company);
            levels.Add(ReportGroupLevel.Division);
        }
            

        if (profile.SupportsPartyScope)
            levels.Add(ReportGroupLevel.Party);

        if (profile.SupportsAreaFilter)
            levels.Add(ReportGroupLevel.Area);

        if (profile.SupportsCityFilter)
            levels.Add(ReportGroupLevel.City);

        if (profile.SupportsRouteFilter)
            levels.Add(ReportGroupLevel.Route);

        if (profile.SupportsSalesmanFilter)
            levels.Add(ReportGroupLevel.Salesman);

        // Product is added for a product filter or for stock-sales statement options. Its presence
        // later removes Item.
        if (profile.SupportsProductFilter || profile.SupportsStockSalesStatementOptions)
            levels.Add(ReportGroupLevel.Product);

        if (profile.SupportsItemGroupFilter)
            levels.Add(ReportGroupLevel.ItemGroup);

        if (profile.SupportsItemCategoryFilter)
            levels.Add(ReportGroupLevel.ItemCategory);

        if (profile.SupportsAccountGroupFilter)
            levels.Add(ReportGroupLevel.AccountGroup);

        if (profile.SupportsCategoryFilter)
            levels.Add(ReportGroupLevel.Category);

        if (profile.SupportsStateFilter)
            levels.Add(ReportGroupLevel.State);

        if (profile.SupportsMainCompanyFilter)
            levels.Add(ReportGroupLevel.MainCompany);

        if (profile.SupportsDoctorFilter)
            levels.Add(ReportGroupLevel.Doctor);

        if (profile.SupportsHsnFilter)
            levels.Add(ReportGroupLevel.Hsn);

        if (profile.SupportsTaxFilter)
            levels.Add(ReportGroupLevel.Tax);

        if (profile.SupportsDrugSaltFilter)
            levels.Add(ReportGroupLevel.DrugSalt);

        // None is never copied from the explicit list, and levels already derived are not added
        // twice.
        foreach (var level in profile.AllowedGroupLevels)
        {
            if (level != ReportGroupLevel.None && !levels.Contains(level))
                levels.Add(level);
        }

        // Item and Product never both remain; Product wins. This is why SanitizeLoadedOptions maps
        // saved Item levels to Product for such profiles. For StockSalesStatement, which lists
        // Item explicitly, Product comes from its statement options and Item is dropped.
        if (levels.Contains(ReportGroupLevel.Product) && levels.Contains(ReportGroupLevel.Item))
            levels.Remove(ReportGroupLevel.Item);

        // The explicit list is replaced by the derived one. A non-empty result turns grouping and
        // group display on. An empty result leaves both flags as the profile set them.
        profile.AllowedGroupLevels = levels;
        if (levels.Count > 0)
        {
            profile.SupportsGrouping = true;
            profile.SupportsGroupDisplay = true;
        }
    }

    /// <summary>
    /// Master-list profiles come from MasterListReportCatalog, which receives the live table. They
    /// are added after the GST reports and before the grouping pass.
    /// </summary>
    private static void RegisterMasterListReports()
        => MasterListReportCatalog.ApplyProfiles(Profiles);

    /// <summary>
    /// Registers the sales-side registers plus the quotation and scheme-claim reports. In every Col
    /// call the fourth argument is the display format and the fifth marks the star-width column;
    /// all columns start visible.
    /// </summary>
    private static void RegisterSalesRegister()
    {
        // The five Pay columns carry generic headers here. ApplyRetailPaymentColumnHeaders renames
        // them per option set by looking up the bindings Pay1 to Pay5, so those binding names must
        // stay exactly as they are.
        Profiles["SalesRegister"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsEntryTypes = true,
            SupportsBillTypeFilter = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsSalesmanFilter = true,
            SupportsProductFilter = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsDateTotals = true,
            SupportsSaleValuation = true,
            SupportsStatementCycle = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Company, ReportGroupLevel.Party,
                ReportGroupLevel.Area, ReportGroupLevel.City, ReportGroupLevel.Salesman
            },
            DefaultColumns = Cols(
                Col("Type", "EntryType", 80, null, false),
                Col("Doc No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 170, null, true),
                Col("Bill Type", "BillType", 70, null, false),
                Col("Patient Code", "PatientCode", 90, null, false),
                Col("Patient Name", "PatientName", 120, null, false),
                Col("Place", "PatientPlace", 100, null, false),
                Col("Doctor", "DoctorName", 110, null, false),
                Col("Pay1", "Pay1", 80, "N2", false),
                Col("Pay2", "Pay2", 80, "N2", false),
                Col("Pay3", "Pay3", 80, "N2", false),
                Col("Pay4", "Pay4", 80, "N2", false),
                Col("Pay5", "Pay5", 80, "N2", false),
                Col("City", "City", 100, null, false),
                Col("Area", "AreaName", 100, null, false),
                Col("Salesman", "SalesmanName", 110, null, false),
                Col("Company", "CompanyName", 120, null, false),
                Col("Taxable", "SubTotal", 95, "N2", false),
                Col("GST", "GSTAmount", 85, "N2", false),
                Col("Net", "NetTotal", 100, "N2", false),
                Col("Remarks", "Remarks", 140, null, false),
                Col("Dispatch", "DispatchThrough", 110, null, false))
        };

        // This line-level register lists Product as an explicit grouping level. Unlike
        // SalesRegister, it sets neither detail-summary nor date-totals support.
        Profiles["InvoiceDetailRegister"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsEntryTypes = true,
            SupportsBillTypeFilter = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsSalesmanFilter = true,
            SupportsProductFilter = true,
            SupportsGrouping = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Company, ReportGroupLevel.Party,
                ReportGroupLevel.Product, ReportGroupLevel.Area, ReportGroupLevel.City, ReportGroupLevel.Salesman
            },
            DefaultColumns = Cols(
                Col("Type", "EntryType", 90, null, false),
                Col("Invoice No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 160, null, false),
                Col("City", "City", 100, null, false),
                Col("Bill Amt", "BillAmount", 100, "N2", false),
                Col("Bill Type", "BillType", 70, null, false),
                Col("Patient", "PatientName", 120, null, false),
                Col("Doctor", "DoctorName", 110, null, false),
                Col("Product", "ProductName", 180, null, true),
                Col("Pack", "Pack", 70, null, false),
                Col("HSN", "HsnCode", 80, null, false),
                Col("Batch", "BatchNo", 90, null, false),
                Col("Expiry", "ExpiryDate", 80, "MM/yy", false),
                Col("MRP", "BatchMrp", 75, "N2", false),
                Col("PTR", "BatchPtr", 75, "N2", false),
                Col("Qty", "Qty", 70, "N2", false),
                Col("Free", "FreeQty", 60, "N2", false),
                Col("Rate", "Rate", 75, "N2", false),
                Col("Disc1%", "Discount1", 65, "N2", false),
                Col("Disc Amt", "Discount", 80, "N2", false),
                Col("GST%", "GSTRate", 60, "N2", false),
                Col("CGST", "CGSTAmount", 75, "N2", false),
                Col("SGST", "SGSTAmount", 75, "N2", false),
                Col("IGST", "IGSTAmount", 75, "N2", false),
                Col("GST", "GSTAmount", 75, "N2", false),
                Col("Taxable", "SubTotal", 90, "N2", false),
                Col("Amount", "NetTotal", 95, "N2", false),
                Col("Remarks", "Remarks", 140, null, false))
        };

        // Shares the Pay1 to Pay5 columns with SalesRegister. Its headers come from the retail
        // sales return settings when those have payment modes and slots configured.
        Profiles["SalesReturnRegister"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsBillTypeFilter = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsSalesmanFilter = true,
            SupportsProductFilter = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsDateTotals = true,
            SupportsStatementCycle = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Company, ReportGroupLevel.Party,
                ReportGroupLevel.Area, ReportGroupLevel.City, ReportGroupLevel.Salesman
            },
            DefaultColumns = Cols(
                Col("Type", "EntryType", 90, null, false),
                Col("Note No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 170, null, true),
                Col("Bill Type", "BillType", 70, null, false),
                Col("Patient Code", "PatientCode", 90, null, false),
                Col("Patient Name", "PatientName", 120, null, false),
                Col("Place", "PatientPlace", 100, null, false),
                Col("Doctor", "DoctorName", 110, null, false),
                Col("Pay1", "Pay1", 80, "N2", false),
                Col("Pay2", "Pay2", 80, "N2", false),
                Col("Pay3", "Pay3", 80, "N2", false),
                Col("Pay4", "Pay4", 80, "N2", false),
                Col("Pay5", "Pay5", 80, "N2", false),
                Col("City", "City", 100, null, false),
                Col("Area", "AreaName", 100, null, false),
                Col("Salesman", "SalesmanName", 110, null, false),
                Col("Taxable", "SubTotal", 95, "N2", false),
                Col("GST", "GSTAmount", 85, "N2", false),
                Col("Net", "NetTotal", 100, "N2", false),
                Col("Remarks", "Remarks", 140, null, false))
        };

        // Quotations list only date, party and salesman grouping explicitly. Their columns bind to
        // quotation-specific fields rather than the document fields used by the registers.
        Profiles["QuotationRegister"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsPartyScope = true,
            SupportsSalesmanFilter = true,
            SupportsIncludeStockOnlyDocuments = true,
            SupportsGrouping = true,
            SupportsDateTotals = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Party, ReportGroupLevel.Salesman
            },
            DefaultColumns = Cols(
                Col("Quotation No", "QuotationNo", 120, null, false),
                Col("Date", "QuotationDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 170, null, true),
                Col("Valid Until", "ValidUntilDate", 105, "dd-MM-yyyy", false),
                Col("Status", "Status", 80, null, false),
                Col("Taxable", "SubTotal", 95, "N2", false),
                Col("GST", "GSTAmount", 85, "N2", false),
                Col("Net Total", "NetTotal", 100, "N2", false))
        };

        // Scheme claims list Division, Item and Party explicitly; the product filter makes the
        // grouping pass add Product and drop Item. Several columns bind to fields whose names
        // differ from their headers, for example Extra reads FreeQty and Amt MRP reads FreeAmount.
        Profiles["ExtraSchemeClaim"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsCompanyFilter = true,
            SupportsIncludeStockOnlyDocuments = true,
            SupportsPartyScope = true,
            SupportsProductFilter = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsMainSubGrouping = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Division, ReportGroupLevel.Item, ReportGroupLevel.Party },
            DefaultColumns = Cols(
                Col("Company", "CompanyName", 120, null, false),
                Col("Division", "CompanyDivisionName", 120, null, false),
                Col("Party", "PartyName", 150, null, true),
                Col("Inv No", "DocumentNo", 90, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Product", "ProductName", 150, null, false),
                Col("Pack", "Pack", 60, null, false),
                Col("Batch", "BatchNo", 80, null, false),
                Col("Qty", "Qty", 60, "N2", false),
                Col("Free", "SalesFreeQty", 55, "N2", false),
                Col("Extra", "FreeQty", 55, "N2", false),
                Col("MRP", "MRP", 70, "N2", false),
                Col("PTS", "BatchPts", 70, "N2", false),
                Col("PTR", "BatchPtr", 70, "N2", false),
                Col("Amt PTS", "SaleValue", 90, "N2", false),
                Col("Amt PTR", "CostValue", 90, "N2", false),
                Col("Amt MRP", "FreeAmount", 90, "N2", false),
                Col("Claimed", "Remarks", 70, null, false))
        };

        // Uses the plain date-range profile, so it lists no grouping levels of its own. The
        // grouping pass still adds Date from its date-range support.
        Profiles["PendingSchemeClaims"] = ProfileDateRange(Cols(
            Col("Claim No", "ClaimNo", 100, null, false),
            Col("Date", "ClaimDate", 105, "dd-MM-yyyy", false),
            Col("Division", "DivisionName", 140, null, true),
            Col("From", "FromDate", 105, "dd-MM-yyyy", false),
            Col("To", "ToDate", 105, "dd-MM-yyyy", false),
            Col("Rate", "RateBasis", 60, null, false),
            Col("Claim", "ClaimAmount", 90, "N2", false),
            Col("Settled", "SettledAmount", 90, "N2", false),
            Col("Pending", "PendingAmount", 90, "N2", false),
            Col("Status", "ClaimStatus", 70, null, false),
            Col("Purchase Bill", "PurchaseInvoiceNo", 100, null, false),
            Col("Allocated", "AllocatedAmount", 90, "N2", false),
            Col("Remarks", "Remarks", 140, null, false)));
    }

    /// <summary>
    /// The purchase register has no salesman filter or sale valuation. Its explicit grouping is
    /// Date, Company, Party and City, and the grouping pass adds levels its filters imply, such as
    /// Division, Area and Product.
    /// </summary>
    private static void RegisterPurchaseRegister()
    {
        Profiles["PurchaseRegister"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsEntryTypes = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsProductFilter = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsDateTotals = true,
            SupportsStatementCycle = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Company, ReportGroupLevel.Party, ReportGroupLevel.City
            },
            DefaultColumns = Cols(
                Col("Type", "EntryType", 80, null, false),
                Col("Invoice No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 170, null, true),
                Col("City", "City", 100, null, false),
                Col("Taxable", "SubTotal", 95, "N2", false),
                Col("GST", "GSTAmount", 85, "N2", false),
                Col("Net", "NetTotal", 100, "N2", false),
                Col("Remarks", "Remarks", 140, null, false))
        };
    }

    /// <summary>
    /// Ledger columns are copied from its catalog definition with every column forced visible.
    /// Month-totals support makes Month a grouping level, matching the ShowMonthTotals default that
    /// CreateDefaults sets for Ledger.
    /// </summary>
    private static void RegisterLedgerReport()
    {
        var def = ReportCatalogService.GetRequired("Ledger");

        Profiles["Ledger"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsPartyScope = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsDateTotals = true,
            SupportsMonthTotals = true,
            SupportsShowBillAdjustments = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            SupportsIncludeStockSettlementVouchers = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Month, ReportGroupLevel.Date },
            DefaultColumns = def.Columns.Select((c, i) => new ReportColumnOption
            {
                Header = c.Header,
                BindingPath = c.BindingPath,
                StringFormat = c.StringFormat,
                Width = c.Width,
                IsStarWidth = c.IsStarWidth,
                IsVisible = true,
                DisplayOrder = i
            }).ToList()
        };
    }

    /// <summary>
    /// Registers summary and analytical sales and purchase reports. Most use ProfileSummary, where
    /// the trailing levels become the explicit grouping list.
    /// </summary>
    private static void RegisterSummaryReports()
    {
        // Example of ProfileSummary: Party is the only explicit level, and the grouping pass adds
        // Date from the date-range support every summary profile has.
        Profiles["PartyWiseSales"] = ProfileSummary(Cols(
            Col("Party", "PartyName", 200, null, true),
            Col("Invoices", "InvoiceCount", 80, null, false),
            Col("Amount", "TotalAmount", 110, "N2", false),
            Col("GST", "TotalGST", 90, "N2", false),
            Col("Net", "TotalNet", 110, "N2", false)),
            ReportGroupLevel.Party);

        Profiles["ProductWiseSales"] = ProfileSummary(Cols(
            Col("Product", "ProductName", 200, null, true),
            Col("Pack", "Pack", 80, null, false),
            Col("Qty", "TotalQty", 80, "N2", false),
            Col("Amount", "TotalAmount", 110, "N2", false)),
            ReportGroupLevel.Product);

        // Combines sales with stock and reorder data. Grouping support is not set here, but the
        // grouping pass switches it on because this profile's levels come out as Date, Company,
        // Division and Product.
        Profiles["DailyItemSaleStockSummary"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsProductFilter = true,
            SupportsCompanyFilter = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            SupportsStatementCycle = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Product, ReportGroupLevel.Company },
            DefaultColumns = Cols(
                Col("Code", "ProductCode", 80, null, false),
                Col("Product", "ProductName", 180, null, true),
                Col("Pack", "Pack", 70, null, false),
                Col("Company", "CompanyName", 120, null, false),
                Col("Sale Qty", "SaleQty", 80, "N2", false),
                Col("Free", "FreeQty", 60, "N2", false),
                Col("Amount", "SaleAmount", 100, "N2", false),
                Col("Stock", "StockQty", 80, "N2", false),
                Col("Min", "MinStock", 70, "N2", false),
                Col("Reorder", "ReorderLevel", 70, "N2", false),
                Col("Suggest", "SuggestedOrderQty", 80, "N2", false),
                Col("Status", "Status", 90, null, false),
                Col("Last Supplier", "LastSupplierName", 140, null, false),
                Col("Supplier Mobile", "LastSupplierMobile", 110, null, false))
        };

        Profiles["SalesmanWiseSales"] = ProfileSummary(Cols(
            Col("Salesman", "SalesmanName", 180, null, true),
            Col("Invoices", "InvoiceCount", 80, null, false),
            Col("Parties", "PartyCount", 80, null, false),
            Col("Amount", "TotalAmount", 110, "N2", false)),
            ReportGroupLevel.Salesman, ReportGroupLevel.Party);

        // Lists both Product and Item explicitly, but the grouping pass keeps only Product. A
        // saved Item level is therefore read as Product on load.
        Profiles["CompanyWiseSales"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsCompanyFilter = true,
            SupportsSalesmanFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsStatementCycle = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            SupportsSaleValuation = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Company,
                ReportGroupLevel.Division,
                ReportGroupLevel.Party,
                ReportGroupLevel.Product,
                ReportGroupLevel.Item
            },
            DefaultColumns = Cols(
                Col("Company", "CompanyName", 160, null, true),
                Col("Division", "CompanyDivisionName", 120, null, false),
                Col("Party", "PartyName", 150, null, false),
                Col("Product", "ProductName", 150, null, false),
                Col("Qty", "Qty", 80, "N2", false),
                Col("Sale Value", "SaleValue", 100, "N2", false),
                Col("Amount", "NetTotal", 100, "N2", false))
        };

        // Item-first company layout. Its Division and Item hierarchy from CreateDefaults becomes
        // Division and Product once loaded, because the product filter makes Product allowed and
        // Item is dropped.
        Profiles["CompanyItemPartySales"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsMainSubGrouping = true,
            SupportsCompanyFilter = true,
            SupportsPartyScope = true,
            SupportsSalesmanFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsProductFilter = true,
            SupportsSaleValuation = true,
            SupportsSaleAmountMode = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Division, ReportGroupLevel.Item },
            DefaultColumns = Cols(
                Col("Item", "ProductName", 160, null, true),
                Col("Pack", "Pack", 64, null, false),
                Col("Party name", "PartyName", 150, null, false),
                Col("City", "City", 90, null, false),
                Col("Qty", "Qty", 70, "N2", false),
                Col("Free", "FreeQty", 70, "N2", false),
                Col("Amount", "NetTotal", 90, "N0", false),
                Col("Free Amt", "FreeAmount", 90, "N0", false))
        };

        // Party-first counterpart of CompanyItemPartySales with the same options; only the column
        // order and the star column differ.
        Profiles["CompanyPartyItemSales"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsMainSubGrouping = true,
            SupportsCompanyFilter = true,
            SupportsPartyScope = true,
            SupportsSalesmanFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsProductFilter = true,
            SupportsSaleValuation = true,
            SupportsSaleAmountMode = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Division, ReportGroupLevel.Item },
            DefaultColumns = Cols(
                Col("Party name", "PartyName", 150, null, true),
                Col("City", "City", 90, null, false),
                Col("Item", "ProductName", 160, null, false),
                Col("Pack", "Pack", 64, null, false),
                Col("Qty", "Qty", 70, "N2", false),
                Col("Free", "FreeQty", 70, "N2", false),
                Col("Amount", "NetTotal", 90, "N0", false),
                Col("Free Amt", "FreeAmount", 90, "N0", false))
        };

        // The sale and purchase variants get identical profiles. The factory distinguishes only
        // party-first from item-first column order.
        Profiles["PartyItemSales"] = CreateTradeLayoutProfile(partyFirst: true);
        Profiles["ItemPartySales"] = CreateTradeLayoutProfile(partyFirst: false);
        Profiles["PartyItemPurchase"] = CreateTradeLayoutProfile(partyFirst: true);
        Profiles["ItemPartyPurchase"] = CreateTradeLayoutProfile(partyFirst: false);

        Profiles["AreaWiseSales"] = ProfileSummary(Cols(
            Col("Area", "AreaName", 160, null, true),
            Col("Parties", "PartyCount", 80, null, false),
            Col("Invoices", "InvoiceCount", 80, null, false),
            Col("Amount", "TotalAmount", 110, "N2", false)),
            ReportGroupLevel.Area, ReportGroupLevel.Party);

        Profiles["PartyWisePurchase"] = ProfileSummary(Cols(
            Col("Party", "PartyName", 200, null, true),
            Col("Invoices", "InvoiceCount", 80, null, false),
            Col("Net", "TotalNet", 110, "N2", false)),
            ReportGroupLevel.Party);

        Profiles["ProductWisePurchase"] = ProfileSummary(Cols(
            Col("Product", "ProductName", 200, null, true),
            Col("Qty", "TotalQty", 90, "N2", false),
            Col("Amount", "TotalAmount", 110, "N2", false)),
            ReportGroupLevel.Product);

        Profiles["CompanyWisePurchase"] = ProfileSummary(Cols(
            Col("Company", "CompanyName", 200, null, true),
            Col("Qty", "TotalQty", 90, "N2", false),
            Col("Amount", "TotalAmount", 110, "N2", false)),
            ReportGroupLevel.Company);

        Profiles["PurchaseReturnRegister"] = ProfileDateRange(Cols(
            Col("Note No", "NoteNo", 110, null, false),
            Col("Date", "NoteDate", 105, "dd-MM-yyyy", false),
            Col("Party", "PartyName", 170, null, true),
            Col("Net", "NetAmount", 100, "N2", false)));

        // Offers year comparison only, with no date range or filter flags, so the grouping pass
        // derives no levels from flags for it.
        Profiles["MonthlySalesComparison"] = new ReportOptionProfile
        {
            SupportsYearCompare = true,
            DefaultColumns = Cols(
                Col("Month", "MonthName", 120, null, false),
                Col("Current", "CurrentYearAmount", 110, "N2", false),
                Col("Previous", "PreviousYearAmount", 110, "N2", false),
                Col("Diff", "Difference", 100, "N2", false),
                Col("Growth %", "GrowthPercentage", 90, "N2", false))
        };

        // Each key's entry types follow its side: sale entry types only for SalesYearComparison,
        // purchase entry types only for PurchaseYearComparison. The columns are a generic code and
        // name pair.
        foreach (var key in new[] { "SalesYearComparison", "PurchaseYearComparison" })
        {
            Profiles[key] = new ReportOptionProfile
            {
                SupportsDateRange = true,
                SupportsComparisonOptions = true,
                SupportsPartyScope = true,
                SupportsProductFilter = true,
                SupportsCompanyFilter = true,
                SupportsAreaFilter = true,
                SupportsCityFilter = true,
                SupportsRouteFilter = true,
                SupportsSalesmanFilter = true,
                SupportsIncludeStockOnlyDocuments = true,
                SupportsSaleEntryTypes = key == "SalesYearComparison",
                SupportsPurchaseEntryTypes = key == "PurchaseYearComparison",
                DefaultColumns = Cols(
                    Col("Code", "Code", 90, null, false),
                    Col("Name", "Name", 200, null, true))
            };
        }

        // Five accounting-side comparisons share one shape, with flags switched on per key.
        // Product and company filters are on only for StockYearComparison and party scope only for
        // OutstandingYearComparison. Closing stock is on for all except OutstandingYearComparison
        // and StockYearComparison.
        foreach (var key in new[]
                 {
                     "ProfitLossYearComparison", "BalanceSheetYearComparison", "OutstandingYearComparison",
                     "StockYearComparison", "AccountHeadYearComparison"
                 })
        {
            Profiles[key] = new ReportOptionProfile
            {
                SupportsComparisonOptions = true,
                SupportsDateRange = true,
                SupportsDetailSummary = key == "AccountHeadYearComparison",
                SupportsAccountGroupFilter = key == "AccountHeadYearComparison",
                SupportsPartyScope = key == "OutstandingYearComparison",
                SupportsProductFilter = key == "StockYearComparison",
                SupportsCompanyFilter = key == "StockYearComparison",
                SupportsStockValuation = key is "ProfitLossYearComparison" or "BalanceSheetYearComparison"
                    or "StockYearComparison" or "AccountHeadYearComparison",
                SupportsStockValueIncludeGst = key is "ProfitLossYearComparison" or "BalanceSheetYearComparison"
                    or "StockYearComparison" or "AccountHeadYearComparison",
                SupportsClosingStock = key is "ProfitLossYearComparison" or "BalanceSheetYearComparison"
                    or "AccountHeadYearComparison",
                DefaultColumns = Cols(
                    Col("Code", "Code", 90, null, false),
                    Col("Name", "Name", 220, null, true))
            };
        }

        // Payables listed by due date. The overdue column binds to DaysOverdue and has no number
        // format.
        Profiles["DueDatePayable"] = ProfileDateRange(Cols(
            Col("Party", "PartyName", 180, null, true),
            Col("Invoice No", "InvoiceNo", 110, null, false),
            Col("Due Date", "DueDate", 105, "dd-MM-yyyy", false),
            Col("Amount", "Amount", 100, "N2", false),
            Col("Overdue Days", "DaysOverdue", 90, null, false)));

        Profiles["PendingPurchaseReturnChallanClaims"] = ProfileDateRange(Cols(
            Col("Challan No", "ChallanNo", 100, null, false),
            Col("Date", "ChallanDate", 105, "dd-MM-yyyy", false),
            Col("Supplier", "PartyName", 150, null, true),
            Col("Claim", "ClaimAmount", 80, "N2", false),
            Col("Pending", "PendingAmount", 80, "N2", false),
            Col("Status", "ClaimStatus", 70, null, false),
            Col("CN No", "SupplierCreditNoteNo", 100, null, false),
            Col("CN Date", "SupplierCreditNoteDate", 105, "dd-MM-yyyy", false),
            Col("Allocated", "AllocatedAmount", 80, "N2", false),
            Col("Shortfall", "ShortfallAmount", 80, "N2", false),
            Col("Purchase Bill", "PurchaseInvoiceNo", 100, null, false)));

        // Supports only a date range and a product filter. Grouping support is not set here, but
        // the grouping pass adds Date and Product and turns grouping on.
        Profiles["RateComparison"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsProductFilter = true,
            DefaultColumns = Cols(
                Col("Date", "InvoiceDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 160, null, true),
                Col("Rate", "Rate", 90, "N2", false),
                Col("Effective", "EffectiveRate", 90, "N2", false),
                Col("Qty", "Qty", 80, "N2", false))
        };
    }

    /// <summary>
    /// Registers stock reports. StockSummary, NonMovingStock and StockValuation copy their columns
    /// from catalog definitions with every column visible, while StockSalesStatement has a fixed
    /// column set.
    /// </summary>
    private static void RegisterStockReports()
    {
        var stockDef = ReportCatalogService.GetRequired("StockSummary");
        Profiles["StockSummary"] = new ReportOptionProfile
        {
            SupportsAsOfDate = true,
            SupportsProductFilter = true,
            SupportsCompanyFilter = true,
            SupportsStockValuation = true,
            SupportsStockValueIncludeGst = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Company, ReportGroupLevel.Division, ReportGroupLevel.Product
            },
            DefaultColumns = ToColumnOptions(stockDef)
        };

        // Has no company filter flag, but its statement options make Company, Division and Product
        // available. Together with Date from its range support, the grouping pass yields Date,
        // Company, Division, Product, and the explicit Item is removed.
        Profiles["StockSalesStatement"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsStockSalesStatementOptions = true,
            SupportsStockValueIncludeGst = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsDetailSummary = true,
            SupportsStatementCycle = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Company, ReportGroupLevel.Division, ReportGroupLevel.Item },
            DefaultColumns = Cols(
                Col("Company", "CompanyName", 120, null, true),
                Col("Division", "CompanyDivisionName", 110, null, false),
                Col("Line", "StatementLineType", 36, null, false),
                Col("Code", "ProductCode", 65, null, false),
                Col("Product", "ProductName", 140, null, false),
                Col("Pack", "Pack", 48, null, false),
                Col("Batch", "BatchNo", 70, null, false),
                Col("Expiry", "ExpiryDate", 84, "dd-MMM-yy", false),
                Col("MRP", "BatchMrp", 60, "N2", false),
                Col("PTS", "BatchPts", 60, "N2", false),
                Col("PTR", "BatchPtr", 60, "N2", false),
                Col("EPR", "BatchEpr", 60, "N2", false),
                Col("NPR", "BatchNpr", 60, "N2", false),
                Col("Opening", "OpeningQty", 68, "N2", false),
                Col("Op Free", "OpeningFreeQty", 60, "N2", false),
                Col("Received", "ReceivedQty", 68, "N2", false),
                Col("Rec Free", "ReceivedFreeQty", 60, "N2", false),
                Col("Purchase", "PurchaseQty", 68, "N2", false),
                Col("Pur Ret", "PurchaseReturnQty", 68, "N2", false),
                Col("Despatch", "DespatchQty", 68, "N2", false),
                Col("Desp Free", "DespatchFreeQty", 60, "N2", false),
                Col("Sale", "SalesQty", 68, "N2", false),
                Col("Sale Ret", "SalesReturnQty", 68, "N2", false),
                Col("Adjusted", "AdjustedQty", 68, "N2", false),
                Col("Closing", "ClosingQty", 68, "N2", false),
                Col("Cl Free", "ClosingFreeQty", 60, "N2", false),
                Col("Order", "OrderQty", 60, "N2", false),
                Col("Op Amt", "OpeningAmount", 78, "N2", false),
                Col("Rec Amt", "ReceivedAmount", 78, "N2", false),
                Col("Desp Amt", "DespatchAmount", 78, "N2", false),
                Col("Adj Amt", "AdjustedAmount", 78, "N2", false),
                Col("Cl Amt", "ClosingAmount", 78, "N2", false),
                Col("Ord Amt", "OrderAmount", 78, "N2", false))
        };

        // Catalog-driven stock reports: the explicit arguments add product and company filters,
        // and ExpiredStock also gets the expiry cut-off that CreateDefaults seeds from the current
        // month. All other support flags follow each definition's filter kind.
        RegisterFromCatalog("BatchStockDetail", supportsProductFilter: true, supportsCompanyFilter: true);
        RegisterFromCatalog("NearExpiry", supportsProductFilter: true, supportsCompanyFilter: true);
        RegisterFromCatalog("ExpiredStock", supportsProductFilter: true, supportsCompanyFilter: true,
            supportsExpiryUpto: true);
        RegisterFromCatalog("NegativeStock", supportsProductFilter: true, supportsCompanyFilter: true);
        RegisterFromCatalog("MinStockAlert", supportsProductFilter: true, supportsCompanyFilter: true);
        RegisterFromCatalog("StockMovement");

        // Days-idle support pairs with the 60-day default set in CreateDefaults. There is no date
        // range here, so Date does not become a grouping level.
        Profiles["NonMovingStock"] = new ReportOptionProfile
        {
            SupportsDaysIdle = true,
            SupportsProductFilter = true,
            SupportsCompanyFilter = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsDetailSummary = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Company, ReportGroupLevel.Division, ReportGroupLevel.Product
            },
            DefaultColumns = ToColumnOptions(ReportCatalogService.GetRequired("NonMovingStock"))
        };

        RegisterStockValuationReport();
    }

    /// <summary>
    /// Registers two profit reports: ProductProfit lists almost every grouping level explicitly,
    /// while BillWiseProfit lists none.
    /// </summary>
    private static void RegisterProfitReport()
    {
        // Lists both Product and Item; the grouping pass removes Item, so a saved Item grouping
        // loads as Product.
        Profiles["ProductProfit"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsDateTotals = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsProductFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsRouteFilter = true,
            SupportsSalesmanFilter = true,
            SupportsStatementCycle = true,
            SupportsStockValueIncludeGst = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Month, ReportGroupLevel.Company, ReportGroupLevel.Division,
                ReportGroupLevel.Party, ReportGroupLevel.Product, ReportGroupLevel.Item, ReportGroupLevel.Area,
                ReportGroupLevel.City, ReportGroupLevel.Route, ReportGroupLevel.Salesman
            },
            DefaultColumns = Cols(
                Col("Type", "EntryType", 90, null, false),
                Col("Doc No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 150, null, true),
                Col("Product", "ProductName", 160, null, false),
                Col("Pack", "Pack", 70, null, false),
                Col("Qty", "Qty", 70, "N2", false),
                Col("Free", "FreeQty", 60, "N2", false),
                Col("Sale Value", "SaleValue", 100, "N2", false),
                Col("NPR Value", "NPRValue", 100, "N2", false),
                Col("EPR Value", "EPRValue", 100, "N2", false),
                Col("PR Value", "PRValue", 100, "N2", false),
                Col("Profit", "GrossProfit", 100, "N2", false),
                Col("Profit %", "ProfitPercent", 80, "N2", false))
        };

        // Lists no levels explicitly, but its date range and its party, company, area, city, route
        // and salesman filters still give it derived grouping levels and switch grouping on.
        Profiles["BillWiseProfit"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsRouteFilter = true,
            SupportsSalesmanFilter = true,
            SupportsStatementCycle = true,
            SupportsStockValueIncludeGst = true,
            SupportsIncludeStockOnlyDocuments = true,
            DefaultColumns = Cols(
                Col("Type", "EntryType", 90, null, false),
                Col("Bill No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party / Patient", "PartyName", 180, null, true),
                Col("Qty", "Qty", 70, "N2", false),
                Col("Sale", "SaleValue", 100, "N2", false),
                Col("Cost", "NPRValue", 100, "N2", false),
                Col("Profit", "GrossProfit", 100, "N2", false),
                Col("Profit %", "ProfitPercent", 80, "N2", false))
        };
    }

    private static void RegisterAccountingReports()
    {
        RegisterLedgerReport();
        RegisterFromCatalog("DayBook", supportsDateRange: true);
        RegisterFinancialReport("TrialBalance", supportsDateRange: true);
        RegisterFinancialReport("TradingAccount", supportsDateRange: true);
        RegisterFinancialReport("ProfitLoss", supportsDateRange: true);
        // BalanceSheet is the only financial statement registered with an as-of date; the other
        // three take a date range.
        RegisterFinancialReport("BalanceSheet", supportsAsOfDate: true);
        RegisterOutstandingReport();
        RegisterBillPendingReport();
        RegisterFromCatalog("CashBankBook", supportsDateRange: true, supportsPartyScope: true);
        RegisterFromCatalog("PartyConfirmation", supportsDateRange: true, supportsPartyScope: true);
    }

    /// <summary>
    /// Same option set as StockSummary, with columns copied from the StockValuation catalog
    /// definition.
    /// </summary>
    private static void RegisterStockValuationReport()
    {
        var valDef = ReportCatalogService.GetRequired("StockValuation");
        Profiles["StockValuation"] = new ReportOptionProfile
        {
            SupportsAsOfDate = true,
            SupportsProductFilter = true,
            SupportsCompanyFilter = true,
            SupportsStockValuation = true,
            SupportsStockValueIncludeGst = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Company, ReportGroupLevel.Division, ReportGroupLevel.Product
            },
            DefaultColumns = ToColumnOptions(valDef)
        };
    }

    /// <summary>
    /// Every financial statement supports party scope, account-group and active-only filters,
    /// detail or summary, stock valuation and closing stock; only the date mode differs.
    /// CreateDefaults pairs these with ActiveOnly false, closing stock on and NPR valuation.
    /// </summary>
    private static void RegisterFinancialReport(
        string reportKey,
        bool supportsDateRange = false,
        bool supportsAsOfDate = false)
    {
        var def = ReportCatalogService.GetRequired(reportKey);

        Profiles[reportKey] = new ReportOptionProfile
        {
            SupportsDateRange = supportsDateRange,
            SupportsAsOfDate = supportsAsOfDate,
            SupportsPartyScope = true,
            SupportsAccountGroupFilter = true,
            SupportsActiveOnlyFilter = true,
            SupportsDetailSummary = true,
            SupportsStockValuation = true,
            SupportsStockValueIncludeGst = true,
            SupportsClosingStock = true,
            DefaultColumns = ToColumnOptions(def)
        };
    }

    /// <summary>
    /// Copies catalog columns into new option objects. Every column is forced visible, and
    /// DisplayOrder is numbered from zero in definition order.
    /// </summary>
    private static IReadOnlyList<ReportColumnOption> ToColumnOptions(ReportDefinition def)
        => def.Columns.Select((c, i) => new ReportColumnOption
        {
            Header = c.Header,
            BindingPath = c.BindingPath,
            StringFormat = c.StringFormat,
            Width = c.Width,
            IsStarWidth = c.IsStarWidth,
            IsVisible = true,
            DisplayOrder = i
        }).ToList();

    /// <summary>
    /// Outstanding, CustomerOutstanding and SupplierOutstanding share one profile shape, each
    /// reading its own catalog columns. Only CustomerOutstanding gets the company filter, which
    /// also makes Company and Division grouping levels for that report alone.
    /// </summary>
    private static void RegisterOutstandingReport()
    {
        foreach (var key in new[] { "Outstanding", "CustomerOutstanding", "SupplierOutstanding" })
        {
            var def = ReportCatalogService.GetRequired(key);
            Profiles[key] = new ReportOptionProfile
            {
                SupportsAsOfDate = true,
                SupportsPartyScope = true,
                SupportsCompanyFilter = key == "CustomerOutstanding",
                SupportsAreaFilter = true,
                SupportsCityFilter = true,
                SupportsRouteFilter = true,
                SupportsGrouping = true,
                SupportsGroupDisplay = true,
                AllowedGroupLevels = new[]
                {
                    ReportGroupLevel.Area, ReportGroupLevel.Route, ReportGroupLevel.City, ReportGroupLevel.Party
                },
                SupportsIncludePendingChallan = true,
                SupportsIncludeStockOnlyDocuments = true,
                SupportsOutstandingPartyOrder = true,
                SupportsOutstandingPrintOptions = true,
                DefaultColumns = def.Columns.Select((c, i) => new ReportColumnOption
                {
                    Header = c.Header,
                    BindingPath = c.BindingPath,
                    StringFormat = c.StringFormat,
                    Width = c.Width,
                    IsStarWidth = c.IsStarWidth,
                    IsVisible = true,
                    DisplayOrder = i
                }).ToList()
            };
        }
    }

    /// <summary>
    /// Pending receivable bills, with party, city, area and route grouping. Columns are copied from
    /// the catalog with every column visible.
    /// </summary>
    private static void RegisterBillPendingReport()
    {
        var def = ReportCatalogService.GetRequired("BillPendingReceivable");
        Profiles["BillPendingReceivable"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsPartyScope = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsRouteFilter = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Party, ReportGroupLevel.City, ReportGroupLevel.Area, ReportGroupLevel.Route
            },
            DefaultColumns = def.Columns.Select((c, i) => new ReportColumnOption
            {
                Header = c.Header,
                BindingPath = c.BindingPath,
                StringFormat = c.StringFormat,
                Width = c.Width,
                IsStarWidth = c.IsStarWidth,
                IsVisible = true,
                DisplayOrder = i
            }).ToList()
        };
    }

    /// <summary>
    /// MIS reports: catalog-driven ranking and movement reports, the seven daily summaries, and the
    /// dynamic trade and monthwise statement profiles. CreateDefaults gives the last two their
    /// sales-only defaults.
    /// </summary>
    private static void RegisterMisReports()
    {
        RegisterFromCatalog("SalesmanPerformance");
        RegisterDailySummary("DailySalesSummary");
        RegisterDailySummary("DailyPurchaseSummary");
        RegisterDailySummary("DailySalesReturnSummary");
        RegisterDailySummary("DailyPurchaseReturnSummary");
        RegisterDailySummary("DailyReceiptSummary");
        RegisterDailySummary("DailyPaymentSummary");
        RegisterDailySummary("DailyTransactionSummary", supportsEntryTypes: true);
        RegisterFromCatalog("TopProducts");
        RegisterFromCatalog("TopParties");
        RegisterFromCatalog("MovingItems");

        // Lists no levels explicitly; the grouping pass derives them from the many filters, so
        // dynamic trade still ends with grouping enabled.
        Profiles["DynamicTrade"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsEntryTypes = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsRouteFilter = true,
            SupportsSalesmanFilter = true,
            SupportsProductFilter = true,
            SupportsDynamicTradeOptions = true,
            SupportsIncludeStockOnlyDocuments = true,
            DefaultColumns = Cols(Col("Name", "Name", 240, null, true))
        };

        Profiles["MonthwiseStatement"] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsEntryTypes = true,
            SupportsPartyScope = true,
            SupportsCompanyFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsRouteFilter = true,
            SupportsSalesmanFilter = true,
            SupportsProductFilter = true,
            SupportsMonthwiseOptions = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            DefaultColumns = Cols(
                Col("Code", "Code", 90, null, false),
                Col("Name", "Name", 200, null, true))
        };
    }

    /// <summary>
    /// Only DailyTransactionSummary is registered with entry-type support. Voucher-style summaries
    /// offer stock-only documents and the party-ledger ones offer settlement vouchers;
    /// DailyTransactionSummary offers both.
    /// </summary>
    private static void RegisterDailySummary(string key, bool supportsEntryTypes = false)
    {
        var def = ReportCatalogService.GetRequired(key);
        var partyLedgerSummary = key is "DailyReceiptSummary" or "DailyPaymentSummary";
        var voucherStyleSummary = key is "DailySalesSummary" or "DailyPurchaseSummary" or "DailySalesReturnSummary"
            or "DailyPurchaseReturnSummary" or "DailyTransactionSummary";
        Profiles[key] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsEntryTypes = supportsEntryTypes,
            SupportsIncludeStockOnlyDocuments = voucherStyleSummary,
            SupportsIncludeStockSettlementVouchers = partyLedgerSummary || key == "DailyTransactionSummary",
            DefaultColumns = def.Columns.Select((c, i) => new ReportColumnOption
            {
                Header = c.Header,
                BindingPath = c.BindingPath,
                StringFormat = c.StringFormat,
                Width = c.Width,
                IsStarWidth = c.IsStarWidth,
                IsVisible = true,
                DisplayOrder = i
            }).ToList()
        };
    }

    /// <summary>
    /// The sale-side analytical list includes HsnSummary and PartyWiseGst. Every GST profile
    /// supports stock-only documents, yet ExcludesStockOnlyDocuments keeps these reports
    /// accounting-only when options are built or loaded.
    /// </summary>
    private static void RegisterGstReports()
    {
        RegisterGstAnalytical("SaleTaxWiseGst", saleSide: true);
        RegisterGstAnalytical("SaleHsnWiseGst", saleSide: true);
        RegisterGstAnalytical("SalePartyWiseGst", saleSide: true);
        RegisterGstAnalytical("PurchaseTaxWiseGst", saleSide: false);
        RegisterGstAnalytical("PurchaseHsnWiseGst", saleSide: false);
        RegisterGstAnalytical("PurchasePartyWiseGst", saleSide: false);
        RegisterGstAnalytical("HsnSummary", saleSide: true);
        RegisterGstAnalytical("PartyWiseGst", saleSide: true);
        RegisterGstRegister("SaleGstRegister", saleSide: true);
        RegisterGstRegister("PurchaseGstRegister", saleSide: false);
    }

    /// <summary>
    /// The product filter is offered only for the HSN-wise and tax-wise keys. SalePartyWiseGst,
    /// PurchasePartyWiseGst and PartyWiseGst therefore get no Product grouping level. Month is
    /// always allowed here, through the explicit list rather than month totals.
    /// </summary>
    private static void RegisterGstAnalytical(string key, bool saleSide)
    {
        var def = ReportCatalogService.GetRequired(key);
        Profiles[key] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsSaleEntryTypes = saleSide,
            SupportsPurchaseEntryTypes = !saleSide,
            SupportsGstSupplySections = true,
            SupportsPartyScope = true,
            SupportsCityFilter = true,
            SupportsProductFilter = key is
                "SaleHsnWiseGst" or "PurchaseHsnWiseGst" or "HsnSummary" or "SaleTaxWiseGst"
                or "PurchaseTaxWiseGst",
            SupportsIncludeStockOnlyDocuments = true,
            SupportsDateTotals = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Party, ReportGroupLevel.City, ReportGroupLevel.Month
            },
            DefaultColumns = def.Columns.Select((c, i) => new ReportColumnOption
            {
                Header = c.Header,
                BindingPath = c.BindingPath,
                StringFormat = c.StringFormat,
                Width = c.Width,
                IsStarWidth = c.IsStarWidth,
                IsVisible = true,
                DisplayOrder = i
            }).ToList()
        };
    }

    /// <summary>
    /// GST registers use a fixed column set and turn detail/summary off explicitly, whereas the
    /// analytical GST profiles read their columns from the catalog.
    /// </summary>
    private static void RegisterGstRegister(string key, bool saleSide)
    {
        Profiles[key] = new ReportOptionProfile
        {
            SupportsDateRange = true,
            SupportsSaleEntryTypes = saleSide,
            SupportsPurchaseEntryTypes = !saleSide,
            SupportsGstSupplySections = true,
            SupportsPartyScope = true,
            SupportsCityFilter = true,
            SupportsDetailSummary = false,
            SupportsIncludeStockOnlyDocuments = true,
            SupportsDateTotals = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            AllowedGroupLevels = new[]
            {
                ReportGroupLevel.Date, ReportGroupLevel.Party, ReportGroupLevel.City, ReportGroupLevel.Month
            },
            DefaultColumns = Cols(
                Col("Type", "EntryType", 90, null, false),
                Col("Doc No", "DocumentNo", 110, null, false),
                Col("Date", "DocumentDate", 105, "dd-MM-yyyy", false),
                Col("Party", "PartyName", 170, null, true),
                Col("City", "City", 100, null, false),
                Col("GSTIN", "GSTIN", 120, null, false),
                Col("POS", "PlaceOfSupply", 90, null, false),
                Col("Rate %", "GSTRate", 70, "N2", false),
                Col("Taxable", "TaxableAmount", 100, "N2", false),
                Col("CGST", "CGSTAmount", 90, "N2", false),
                Col("SGST", "SGSTAmount", 90, "N2", false),
                Col("IGST", "IGSTAmount", 90, "N2", false),
                Col("GST", "GSTAmount", 90, "N2", false),
                Col("Invoice Value", "NetTotal", 110, "N2", false))
        };
    }

    /// <summary>
    /// Builds a catalog-driven profile in which each flag is on when its argument asks for it or
    /// when the definition's filter kind implies it. For example, a TopNDateRange definition gets
    /// date range, pending challan and TopN support with no arguments. Company filter, settlement
    /// vouchers and expiry cut-off come only from arguments. Stock-only support is not set here.
    /// </summary>
    private static void RegisterFromCatalog(
        string key,
        bool supportsDateRange = false,
        bool supportsAsOfDate = false,
        bool supportsPartyScope = false,
        bool supportsProductFilter = false,
        bool supportsCompanyFilter = false,
        bool supportsIncludeStockSettlementVouchers = false,
        bool supportsExpiryUpto = false)
    {
        var def = ReportCatalogService.GetRequired(key);
        Profiles[key] = new ReportOptionProfile
        {
            SupportsDateRange = supportsDateRange || def.FilterKind is
                ReportFilterKind.DateRange or ReportFilterKind.DateRangeWithParty or
                ReportFilterKind.DateRangeWithProduct or ReportFilterKind.TopNDateRange or ReportFilterKind.ProductDateRange,
            SupportsAsOfDate = supportsAsOfDate || def.FilterKind == ReportFilterKind.AsOfDate,
            SupportsPartyScope = supportsPartyScope || def.FilterKind == ReportFilterKind.DateRangeWithParty,
            SupportsProductFilter = supportsProductFilter || def.FilterKind is
                ReportFilterKind.DateRangeWithProduct or ReportFilterKind.ProductDateRange,
            SupportsCompanyFilter = supportsCompanyFilter,
            SupportsIncludePendingChallan = supportsDateRange || supportsAsOfDate || def.FilterKind is
                ReportFilterKind.DateRange or ReportFilterKind.AsOfDate or
                ReportFilterKind.DateRangeWithParty or ReportFilterKind.DateRangeWithProduct or
                ReportFilterKind.TopNDateRange or ReportFilterKind.ProductDateRange,
            SupportsIncludeStockSettlementVouchers = supportsIncludeStockSettlementVouchers,
            SupportsTopN = def.FilterKind == ReportFilterKind.TopNDateRange,
            SupportsMonthsAhead = def.FilterKind == ReportFilterKind.MonthsAhead,
            SupportsExpiryUpto = supportsExpiryUpto,
            SupportsYearCompare = def.FilterKind == ReportFilterKind.YearComparison,
            DefaultColumns = def.Columns.Select((c, i) => new ReportColumnOption
            {
                Header = c.Header,
                BindingPath = c.BindingPath,
                StringFormat = c.StringFormat,
                Width = c.Width,
                IsStarWidth = c.IsStarWidth,
                IsVisible = true,
                DisplayOrder = i
            }).ToList()
        };
    }

    /// <summary>
    /// The party-first layout puts Party first and makes it the star column; the item-first layout
    /// does the same for Item. Amount columns use the whole-number N0 format.
    /// </summary>
    private static ReportOptionProfile CreateTradeLayoutProfile(bool partyFirst)
        => new()
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsGroupDisplay = true,
            SupportsMainSubGrouping = true,
            SupportsCompanyFilter = true,
            SupportsPartyScope = true,
            SupportsSalesmanFilter = true,
            SupportsAreaFilter = true,
            SupportsCityFilter = true,
            SupportsProductFilter = true,
            SupportsSaleValuation = true,
            SupportsSaleAmountMode = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = new[] { ReportGroupLevel.Division, ReportGroupLevel.Item },
            DefaultColumns = partyFirst
                ? Cols(
                    Col("Party", "PartyName", 150, null, true),
                    Col("City", "City", 90, null, false),
                    Col("Item", "ProductName", 160, null, false),
                    Col("Pack", "Pack", 64, null, false),
                    Col("Qty", "Qty", 70, "N2", false),
                    Col("Free", "FreeQty", 70, "N2", false),
                    Col("Amount", "NetTotal", 90, "N0", false),
                    Col("Free Amt", "FreeAmount", 90, "N0", false))
                : Cols(
                    Col("Item", "ProductName", 160, null, true),
                    Col("Pack", "Pack", 64, null, false),
                    Col("Party", "PartyName", 150, null, false),
                    Col("City", "City", 90, null, false),
                    Col("Qty", "Qty", 70, "N2", false),
                    Col("Free", "FreeQty", 70, "N2", false),
                    Col("Amount", "NetTotal", 90, "N0", false),
                    Col("Free Amt", "FreeAmount", 90, "N0", false))
        };

    /// <summary>
    /// Minimal profile for list reports: a date range and the two document-inclusion options, with
    /// no grouping levels of its own.
    /// </summary>
    private static ReportOptionProfile ProfileDateRange(IReadOnlyList<ReportColumnOption> columns)
        => new()
        {
            SupportsDateRange = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            DefaultColumns = columns
        };

    /// <summary>
    /// Summary profile factory. The levels passed become the explicit grouping list; with none
    /// passed the list is empty until the grouping pass adds Date.
    /// </summary>
    private static ReportOptionProfile ProfileSummary(IReadOnlyList<ReportColumnOption> columns,
        params ReportGroupLevel[] levels)
        => new()
        {
            SupportsDateRange = true,
            SupportsDetailSummary = true,
            SupportsGrouping = true,
            SupportsStatementCycle = true,
            SupportsIncludePendingChallan = true,
            SupportsIncludeStockOnlyDocuments = true,
            AllowedGroupLevels = levels,
            DefaultColumns = columns
        };

    /// <summary>
    /// All columns start visible. The last parameter marks star width, so the trailing true or
    /// false in each Col call is about sizing, not visibility. DisplayOrder is not set here; it is
    /// assigned when the columns are copied.
    /// </summary>
    private static ReportColumnOption Col(string header, string path, double width, string? format = null,
        bool star = false)
        => new() { Header = header, BindingPath = path, Width = width, StringFormat = format, IsStarWidth = star, IsVisible = true };

    /// <summary>
    /// Returns the argument array itself as a read-only list, without copying it.
    /// </summary>
    private static IReadOnlyList<ReportColumnOption> Cols(params ReportColumnOption[] columns) => columns;

    /// <summary>
    /// An extension on the profile that ignores the profile: the result depends only on the filter
    /// kind and is true for AsOfDate alone.
    /// </summary>
    private static bool FilterKindUsesAsOf(this ReportOptionProfile profile, ReportFilterKind kind)
        => kind == ReportFilterKind.AsOfDate;
}
