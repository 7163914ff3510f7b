/*
 * Shows or hides each section and control of the report options view from the flags of the current
 * report profile and a few report key names, then fills the controls that only make sense once
 * shown. ConfigurePanels works down the form in order: period, entry types, GST, bill type,
 * filters, mode, grouping, display, series, valuation and the specialised panels. It reads
 * _profile and _reportKey, which must already be set, and adds grouping checkboxes to both
 * _groupChecks and GroupingPanel. UpdateComparisonDateVisibility can then override the date range
 * visibility for comparison reports.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    /// <summary>
    /// Sets visibility section by section, so a header and its panel always share one flag or one
    /// combined flag. It also subscribes handlers on StockSalesPanel and DynamicTradePanel, and
    /// ends with RebuildFocusOrder.
    /// </summary>
    private void ConfigurePanels()
    {
        ComparisonPanel.Visibility = _profile.SupportsComparisonOptions ? Visibility.Visible : Visibility.Collapsed;
        if (_profile.SupportsComparisonOptions)
        {
            // Profit columns are offered only for the sales year comparison. Financial mode is on
            // for every comparison report except the sales and purchase year comparisons, and its
            // second argument is true only for OutstandingYearComparison.
            ComparisonPanel.SetProfitAvailable(_reportKey == "SalesYearComparison");
            ComparisonPanel.SetFinancialMode(_reportKey is not ("SalesYearComparison" or "PurchaseYearComparison"),
                _reportKey == "OutstandingYearComparison");
        }
        // For comparison reports this value is provisional. UpdateComparisonDateVisibility, called
        // below, overrides it from the comparison period mode, so that call must stay after this
        // line.
        DateRangePanel.Visibility = _profile.SupportsDateRange ? Visibility.Visible : Visibility.Collapsed;
        AsOfDatePanel.Visibility = _profile.SupportsAsOfDate ? Visibility.Visible : Visibility.Collapsed;
        DaysIdlePanel.Visibility = _profile.SupportsDaysIdle ? Visibility.Visible : Visibility.Collapsed;
        ExpiryUptoPanel.Visibility = _profile.SupportsExpiryUpto ? Visibility.Visible : Visibility.Collapsed;
        // The period header appears when at least one of the four period controls above is
        // visible, and is collapsed otherwise.
        PeriodHeader.Visibility = _profile.SupportsDateRange || _profile.SupportsAsOfDate || _profile.SupportsDaysIdle || _profile.SupportsExpiryUpto
            ? Visibility.Visible
            : Visibility.Collapsed;

        UpdateComparisonDateVisibility();

        var saleEntry = _profile.SupportsSaleEntryTypes;
        var purchaseEntry = _profile.SupportsPurchaseEntryTypes;
        // The entry type section is shown when any of the three entry type flags is set.
        var entryTypes = _profile.SupportsEntryTypes || saleEntry || purchaseEntry;
        EntryTypeHeader.Visibility = entryTypes ? Visibility.Visible : Visibility.Collapsed;
        EntryTypePanel.Visibility = entryTypes ? Visibility.Visible : Visibility.Collapsed;
        // Sale- or purchase-specific flags take priority over the generic flag. Example: saleEntry
        // true and purchaseEntry false shows the two sales checks and collapses both purchase
        // checks. With neither specific flag but SupportsEntryTypes, all four are shown. With no
        // flag at all the checks are not touched, but their panel is collapsed.
        if (saleEntry || purchaseEntry)
        {
            IncludeSalesCheck.Visibility = saleEntry ? Visibility.Visible : Visibility.Collapsed;
            IncludeSalesReturnCheck.Visibility = saleEntry ? Visibility.Visible : Visibility.Collapsed;
            IncludePurchaseCheck.Visibility = purchaseEntry ? Visibility.Visible : Visibility.Collapsed;
            IncludePurchaseReturnCheck.Visibility = purchaseEntry ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (_profile.SupportsEntryTypes)
        {
            IncludeSalesCheck.Visibility = Visibility.Visible;
            IncludeSalesReturnCheck.Visibility = Visibility.Visible;
            IncludePurchaseCheck.Visibility = Visibility.Visible;
            IncludePurchaseReturnCheck.Visibility = Visibility.Visible;
        }

        var showGst = _profile.SupportsGstSupplySections;
        GstSectionHeader.Visibility = showGst ? Visibility.Visible : Visibility.Collapsed;
        GstSectionPanel.Visibility = showGst ? Visibility.Visible : Visibility.Collapsed;

        var showBillType = _profile.SupportsBillTypeFilter;
        BillTypeHeader.Visibility = showBillType ? Visibility.Visible : Visibility.Collapsed;
        BillTypePanel.Visibility = showBillType ? Visibility.Visible : Visibility.Collapsed;

        // The filters header and panel appear if at least one filter flag is set. Each picker
        // below then follows only its own flag.
        var anyFilter = _profile.SupportsPartyScope || _profile.SupportsProductFilter || _profile.SupportsCompanyFilter || _profile.SupportsSalesmanFilter
            || _profile.SupportsAreaFilter || _profile.SupportsCityFilter || _profile.SupportsRouteFilter || _profile.SupportsAccountGroupFilter
            || _profile.SupportsCategoryFilter || _profile.SupportsItemGroupFilter || _profile.SupportsItemCategoryFilter
            || _profile.SupportsStateFilter || _profile.SupportsMainCompanyFilter || _profile.SupportsDoctorFilter
            || _profile.SupportsHsnFilter || _profile.SupportsTaxFilter || _profile.SupportsDrugSaltFilter || _profile.SupportsActiveOnlyFilter;
        FiltersHeader.Visibility = anyFilter ? Visibility.Visible : Visibility.Collapsed;
        FiltersPanel.Visibility = anyFilter ? Visibility.Visible : Visibility.Collapsed;
        PartyPick.Visibility = _profile.SupportsPartyScope ? Visibility.Visible : Visibility.Collapsed;
        ProductPick.Visibility = _profile.SupportsProductFilter ? Visibility.Visible : Visibility.Collapsed;
        CompanyPick.Visibility = _profile.SupportsCompanyFilter ? Visibility.Visible : Visibility.Collapsed;
        SalesmanPick.Visibility = _profile.SupportsSalesmanFilter ? Visibility.Visible : Visibility.Collapsed;
        CityPick.Visibility = _profile.SupportsCityFilter ? Visibility.Visible : Visibility.Collapsed;
        AreaPick.Visibility = _profile.SupportsAreaFilter ? Visibility.Visible : Visibility.Collapsed;
        RoutePick.Visibility = _profile.SupportsRouteFilter ? Visibility.Visible : Visibility.Collapsed;
        AccountGroupPick.Visibility = _profile.SupportsAccountGroupFilter ? Visibility.Visible : Visibility.Collapsed;
        CategoryPick.Visibility = _profile.SupportsCategoryFilter ? Visibility.Visible : Visibility.Collapsed;
        ItemGroupPick.Visibility = _profile.SupportsItemGroupFilter ? Visibility.Visible : Visibility.Collapsed;
        ItemCategoryPick.Visibility = _profile.SupportsItemCategoryFilter ? Visibility.Visible : Visibility.Collapsed;
        StatePick.Visibility = _profile.SupportsStateFilter ? Visibility.Visible : Visibility.Collapsed;
        MainCompanyPick.Visibility = _profile.SupportsMainCompanyFilter ? Visibility.Visible : Visibility.Collapsed;
        DoctorPick.Visibility = _profile.SupportsDoctorFilter ? Visibility.Visible : Visibility.Collapsed;
        HsnPick.Visibility = _profile.SupportsHsnFilter ? Visibility.Visible : Visibility.Collapsed;
        TaxPick.Visibility = _profile.SupportsTaxFilter ? Visibility.Visible : Visibility.Collapsed;
        DrugSaltPick.Visibility = _profile.SupportsDrugSaltFilter ? Visibility.Visible : Visibility.Collapsed;
        ActiveOnlyCheck.Visibility = _profile.SupportsActiveOnlyFilter ? Visibility.Visible : Visibility.Collapsed;
        ConfigureFilterPickers();

        var showMode = _profile.SupportsDetailSummary;
        ModeHeader.Visibility = showMode ? Visibility.Visible : Visibility.Collapsed;
        ModePanel.Visibility = showMode ? Visibility.Visible : Visibility.Collapsed;
        // For these three statements the detail and summary radios are hidden, and the
        // show-zero-heads option takes their place in the mode section.
        var useBalanceSheetToggle = _reportKey is "TradingAccount" or "ProfitLoss" or "BalanceSheet";
        DetailModeRadio.Visibility = useBalanceSheetToggle ? Visibility.Collapsed : Visibility.Visible;
        SummaryModeRadio.Visibility = useBalanceSheetToggle ? Visibility.Collapsed : Visibility.Visible;
        ShowZeroHeadsOption.Visibility = useBalanceSheetToggle ? Visibility.Visible : Visibility.Collapsed;
        // Financial statement reports get longer radio labels and a header that depends on the
        // balance sheet toggle. The else branch writes the plain labels back, so both paths set
        // every label and header text.
        if (showMode && IsFinancialStatementReport(_reportKey))
        {
            DetailModeRadio.Content = "Detail (per Account Head Print As)";
            SummaryModeRadio.Content = "Summary (all heads as totals)";
            ModeHeader.Text = useBalanceSheetToggle
                ? "HEADS COLLAPSED INITIALLY — Enter to expand; print follows the screen"
                : "MODE — Account Head Print As is set in Masters → Account Heads";
        }
        else
        {
            DetailModeRadio.Content = "Detail";
            SummaryModeRadio.Content = "Summary";
            ModeHeader.Text = "MODE";
        }

        // Grouping needs both the flag and at least one allowed level, so an empty level list
        // hides grouping entirely. Main/sub grouping can only be shown when grouping is.
        var showGrouping = _profile.SupportsGrouping && _profile.AllowedGroupLevels.Count > 0;
        var showMainSub = showGrouping && _profile.SupportsMainSubGrouping;
        GroupingHeader.Visibility = showGrouping ? Visibility.Visible : Visibility.Collapsed;
        // Main/sub grouping replaces the flat checkbox panel rather than appearing beside it.
        GroupingPanel.Visibility = showGrouping && !showMainSub ? Visibility.Visible : Visibility.Collapsed;
        MainSubGroupingPanel.Visibility = showMainSub ? Visibility.Visible : Visibility.Collapsed;

        // The display section stays visible whenever grouping is shown, even if none of the three
        // display checkboxes below is enabled.
        var showDisplay = showGrouping || _profile.SupportsDateTotals || _profile.SupportsMonthTotals || _profile.SupportsShowBillAdjustments;
        DisplayHeader.Visibility = showDisplay ? Visibility.Visible : Visibility.Collapsed;
        DisplayPanel.Visibility = showDisplay ? Visibility.Visible : Visibility.Collapsed;
        DateTotalsCheck.Visibility = _profile.SupportsDateTotals ? Visibility.Visible : Visibility.Collapsed;
        MonthTotalsCheck.Visibility = _profile.SupportsMonthTotals ? Visibility.Visible : Visibility.Collapsed;
        ShowBillAdjustmentsCheck.Visibility = _profile.SupportsShowBillAdjustments ? Visibility.Visible : Visibility.Collapsed;
        OutstandingPartyOrderPanel.Visibility = _profile.SupportsOutstandingPartyOrder ? Visibility.Visible : Visibility.Collapsed;
        OutstandingPrintOptionsPanel.Visibility = _profile.SupportsOutstandingPrintOptions ? Visibility.Visible : Visibility.Collapsed;
        // The grand total option needs grouping and is withheld from stock sales statement
        // profiles.
        GrandTotalCheck.Visibility = showGrouping && !_profile.SupportsStockSalesStatementOptions
            ? Visibility.Visible : Visibility.Collapsed;
        LegacyGroupDisplayPanel.Visibility = showGrouping && !showMainSub ? Visibility.Visible : Visibility.Collapsed;
        HeadingDisplayRadio.Visibility = showGrouping && !showMainSub ? Visibility.Visible : Visibility.Collapsed;
        InlineDisplayRadio.Visibility = showGrouping && !showMainSub ? Visibility.Visible : Visibility.Collapsed;

        // The statement cycle is suppressed for stock sales statement profiles, and its combo is
        // only filled when the panel is shown.
        var showStatementPeriod = _profile.SupportsStatementCycle && !_profile.SupportsStockSalesStatementOptions;
        StatementCyclePanel.Visibility = showStatementPeriod ? Visibility.Visible : Visibility.Collapsed;
        if (showStatementPeriod)
            EnsureStatementCycleCombo();
        // Pending challans are offered only when neither the stock sales statement nor the
        // monthwise options apply.
        PendingChallanPanel.Visibility = _profile.SupportsIncludePendingChallan
            && !_profile.SupportsStockSalesStatementOptions
            && !_profile.SupportsMonthwiseOptions ? Visibility.Visible : Visibility.Collapsed;
        // The series filter needs one of the two stock document flags, and is withheld for reports
        // the catalog says lock the accounting series.
        var showSeriesFilter = (_profile.SupportsIncludeStockOnlyDocuments || _profile.SupportsIncludeStockSettlementVouchers)
            && !ReportOptionsCatalog.LocksAccountingSeries(_reportKey);
        SeriesFilterPanel.Visibility = showSeriesFilter ? Visibility.Visible : Visibility.Collapsed;
        // Both sub-panels start collapsed here whatever the profile says, even when the series
        // filter itself is shown.
        StockOnlyDocumentsPanel.Visibility = Visibility.Collapsed;
        StockSettlementVouchersPanel.Visibility = Visibility.Collapsed;
        if (showSeriesFilter)
            EnsureSeriesFilterItems();
        // This checkbox is tied to the report key, not to a profile flag.
        AdverseCashBankOnlyCheck.Visibility = _reportKey == "CashBankBook" ? Visibility.Visible : Visibility.Collapsed;

        // Main/sub grouping fills its combos. Flat grouping builds one checkbox per allowed level
        // instead.
        if (showMainSub)
        {
            PopulateMainSubGroupCombos();
        }
        else if (showGrouping)
        {
            // Checkboxes appear in the order of AllowedGroupLevels. Each is tagged with its level
            // and stored in _groupChecks under that level, so later code can read which levels are
            // ticked.
            foreach (var level in _profile.AllowedGroupLevels)
            {
                var check = new CheckBox
                {
                    Content = FormatGroupLevelLabel(level),
                    Margin = new Thickness(0, 0, 14, 6),
                    Tag = level
                };
                _groupChecks[level] = check;
                GroupingPanel.Children.Add(check);
            }
        }

        // The valuation section appears when any of the five valuation flags is set. Each label
        // and combo pair below follows its own flag.
        var showValuation = _profile.SupportsSaleValuation || _profile.SupportsSaleAmountMode || _profile.SupportsStockValuation || _profile.SupportsClosingStock || _profile.SupportsStockValueIncludeGst;
        ValuationHeader.Visibility = showValuation ? Visibility.Visible : Visibility.Collapsed;
        ValuationPanel.Visibility = showValuation ? Visibility.Visible : Visibility.Collapsed;
        IncludeClosingStockCheck.Visibility = _profile.SupportsClosingStock ? Visibility.Visible : Visibility.Collapsed;
        SaleAmountModeLabel.Visibility = _profile.SupportsSaleAmountMode ? Visibility.Visible : Visibility.Collapsed;
        SaleAmountModeCombo.Visibility = _profile.SupportsSaleAmountMode ? Visibility.Visible : Visibility.Collapsed;
        SaleValueLabel.Visibility = _profile.SupportsSaleValuation ? Visibility.Visible : Visibility.Collapsed;
        SaleValueBasisCombo.Visibility = _profile.SupportsSaleValuation ? Visibility.Visible : Visibility.Collapsed;
        // With sale amount mode the sale value label reads "Free Rate". It is still only visible
        // when SupportsSaleValuation is also set.
        if (_profile.SupportsSaleAmountMode)
            SaleValueLabel.Text = "Free Rate";
        StockValueLabel.Visibility = _profile.SupportsStockValuation ? Visibility.Visible : Visibility.Collapsed;
        StockValueBasisCombo.Visibility = _profile.SupportsStockValuation ? Visibility.Visible : Visibility.Collapsed;
        StockValueIncludeGstCheck.Visibility = _profile.SupportsStockValueIncludeGst ? Visibility.Visible : Visibility.Collapsed;
        // The two profit reports, matched case-insensitively, get a tooltip about tax-inclusive
        // sale values. All others get the rate times one plus GST percent formula; for example, a
        // rate of 100 with 12% GST gives 112.
        if (_profile.SupportsStockValueIncludeGst)
            StockValueIncludeGstCheck.ToolTip = string.Equals(_reportKey, "ProductProfit", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_reportKey, "BillWiseProfit", StringComparison.OrdinalIgnoreCase)
                ? "Force tax-inclusive sale and NPR×(1+GST%). Regular firms default to ex-GST (ITC); Composite/No GST always use landed basis."
                : "Value = rate × (1 + item GST % / 100) from product tax master";
        TopNPanel.Visibility = _profile.SupportsTopN ? Visibility.Visible : Visibility.Collapsed;
        MonthsAheadPanel.Visibility = _profile.SupportsMonthsAhead ? Visibility.Visible : Visibility.Collapsed;
        YearComparePanel.Visibility = _profile.SupportsYearCompare ? Visibility.Visible : Visibility.Collapsed;
        StockSalesPanel.Visibility = _profile.SupportsStockSalesStatementOptions ? Visibility.Visible : Visibility.Collapsed;
        // The company selection handler is only attached for stock sales statement profiles.
        if (_profile.SupportsStockSalesStatementOptions)
            StockSalesPanel.CompanySelectionChanged += StockSalesPanel_CompanySelectionChanged;
        DynamicTradePanel.Visibility = _profile.SupportsDynamicTradeOptions ? Visibility.Visible : Visibility.Collapsed;
        // This preset handler is attached for every profile, even when the dynamic trade panel is
        // collapsed. It sets all four entry checks from the preset name. For example, "Sale −
        // return" ticks sales and sales return and clears both purchase checks, "All trade" ticks
        // all four, and any other name clears all four.
        DynamicTradePanel.SourcePresetRequested += (_, preset) =>
        {
            IncludeSalesCheck.IsChecked = preset is "Sale" or "Sale − return" or "All trade";
            IncludeSalesReturnCheck.IsChecked = preset is "Sale return" or "Sale − return" or "All trade";
            IncludePurchaseCheck.IsChecked = preset is "Purchase" or "Purchase − return" or "All trade";
            IncludePurchaseReturnCheck.IsChecked = preset is "Purchase return" or "Purchase − return" or "All trade";
        };
        MonthwisePanel.Visibility = _profile.SupportsMonthwiseOptions ? Visibility.Visible : Visibility.Collapsed;
        // Docked fixed-column panels own columns for some report modes — hide the
        // duplicate Columns toggle there; keep it where the panel is absent.
        ToggleColumnsButton.Visibility = _profile.SupportsDynamicTradeOptions
                                         || _profile.SupportsMonthwiseOptions
                                         || _profile.SupportsComparisonOptions
            ? Visibility.Collapsed : Visibility.Visible;
        // The same three flags that hide the Columns toggle also close the columns panel, so it
        // cannot stay open with no button to reach it.
        if (_profile.SupportsDynamicTradeOptions || _profile.SupportsMonthwiseOptions || _profile.SupportsComparisonOptions)
            HideColumnsPanel();
        // Runs after every visibility change above, so it works from the final layout.
        RebuildFocusOrder();
    }

    /// <summary>
    /// Does nothing for profiles without comparison options. Otherwise the date range is shown only
    /// for the custom period mode and is collapsed for any other mode, whatever the profile's date
    /// range flag says.
    /// </summary>
    private void UpdateComparisonDateVisibility()
    {
        if (!_profile.SupportsComparisonOptions)
            return;
        DateRangePanel.Visibility = ComparisonPanel.PeriodMode == ComparisonPeriodMode.CustomPeriod
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
