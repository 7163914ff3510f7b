/*
 * Configures the report options view's filter pickers and its statement-cycle controls. Each
 * picker is set up only when the report profile allows it, with a caption, dialog title, column
 * set, theme, a loader delegate and a key string. The statement-cycle combo is filled on first use
 * from active company divisions. Choosing a cycle day narrows the division picker to matching
 * divisions, then writes a statement period into the from/to date boxes. EnsureStatementCycleCombo
 * must run before _allDivisions is read, and the valuation combos get their item lists and default
 * selections in one step.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports
{
    public partial class ReportOptionsView : UserControl
    {
        private void ConfigureFilterPickers()
        {
            // Resolved once and captured by every loader delegate below, so each delegate reaches
            // the database through the same manager instance.
            var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();

            // One picker serves two roles: for the CashBankBook report it lists cash and bank
            // accounts under the caption "Account", and for every other party-scoped report it
            // lists parties.
            if (_profile.SupportsPartyScope)
            {
                bool isCashBankBook = _reportKey == "CashBankBook";
                PartyPick.Configure(
                    isCashBankBook ? "Account" : "Party",
                    isCashBankBook ? "Select Cash / Bank Account" : "Select Party",
                    ObtaVex.Services.MasterSelectionService.GetPartyColumns(),
                    _themeService,
                    () =>
                    {
                        // Each time the delegate runs it opens its own master context and disposes
                        // it when the delegate returns, so no context outlives a single load.
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        if (!isCashBankBook)
                            return ReportFilterPickerService.LoadParties(mc);

                        // The account list depends on the active financial year. Ledger ids are
                        // read from the year context between the resolved start and end dates and
                        // passed to GetCashAndBankAccounts together with the master context.
                        var fyScope = FinancialYearReportScope.Resolve(databaseManager);
                        using var yc = databaseManager.GetActiveYearContext();
                        var accountLedgerIds = CashBankAccountHelper.GetVoucherDestinationIds(
                            yc, fyScope.FyStartDate, fyScope.FyEndDate);
                        // GetService, unlike GetRequiredService, returns null when the service is
                        // not registered, so the helper can receive null here. Cast<object> turns
                        // the typed accounts into the object list the loader returns.
                        return CashBankAccountHelper
                            .GetCashAndBankAccounts(mc, App.Services.GetService<ISystemLedgerAccountService>(), accountLedgerIds)
                            .Cast<object>()
                            .ToList();
                    },
                    "ReportFilter_Party");
                // Applies only to the cash/bank variant. The text shown for an empty selection
                // says that all cash and bank accounts are included.
                if (isCashBankBook)
                    PartyPick.EmptyDisplayText = "(none — all cash/bank accounts)";
            }

            // Every remaining picker follows the same pattern: a profile flag gates it, a fresh
            // master context is opened for each load, and a distinct key string is passed.
            if (_profile.SupportsProductFilter)
                ProductPick.Configure(
                    "Product",
                    "Select Product",
                    ObtaVex.Services.MasterSelectionService.GetProductColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadProducts(mc);
                    },
                    "ReportFilter_Product");

            if (_profile.SupportsCompanyFilter)
                CompanyPick.Configure(
                    "Division",
                    "Select Company Division",
                    ObtaVex.Services.MasterSelectionService.GetCompanyDivisionColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadCompanyDivisions(mc);
                    },
                    "ReportFilter_CompanyDivision");

            if (_profile.SupportsSalesmanFilter)
                SalesmanPick.Configure(
                    "Salesman",
                    "Select Salesman",
                    ObtaVex.Services.MasterSelectionService.GetSalesmanColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadSalesmen(mc);
                    },
                    "ReportFilter_Salesman");

            if (_profile.SupportsCityFilter)
                CityPick.Configure(
                    "City",
                    "Select City",
                    ObtaVex.Services.MasterSelectionService.GetCityColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadCities(mc);
                    },
                    "ReportFilter_City");

            if (_profile.SupportsAreaFilter)
                AreaPick.Configure(
                    "Area",
                    "Select Area",
                    ObtaVex.Services.MasterSelectionService.GetAreaColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadAreas(mc);
                    },
                    "ReportFilter_Area");

            if (_profile.SupportsRouteFilter)
                RoutePick.Configure(
                    "Route",
                    "Select Route",
                    ObtaVex.Services.MasterSelectionService.GetRootColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadRoutes(mc);
                    },
                    "ReportFilter_Route");

            if (_profile.SupportsAccountGroupFilter)
                AccountGroupPick.Configure(
                    "Account Head",
                    "Select Account Head",
                    ObtaVex.Services.MasterSelectionService.GetLedgerAccountGroupColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadAccountGroups(mc);
                    },
                    "ReportFilter_AccountGroup");

            if (_profile.SupportsCategoryFilter)
                CategoryPick.Configure(
                    "Category",
                    "Select Category",
                    ObtaVex.Services.MasterSelectionService.GetCategoryColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadCategories(mc);
                    },
                    "ReportFilter_Category");

            if (_profile.SupportsItemGroupFilter)
                ItemGroupPick.Configure(
                    "Item Group",
                    "Select Item Group",
                    ObtaVex.Services.MasterSelectionService.GetItemGroupColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadItemGroups(mc);
                    },
                    "ReportFilter_ItemGroup");

            if (_profile.SupportsItemCategoryFilter)
                ItemCategoryPick.Configure(
                    "Item Category",
                    "Select Item Category",
                    ObtaVex.Services.MasterSelectionService.GetItemCategoryColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadItemCategories(mc);
                    },
                    "ReportFilter_ItemCategory");

            if (_profile.SupportsStateFilter)
                StatePick.Configure(
                    "State",
                    "Select State",
                    ObtaVex.Services.MasterSelectionService.GetStateColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadStates(mc);
                    },
                    "ReportFilter_State");

            if (_profile.SupportsMainCompanyFilter)
                MainCompanyPick.Configure(
                    "Main Company",
                    "Select Main Company",
                    ObtaVex.Services.MasterSelectionService.GetMainCompanyColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadMainCompanies(mc);
                    },
                    "ReportFilter_MainCompany");

            if (_profile.SupportsDoctorFilter)
                DoctorPick.Configure(
                    "Doctor",
                    "Select Doctor",
                    ObtaVex.Services.MasterSelectionService.GetRetailDoctorColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadDoctors(mc);
                    },
                    "ReportFilter_Doctor");

            if (_profile.SupportsHsnFilter)
                HsnPick.Configure(
                    "HSN",
                    "Select HSN",
                    ObtaVex.Services.MasterSelectionService.GetHSNColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadHsns(mc);
                    },
                    "ReportFilter_Hsn");

            if (_profile.SupportsTaxFilter)
                TaxPick.Configure(
                    "Tax",
                    "Select Tax",
                    ObtaVex.Services.MasterSelectionService.GetTaxColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadTaxes(mc);
                    },
                    "ReportFilter_Tax");

            if (_profile.SupportsDrugSaltFilter)
                DrugSaltPick.Configure(
                    "Drug / Salt",
                    "Select Drug / Salt",
                    ObtaVex.Services.MasterSelectionService.GetDrugSaltColumns(),
                    _themeService,
                    () =>
                    {
                        using var mc = ReportFilterPickerService.OpenMaster(databaseManager);
                        return ReportFilterPickerService.LoadDrugSalts(mc);
                    },
                    "ReportFilter_DrugSalt");
        }

        /// <summary>
        /// On stock-sales reports, changing the company in the stock sales panel re-derives the
        /// date range from that panel's suggestion.
        /// </summary>
        private void StockSalesPanel_CompanySelectionChanged(object? sender, EventArgs e)
        {
            ApplyStatementCycleDates();
        }

        private void StatementCycleCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // When stock-sales statement options apply, cycle combo changes are ignored, because
            // dates there come from the stock sales panel instead.
            if (_profile.SupportsStockSalesStatementOptions)
                return;

            // The division filter is applied before the dates, so the period below can be taken
            // from the first of the newly selected divisions.
            ApplyCycleDivisionFilter();
            ApplyStatementCycleDates();
        }

        /// <summary>
        /// Replaces the company picker's selection with all active divisions whose cycle matches
        /// the chosen day, ordered by name. The "All" entry (null day) and a hidden or unsupported
        /// picker leave the selection untouched.
        /// </summary>
        private void ApplyCycleDivisionFilter()
        {
            if (!_profile.SupportsCompanyFilter || CompanyPick.Visibility != Visibility.Visible)
                return;

            var cycleDay = GetSelectedStatementCycleDay();
            if (!cycleDay.HasValue)
                return;

            var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            using var mc = databaseManager.GetMasterContext();
            // The IsActive filter runs in the database; after AsEnumerable, MatchesCycleDay,
            // ordering and projection run in memory.
            var matches = mc.CompanyDivisions
                .AsNoTracking()
                .Where(d => d.IsActive)
                .AsEnumerable()
                .Where(d => StatementCycleService.MatchesCycleDay(d, cycleDay.Value))
                .OrderBy(d => d.Name)
                .Select(d => new { d.Id, d.Name })
                .ToList();

            // Ids and (Id, Name) pairs come from the same ordered list, so they line up. When no
            // division matches, both sequences are empty.
            CompanyPick.SetSelection(matches.Select(d => d.Id), matches.Select(d => (d.Id, d.Name)));
        }

        /// <summary>
        /// Fills the from/to date boxes from whichever statement source the profile supports.
        /// Profiles without a date range, or with no period found, keep their current dates.
        /// </summary>
        private void ApplyStatementCycleDates()
        {
            if (!_profile.SupportsDateRange)
                return;

            (DateTime From, DateTime To)? range = null;

            // Stock-sales options take precedence over the generic statement cycle when a profile
            // supports both.
            if (_profile.SupportsStockSalesStatementOptions)
                range = StockSalesPanel.GetSuggestedDateRange();
            else if (_profile.SupportsStatementCycle)
                range = GetGenericStatementDateRange();

            // A null range leaves the existing date text unchanged rather than clearing it.
            if (range == null)
                return;

            FromDateText.Text = DateEntryService.ToDisplayString(range.Value.From);
            ToDateText.Text = DateEntryService.ToDisplayString(range.Value.To);
        }

        /// <summary>
        /// Picks one division and returns its statement period. The first selected id in the
        /// company picker wins. Without one, the first active division by name matching the cycle
        /// day is used. For example, with the picker empty, day 15 selected and divisions Alpha
        /// (10), Beta (15) and Gamma (15), Beta is chosen.
        /// </summary>
        private (DateTime From, DateTime To)? GetGenericStatementDateRange()
        {
            // The day is read before the combo is filled, so on a first call with an empty combo
            // it is null and only the picker selection can supply a division.
            var cycleDay = GetSelectedStatementCycleDay();
            EnsureStatementCycleCombo();

            CompanyDivision? division = null;
            if (_profile.SupportsCompanyFilter && CompanyPick.SelectedIds.Count > 0)
            {
                int divId = CompanyPick.SelectedIds.First();
                // A selected id missing from _allDivisions, which holds only active divisions,
                // yields null and falls through to the cycle-day lookup.
                division = _allDivisions.FirstOrDefault(d => d.Id == divId);
            }

            if (division == null && cycleDay.HasValue)
            {
                int day = cycleDay.Value;
                division = _allDivisions.FirstOrDefault(d => StatementCycleService.MatchesCycleDay(d, day));
            }

            // With neither a selected division nor a matching cycle, the result is null, and
            // callers then leave the dates alone.
            return division != null
                ? StatementCycleService.GetReportStatementPeriod(division)
                : null;
        }

        /// <summary>
        /// Loads active divisions and their cycle days on first use. A non-empty combo is treated
        /// as already loaded, so _allDivisions, _distinctCycleDays and the items are filled
        /// together.
        /// </summary>
        private void EnsureStatementCycleCombo()
        {
            if (StatementCycleCombo.Items.Count > 0)
                return;

            var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            using var mc = databaseManager.GetMasterContext();
            _allDivisions = mc.CompanyDivisions
                .AsNoTracking()
                .Where(d => d.IsActive)
                .OrderBy(d => d.Name)
                .ToList();
            // Each division's Cycle is normalized to a day, duplicates are dropped and the days
            // are sorted. Divisions normalizing to 5, 15 and 5 give the entries All, Day 5 and Day
            // 15.
            _distinctCycleDays = _allDivisions
                .Select(d => StatementCycleService.NormalizeCycleDay(d.Cycle))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            StatementCycleCombo.Items.Clear();
            // "All" carries a null day. ApplyCycleDivisionFilter treats it as no filter, and
            // GetGenericStatementDateRange treats it as no cycle fallback.
            StatementCycleCombo.Items.Add(new CycleComboItem(null, "All"));
            foreach (var day in _distinctCycleDays)
                StatementCycleCombo.Items.Add(new CycleComboItem(day, $"Day {day}"));
            // Selecting index 0 starts the combo on "All".
            StatementCycleCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null both for "All" and when nothing is selected, including while the combo is
        /// still empty.
        /// </summary>
        private int? GetSelectedStatementCycleDay() =>
            (StatementCycleCombo.SelectedItem as CycleComboItem)?.Day;

        /// <summary>
        /// Selects the entry whose day equals cycleDay, filling the combo first if needed. A null
        /// argument matches "All", since null equals null on int?.
        /// </summary>
        private void SetStatementCycleSelection(int? cycleDay)
        {
            EnsureStatementCycleCombo();
            foreach (CycleComboItem item in StatementCycleCombo.Items)
            {
                if (item.Day == cycleDay)
                {
                    StatementCycleCombo.SelectedItem = item;
                    return;
                }
            }

            // A day with no matching entry, such as one no active division uses, falls back to
            // "All".
            StatementCycleCombo.SelectedIndex = 0;
        }

        private void PopulateValuationCombos()
        {
            // Both basis combos list every ReportValuationBasis value. Sales default to SaleRate
            // and stock defaults to Npr.
            SaleValueBasisCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();
            StockValueBasisCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();
            SaleValueBasisCombo.SelectedItem = ReportValuationBasis.SaleRate;
            StockValueBasisCombo.SelectedItem = ReportValuationBasis.Npr;

            // The display and value paths name properties of the anonymous items built below: each
            // entry's first tuple item becomes Value and its second becomes Label.
            SaleAmountModeCombo.DisplayMemberPath = "Label";
            SaleAmountModeCombo.SelectedValuePath = "Value";
            SaleAmountModeCombo.ItemsSource = StockSaleValueModeLabels.All
                .Select(x => new { Value = x.Item1, Label = x.Item2 })
                .ToList();
            // The selection is matched against Value, so PtrLessDisc is selected only if
            // StockSaleValueModeLabels.All contains an entry whose first item equals it.
            SaleAmountModeCombo.SelectedValue = StockSaleValueMode.PtrLessDisc;
        }
    }
}
