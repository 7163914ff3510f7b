/*
 * Reads the report options screen into one ReportRunOptions, checks it, and passes it on to run or
 * export. BuildOptions parses the numeric fields with fallbacks, picks the date range from the
 * profile flags and the comparison mode, and works out the party, series and challan choices. It
 * then fills the options object, adjusts it and validates it, throwing InvalidOperationException
 * with a message meant for the user. Run_Click and both export handlers call BuildOptions first
 * and save the result through ReportColumnSettingsService before raising RunRequested or writing a
 * file. ImportSettings_Click stores the imported file and then reloads the screen for the current
 * report key.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    /// <summary>
    /// Any invalid or inconsistent input raises InvalidOperationException; for a bad date,
    /// TryParseRequiredDate has already shown its own warning before the throw.
    /// </summary>
    public ReportRunOptions BuildOptions()
    {
        // This runs before _columns is read at the end, when the Columns list is built.
        CommitColumnsGridEdits();
        // The parse results are ignored, so blank, non-numeric or non-positive text leaves a value
        // that the Runtime block replaces: TopN becomes 10, MonthsAhead 3 and DaysIdle 60.
        _ = int.TryParse(TopNText.Text, out var topN);
        _ = int.TryParse(MonthsAheadText.Text, out var monthsAhead);
        _ = int.TryParse(DaysIdleText.Text, out var daysIdle);
        DateTime? expiryUpto = null;
        // The expiry date is required only when the profile supports it; otherwise ExpiryUpto
        // stays null.
        if (_profile.SupportsExpiryUpto)
        {
            if (!TryParseRequiredDate(ExpiryUptoText.Text, "Expiry Upto", out var expiry))
                throw new InvalidOperationException("Invalid Expiry Upto date.");
            expiryUpto = expiry.Date;
        }

        // These use the same zero fallback: CurrentYear becomes today's year and PreviousYear
        // becomes one less.
        _ = int.TryParse(CurrentYearText.Text, out var currentYear);
        _ = int.TryParse(PreviousYearText.Text, out var previousYear);

        DateTime from, to;
        // && binds tighter than ||, so the default range is used when comparison is on with a
        // non-custom mode, or when the profile has neither a date range nor an as-of date; in
        // those cases any typed dates are ignored.
        if (_profile.SupportsComparisonOptions && ComparisonPanel.PeriodMode != ComparisonPeriodMode.CustomPeriod
            || (!_profile.SupportsDateRange && !_profile.SupportsAsOfDate))
            (from, to) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
        else if (_profile.SupportsAsOfDate && !_profile.SupportsDateRange)
        {
            // An as-of-only report gets a one-day range, with from equal to to.
            if (!TryParseRequiredDate(AsOfDateText.Text, "As of date", out to))
                throw new InvalidOperationException("Invalid as-of date.");
            from = to;
        }
        else
        {
            // Both dates are required, but their order is checked only for a custom comparison
            // below.
            if (!TryParseRequiredDate(FromDateText.Text, "From date", out from))
                throw new InvalidOperationException("Invalid from date.");
            if (!TryParseRequiredDate(ToDateText.Text, "To date", out to))
                throw new InvalidOperationException("Invalid to date.");
        }

        if (_profile.SupportsComparisonOptions && ComparisonPanel.PeriodMode == ComparisonPeriodMode.CustomPeriod)
        {
            // The financial year starts in April. From 15 Jan 2025 gives fyStart 2024 and fyEnd 31
            // Mar 2025; from 10 Apr 2025 gives fyStart 2025 and fyEnd 31 Mar 2026. The To date
            // must fall between From and that fyEnd.
            var fyStart = from.Month >= 4 ? from.Year : from.Year - 1;
            var fyEnd = new DateTime(fyStart + 1, 3, 31);
            if (to < from || to > fyEnd)
                throw new InvalidOperationException(
                    "Custom comparison From / To must be in one financial year (1 April–31 March), in date order.");
        }

        // The list is used for the count, the first id and the stored PartyIds. An empty list
        // means all parties, leaving Filter.PartyId null and Filter.PartyIds empty.
        var selectedPartyIds = PartyPick.SelectedIds.ToList();
        var partyScope = selectedPartyIds.Count switch
        {
            0 => ReportPartyScope.All,
            1 => ReportPartyScope.Single,
            _ => ReportPartyScope.Multiple
        };

        var stockSalesStmt = _profile.SupportsStockSalesStatementOptions ? StockSalesPanel.BuildOptions() : null;
        var monthwise = _profile.SupportsMonthwiseOptions ? MonthwisePanel.BuildOptions() : null;
        // When the stock-sales or monthwise panel is supported, that panel's own flag decides. The
        // standalone checkbox counts only when neither panel is supported, and everything is gated
        // by SupportsIncludePendingChallan.
        var includePending = _profile.SupportsIncludePendingChallan
                             && ((stockSalesStmt?.IncludePendingChallan == true)
                                 || (monthwise?.IncludeChallanDocuments == true)
                                 || (!_profile.SupportsStockSalesStatementOptions
                                     && !_profile.SupportsMonthwiseOptions
                                     && IncludePendingChallanCheck.IsChecked == true));

        // The dropdown is read only when its panel is visible; a hidden panel falls through to the
        // catalog default.
        var seriesPick = SeriesFilterPanel.Visibility == Visibility.Visible
            ? SeriesFilterCombo.SelectedItem as SeriesFilterItem
            : null;
        var seriesChoice = seriesPick != null
            ? new SeriesDocumentChoice(seriesPick.Scope, seriesPick.SeriesId)
            : ReportOptionsCatalog.LocksAccountingSeries(_reportKey)
                ? SeriesDocumentChoice.AccountingOnly
                : SeriesDocumentChoice.All;
        // For report keys the catalog locks, this replaces even an explicit dropdown pick with
        // accounting-only.
        if (ReportOptionsCatalog.LocksAccountingSeries(_reportKey))
            seriesChoice = SeriesDocumentChoice.AccountingOnly;
        // Stock-only documents and stock settlement vouchers are included only for the All or
        // StockOnly scopes, so an accounting-only scope excludes them whatever the profile allows.
        var includeStockOnly = _profile.SupportsIncludeStockOnlyDocuments
            && seriesChoice.Scope is DocumentSeriesScope.All or DocumentSeriesScope.StockOnly;
        var includeStockSettlement = _profile.SupportsIncludeStockSettlementVouchers
            && seriesChoice.Scope is DocumentSeriesScope.All or DocumentSeriesScope.StockOnly;

        // The conditional wraps the whole ?? expression. The stock-sales panel's cycle day is used
        // first, and GetSelectedStatementCycleDay is used when that panel is absent or its value
        // is null.
        int? statementCycleDay = _profile.SupportsStatementCycle
            ? stockSalesStmt?.StatementCycleDay ?? GetSelectedStatementCycleDay()
            : null;

        // Party, challan, series and statement-cycle values are stored both in Filter and at the
        // top level, so later changes must set both copies. When the profile lacks the matching
        // option, the GST sections, ActiveOnly and IncludeClosingStock default to true.
        // SelectedPartyName is the party's name for one selection, "N parties selected" for
        // several, and null for none.
        var options = new ReportRunOptions
        {
            ReportKey = _reportKey,
            Filter = new ReportFilter
            {
                FromDate = from,
                ToDate = to,
                PartyId = partyScope == ReportPartyScope.Single ? selectedPartyIds.FirstOrDefault() : null,
                PartyIds = partyScope == ReportPartyScope.Multiple ? selectedPartyIds : [],
                IncludePendingChallan = includePending,
                IncludeStockOnlyDocuments = includeStockOnly,
                IncludeStockSettlementVouchers = includeStockSettlement,
                SeriesScope = seriesChoice.Scope,
                DocumentSeriesId = seriesChoice.SeriesId,
                SeriesFilterVersion = 1,
                AdverseCashBankBalancesOnly = _reportKey == "CashBankBook" && AdverseCashBankOnlyCheck.IsChecked == true,
                StatementCycleDay = statementCycleDay
            },
            Runtime = new ReportRuntimeOptions
            {
                TopN = topN > 0 ? topN : 10,
                MonthsAhead = monthsAhead > 0 ? monthsAhead : 3,
                DaysIdle = daysIdle > 0 ? daysIdle : 60,
                DaysIdleChosen = _profile.SupportsDaysIdle,
                ExpiryUpto = expiryUpto,
                CurrentYear = currentYear > 0 ? currentYear : DateTime.Today.Year,
                PreviousYear = previousYear > 0 ? previousYear : DateTime.Today.Year - 1
            },
            IncludeSales = IncludeSalesCheck.IsChecked == true,
            IncludeSalesReturn = IncludeSalesReturnCheck.IsChecked == true,
            IncludePurchase = IncludePurchaseCheck.IsChecked == true,
            IncludePurchaseReturn = IncludePurchaseReturnCheck.IsChecked == true,
            IncludeGstB2B = !_profile.SupportsGstSupplySections || IncludeGstB2BCheck.IsChecked == true,
            IncludeGstB2C = !_profile.SupportsGstSupplySections || IncludeGstB2CCheck.IsChecked == true,
            IncludeGstCdn = !_profile.SupportsGstSupplySections || IncludeGstCdnCheck.IsChecked == true,
            BillTypeFilter = BillTypeCashRadio.IsChecked == true ? ReportBillTypeFilter.Cash
                : BillTypeCreditRadio.IsChecked == true ? ReportBillTypeFilter.Credit
                : ReportBillTypeFilter.Both,
            PartyScope = partyScope,
            PartyIds = selectedPartyIds,
            SelectedPartyName = selectedPartyIds.Count == 1
                ? PartyPick.SelectedItems.FirstOrDefault().Item2
                : selectedPartyIds.Count > 1
                    ? $"{selectedPartyIds.Count} parties selected"
                    : null,
            CompanyIds = CompanyPick.SelectedIds.ToList(),
            ProductIds = ProductPick.SelectedIds.ToList(),
            SalesmanIds = SalesmanPick.SelectedIds.ToList(),
            CityIds = CityPick.SelectedIds.ToList(),
            AreaIds = AreaPick.SelectedIds.ToList(),
            RootIds = RoutePick.SelectedIds.ToList(),
            AccountGroupIds = AccountGroupPick.SelectedIds.ToList(),
            CategoryIds = CategoryPick.SelectedIds.ToList(),
            ItemGroupIds = ItemGroupPick.SelectedIds.ToList(),
            ItemCategoryIds = ItemCategoryPick.SelectedIds.ToList(),
            StateIds = StatePick.SelectedIds.ToList(),
            MainCompanyIds = MainCompanyPick.SelectedIds.ToList(),
            DoctorIds = DoctorPick.SelectedIds.ToList(),
            HsnIds = HsnPick.SelectedIds.ToList(),
            TaxIds = TaxPick.SelectedIds.ToList(),
            DrugSaltIds = DrugSaltPick.SelectedIds.ToList(),
            ActiveOnly = !_profile.SupportsActiveOnlyFilter || ActiveOnlyCheck.IsChecked == true,
            DetailMode = SummaryModeRadio.IsChecked == true ? ReportDetailMode.Summary : ReportDetailMode.Detail,
            GroupHierarchy = BuildGroupHierarchyFromUi(),
            GroupDisplay = ResolveMainGroupDisplay(),
            SubGroupDisplay = ResolveSubGroupDisplay(),
            ShowDateTotals = DateTotalsCheck.IsChecked == true,
            ShowMonthTotals = MonthTotalsCheck.IsChecked == true,
            ShowBillAdjustments = ShowBillAdjustmentsCheck.IsChecked == true,
            OutstandingPartyOrder = OutstandingPartyOrderCombo.SelectedIndex == 1
                ? OutstandingPartyOrder.PartyNameAZ
                : OutstandingPartyOrder.CustomSequence,
            OutstandingPrintLayout = OutstandingPrintLayoutCombo.SelectedIndex == 1
                ? OutstandingPrintLayout.A4TwoColumn
                : OutstandingPrintLayout.CurrentStatement,
            OutstandingBillsOnly = OutstandingBillsOnlyCheck.IsChecked == true,
            ShowGrandTotal = GrandTotalCheck.IsChecked == true,
            SaleValueBasis = SaleValueBasisCombo.SelectedItem is ReportValuationBasis vb ? vb : ReportValuationBasis.SaleRate,
            SaleAmountMode = SaleAmountModeCombo.SelectedValue is StockSaleValueMode sm ? sm : StockSaleValueMode.PtrLessDisc,
            StockValueBasis = StockValueBasisCombo.SelectedItem is ReportValuationBasis svb ? svb : ReportValuationBasis.Npr,
            StockValueIncludeGst = _profile.SupportsStockValueIncludeGst && StockValueIncludeGstCheck.IsChecked == true,
            IncludeClosingStock = !_profile.SupportsClosingStock || IncludeClosingStockCheck.IsChecked == true,
            ShowZeroFinalAccountHeads = ShowZeroHeadsOption.IsChecked == true,
            StockSalesStatement = stockSalesStmt ?? new StockSalesStatementOptions(),
            DynamicTrade = _profile.SupportsDynamicTradeOptions ? DynamicTradePanel.BuildOptions() : new DynamicTradeReportOptions(),
            Monthwise = monthwise ?? new MonthwiseReportOptions(),
            Comparison = _profile.SupportsComparisonOptions ? ComparisonPanel.BuildOptions() : new YearComparisonOptions(),
            IncludePendingChallan = includePending,
            IncludeStockOnlyDocuments = includeStockOnly,
            IncludeStockSettlementVouchers = includeStockSettlement,
            SeriesScope = seriesChoice.Scope,
            DocumentSeriesId = seriesChoice.SeriesId,
            SeriesFilterVersion = 1,
            StatementCycleDay = statementCycleDay,
            Columns = _columns.OrderBy(c => c.DisplayOrder).Select((c, index) =>
            {
                // Columns are sorted by DisplayOrder, passed through CloneColumn and renumbered by
                // position, so orders 5, 2, 9 become 1, 0, 2. A width of zero or less becomes 110.
                var clone = CloneColumn(c);
                clone.DisplayOrder = index;
                if (clone.Width <= 0) clone.Width = 110;
                return clone;
            })
            .ToList()
        };

        // Column visibility is adjusted only after the column list exists, using the stock-sales
        // options just built.
        if (_profile.SupportsStockSalesStatementOptions)
            StockSalesStatementOptionsPanel.ApplyColumnVisibility(options.Columns, options.StockSalesStatement);
        // This keeps the statement's WithGst in step with the main Include GST checkbox.
        if (_profile.SupportsStockValueIncludeGst && options.StockSalesStatement != null)
            options.StockSalesStatement.WithGst = options.StockValueIncludeGst;
        // Bills-only outstanding turns pending challans off in both copies; clearing only one copy
        // would leave them out of step.
        if (_profile.SupportsOutstandingPrintOptions && options.OutstandingBillsOnly)
        {
            options.IncludePendingChallan = false;
            options.Filter.IncludePendingChallan = false;
        }
        // This check runs only when Bills only is off, because unsettled entries cannot be
        // filtered by company.
        if (_profile.SupportsOutstandingPrintOptions && !options.OutstandingBillsOnly
            && options.CompanyIds.Count > 0)
            throw new InvalidOperationException(
                "Unsettled account entries have no company allocation. Clear the Company filter or choose Bills only.");
        // Dynamic trade options are checked only after the whole options object is filled.
        if (_profile.SupportsDynamicTradeOptions)
            DynamicTradeReportBuilder.Validate(options.DynamicTrade);
        // Monthwise and dynamic trade reports need at least one of the four entry types.
        if ((_profile.SupportsMonthwiseOptions || _profile.SupportsDynamicTradeOptions)
            && !options.IncludeSales && !options.IncludeSalesReturn
            && !options.IncludePurchase && !options.IncludePurchaseReturn)
            throw new InvalidOperationException(
                "Select at least one entry type (Sale, Sales Return, Purchase, or Purchase Return).");
        // Sale-type reports need Sale, Sales Return or both; purchase-type reports need the
        // purchase pair.
        if (_profile.SupportsSaleEntryTypes && !options.IncludeSales && !options.IncludeSalesReturn)
            throw new InvalidOperationException("Select Sale, Sales Return, or both.");
        if (_profile.SupportsPurchaseEntryTypes && !options.IncludePurchase && !options.IncludePurchaseReturn)
            throw new InvalidOperationException("Select Purchase, Purchase Return, or both.");
        // The GST flags are always true when the profile lacks GST sections, so this check can
        // fail only when the boxes are shown and all are cleared.
        if (_profile.SupportsGstSupplySections && !options.IncludeGstB2B && !options.IncludeGstB2C && !options.IncludeGstCdn)
            throw new InvalidOperationException("Select at least one GST section: B2B, B2C (B2CS), or CDNR.");
        return options;
    }

    /// <summary>
    /// The report key must match one of the five names exactly, including case.
    /// </summary>
    private static bool IsFinancialStatementReport(string reportKey) =>
        reportKey is "TrialBalance" or "TradingAccount" or "ProfitLoss" or "BalanceSheet" or "AccountHeadYearComparison";

    /// <summary>
    /// On success the time part is removed. On failure a warning naming the field is shown, the
    /// date is set to today and false is returned; callers then throw, so the user sees two message
    /// boxes.
    /// </summary>
    private static bool TryParseRequiredDate(string? text, string label, out DateTime date)
    {
        if (DateEntryService.TryParse(text, out date, out _))
        {
            date = date.Date;
            return true;
        }

        MessageBox.Show(
            $"{label} is not valid.\nUse dd/mm/yyyy, dd-mm-yyyy, dd.mm.yyyy, or compact forms like 0104 / 010426 / 01042026.",
            "Date",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        date = DateTime.Today;
        return false;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        // Only InvalidOperationException is caught, so any other exception from building the
        // options propagates.
        ReportRunOptions options;
        try
        {
            options = BuildOptions();
        }
        catch (InvalidOperationException ex)
        {
            // Every validation message is shown here. Date errors have also warned inside
            // TryParseRequiredDate.
            MessageBox.Show(ex.Message, _profile.SupportsComparisonOptions ? "Comparison options" : "Report options",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Company-level stock-sales settings and the column settings are saved only after the
        // options pass every check. RunRequested is raised last with the same options object.
        if (_profile.SupportsStockSalesStatementOptions)
            StockSalesPanel.SaveCompanySettings();
        ReportColumnSettingsService.Save(options);
        RunRequested?.Invoke(this, options);
    }

    private void ExportAllSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The current screen is saved first so the exported file includes it; cancelling the
            // dialog afterwards still leaves that save in place.
            ReportColumnSettingsService.Save(BuildOptions());
            var dialog = new SaveFileDialog
            {
                Filter = "Report Settings (*.json)|*.json",
                FileName = "ObtaVex_Report_Settings.json"
            };
            if (dialog.ShowDialog() != true)
                return;
            // This exports every saved report's settings, not just the current report.
            ReportColumnSettingsService.ExportAllSettings(dialog.FileName);
            MessageBox.Show(
                "All saved report settings exported.\n\nCopy this file to another client and use Import Settings on any report screen.\n\n" + dialog.FileName,
                "Export All Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure, including a validation failure in BuildOptions, is shown as "Export
            // failed" with the exception message.
            MessageBox.Show("Export failed: " + ex.Message, "Export All Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The current screen is saved before the export, so the file reflects what is shown
            // now.
            ReportColumnSettingsService.Save(BuildOptions());
            var dialog = new SaveFileDialog
            {
                Filter = "Report Settings (*.json)|*.json",
                FileName = $"Report_{_reportKey}_Settings.json"
            };
            if (dialog.ShowDialog() != true)
                return;
            // Only the settings for the current report key are written to the chosen file.
            ReportColumnSettingsService.ExportSettings(_reportKey, dialog.FileName);
            MessageBox.Show(
                "Settings exported.\n\nShare this file with other clients and use Import Settings to apply the same columns and filters.\n\n" + dialog.FileName,
                "Export Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Export Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Report Settings (*.json)|*.json"
            };
            if (dialog.ShowDialog() != true)
                return;
            // The returned count is the number of report settings the service says it imported.
            var count = ReportColumnSettingsService.ImportSettings(dialog.FileName);
            // The screen is reloaded from the catalog for the current key so that its controls
            // show the imported values instead of the old ones.
            LoadOptions(ReportOptionsCatalog.LoadForReport(_reportKey), false);
            MessageBox.Show(
                $"Imported {count} report setting(s).\n\nCurrent screen reloaded from saved configuration.",
                "Import Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Import failed: " + ex.Message, "Import Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
