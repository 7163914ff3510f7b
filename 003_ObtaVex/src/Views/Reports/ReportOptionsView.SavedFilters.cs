/*
 * Restores a saved set of report filter choices into this view's picker controls. It opens a
 * master database context and checks each filter kind that the current report profile supports.
 * For each one, it loads the names for the saved IDs and passes the IDs and the id/name pairs to
 * the matching picker. For the CashBankBook report, saved parties are first narrowed to cash and
 * bank accounts that have activity in the active financial year. If anything throws, every picker
 * this method fills is cleared and the exception is swallowed.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using WpfMessageBox = System.Windows.MessageBox;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    /// <summary>
    /// Reads the current report's `_profile` flags and `_reportKey`, and takes the saved state from
    /// `options`. Each picker gets its IDs from `options` in order, so a failure partway leaves
    /// earlier pickers set until the catch clears them.
    /// </summary>
    private void ApplySavedFilterSelections(ReportRunOptions options)
    {
        try
        {
            // `GetRequiredService` throws when no `IDatabaseManager` is registered, and that
            // exception ends in the catch below like any lookup failure.
            var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            // The context is disposed when the method exits. Every query below calls `ToList`
            // before that happens, so none of them runs on a disposed context.
            using var master = databaseManager.GetMasterContext();

            if (_profile.SupportsPartyScope)
            {
                // A multi-select list takes priority. If it is empty, a single positive
                // `Filter.PartyId` is used instead. For example, `PartyIds` [] with `PartyId` 7
                // gives [7], while `PartyId` null or 0 gives an empty list.
                var partyIds = options.PartyIds.Count > 0
                    ? options.PartyIds
                    : options.Filter.PartyId is > 0 ? new List<int> { options.Filter.PartyId!.Value } : new List<int>();
                // Only this report key filters parties against cash and bank accounts. Every other
                // report shows the saved parties as they are.
                if (_reportKey == "CashBankBook")
                {
                    var fy = FinancialYearReportScope.Resolve(databaseManager);
                    using var yearContext = databaseManager.GetActiveYearContext();
                    // These IDs come from vouchers dated within the active financial year's start
                    // and end dates. They feed the cash/bank lookup below.
                    var destinationIds = CashBankAccountHelper.GetVoucherDestinationIds(yearContext, fy.FyStartDate, fy.FyEndDate);
                    var cashBankIds = CashBankAccountHelper.GetCashAndBankPartyIds(master,
                        App.Services.GetService<ISystemLedgerAccountService>(), destinationIds);
                    // Keeps the saved order and drops non-cash/bank IDs. For example, saved [3, 9,
                    // 12] against cash/bank {9, 12, 20} gives [9, 12].
                    partyIds = partyIds.Where(cashBankIds.Contains).ToList();

                    // Saved report options can retain stale cash/bank selections. A selection with
                    // no posting activity and no opening balance in the active year is semantically
                    // empty, so it is cleared rather than leaving the user with "NO DATA".
                    if (partyIds.Count > 0
                        && !yearContext.LedgerPostings.AsNoTracking().Any(p =>
                            p.PartyId.HasValue && partyIds.Contains(p.PartyId.Value)
                            && p.PostingDate >= fy.FyStartDate && p.PostingDate <= fy.FyEndDate)
                        && !yearContext.LedgerOpeningBalances.AsNoTracking()
                            .Any(o => partyIds.Contains(o.PartyId) && o.OpeningAmount != 0m))
                    {
                        // The check applies to the set as a whole. If any remaining account has a
                        // posting in range or a nonzero opening amount, the whole list is kept,
                        // including accounts that are themselves inactive.
                        partyIds = new List<int>();
                    }
                }

                // The query filters with `Contains` and projects to an anonymous type. `ToList`
                // runs it, and the tuple conversion happens in memory afterwards. IDs that no
                // longer exist return no name, but the full ID list is still passed, so the IDs
                // and names can differ in count.
                var parties = master.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.Name })
                    .ToList()
                    .Select(p => (p.Id, p.Name));
                PartyPick.SetSelection(partyIds, parties);
            }
            // From here through item categories, the lookup runs even when the saved list is
            // empty. The picker then receives an empty selection, which replaces whatever it held.
            if (_profile.SupportsProductFilter)
            {
                var products = master.Products.AsNoTracking().Where(p => options.ProductIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.ItemName }).ToList().Select(p => (p.Id, p.ItemName));
                ProductPick.SetSelection(options.ProductIds, products);
            }
            if (_profile.SupportsCompanyFilter)
            {
                var companies = master.CompanyDivisions.AsNoTracking().Where(d => options.CompanyIds.Contains(d.Id))
                    .Select(d => new { d.Id, d.Name }).ToList().Select(d => (d.Id, d.Name));
                CompanyPick.SetSelection(options.CompanyIds, companies);
            }
            if (_profile.SupportsSalesmanFilter)
            {
                var salesmen = master.Salesmen.AsNoTracking().Where(s => options.SalesmanIds.Contains(s.Id))
                    .Select(s => new { s.Id, s.Name }).ToList().Select(s => (s.Id, s.Name));
                SalesmanPick.SetSelection(options.SalesmanIds, salesmen);
            }
            if (_profile.SupportsCityFilter)
            {
                var cities = master.Cities.AsNoTracking().Where(c => options.CityIds.Contains(c.Id))
                    .Select(c => new { c.Id, c.Name }).ToList().Select(c => (c.Id, c.Name));
                CityPick.SetSelection(options.CityIds, cities);
            }
            if (_profile.SupportsAreaFilter)
            {
                var areas = master.Areas.AsNoTracking().Where(a => options.AreaIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.Name }).ToList().Select(a => (a.Id, a.Name));
                AreaPick.SetSelection(options.AreaIds, areas);
            }
            if (_profile.SupportsRouteFilter)
            {
                // The route picker is filled from the `Roots` table and `RootIds`.
                var routes = master.Roots.AsNoTracking().Where(r => options.RootIds.Contains(r.Id))
                    .Select(r => new { r.Id, r.Name }).ToList().Select(r => (r.Id, r.Name));
                RoutePick.SetSelection(options.RootIds, routes);
            }
            if (_profile.SupportsAccountGroupFilter)
            {
                var accountGroups = master.LedgerAccountGroups.AsNoTracking().Where(g => options.AccountGroupIds.Contains(g.Id))
                    .Select(g => new { g.Id, g.Name }).ToList().Select(g => (g.Id, g.Name));
                AccountGroupPick.SetSelection(options.AccountGroupIds, accountGroups);
            }
            if (_profile.SupportsCategoryFilter)
            {
                var categories = master.Categories.AsNoTracking().Where(c => options.CategoryIds.Contains(c.Id))
                    .Select(c => new { c.Id, c.Name }).ToList().Select(c => (c.Id, c.Name));
                CategoryPick.SetSelection(options.CategoryIds, categories);
            }
            if (_profile.SupportsItemGroupFilter)
            {
                var itemGroups = master.ItemGroups.AsNoTracking().Where(g => options.ItemGroupIds.Contains(g.Id))
                    .Select(g => new { g.Id, g.Name }).ToList().Select(g => (g.Id, g.Name));
                ItemGroupPick.SetSelection(options.ItemGroupIds, itemGroups);
            }
            if (_profile.SupportsItemCategoryFilter)
            {
                var itemCategories = master.ItemCategories.AsNoTracking().Where(c => options.ItemCategoryIds.Contains(c.Id))
                    .Select(c => new { c.Id, c.Name }).ToList().Select(c => (c.Id, c.Name));
                ItemCategoryPick.SetSelection(options.ItemCategoryIds, itemCategories);
            }
            // From states onward, a filter is applied only when saved IDs exist. With an empty
            // list, the picker keeps its current selection instead of being reset.
            if (_profile.SupportsStateFilter && options.StateIds.Count > 0)
            {
                var states = master.States.AsNoTracking().Where(s => options.StateIds.Contains(s.Id))
                    .Select(s => new { s.Id, s.Name }).ToList().Select(s => (s.Id, s.Name));
                StatePick.SetSelection(options.StateIds, states);
            }
            if (_profile.SupportsMainCompanyFilter && options.MainCompanyIds.Count > 0)
            {
                var mainCompanies = master.MainCompanies.AsNoTracking().Where(c => options.MainCompanyIds.Contains(c.Id))
                    .Select(c => new { c.Id, c.Name }).ToList().Select(c => (c.Id, c.Name));
                MainCompanyPick.SetSelection(options.MainCompanyIds, mainCompanies);
            }
            if (_profile.SupportsDoctorFilter && options.DoctorIds.Count > 0)
            {
                var doctors = master.RetailDoctors.AsNoTracking().Where(d => options.DoctorIds.Contains(d.Id))
                    .Select(d => new { d.Id, d.Name }).ToList().Select(d => (d.Id, d.Name));
                DoctorPick.SetSelection(options.DoctorIds, doctors);
            }
            if (_profile.SupportsHsnFilter && options.HsnIds.Count > 0)
            {
                // HSN entries are shown by `Code` rather than a name field.
                var hsns = master.HSNs.AsNoTracking().Where(h => options.HsnIds.Contains(h.Id))
                    .Select(h => new { h.Id, h.Code }).ToList().Select(h => (h.Id, h.Code));
                HsnPick.SetSelection(options.HsnIds, hsns);
            }
            if (_profile.SupportsTaxFilter && options.TaxIds.Count > 0)
            {
                var taxes = master.Taxes.AsNoTracking().Where(t => options.TaxIds.Contains(t.Id))
                    .Select(t => new { t.Id, t.Name }).ToList().Select(t => (t.Id, t.Name));
                TaxPick.SetSelection(options.TaxIds, taxes);
            }
            if (_profile.SupportsDrugSaltFilter && options.DrugSaltIds.Count > 0)
            {
                var saltsAvail = master.DrugSalts.AsNoTracking().Where(d => options.DrugSaltIds.Contains(d.Id))
                    .Select(d => new { d.Id, d.Name }).ToList().Select(d => (d.Id, d.Name));
                DrugSaltPick.SetSelection(options.DrugSaltIds, saltsAvail);
            }
        }
        catch
        {
            // This runs for any exception from any step above. It resets all seventeen pickers,
            // including those already filled before the failure, so the view shows no saved
            // selection rather than a partial one. No message is shown.
            PartyPick.ClearSelection();
            ProductPick.ClearSelection();
            CompanyPick.ClearSelection();
            SalesmanPick.ClearSelection();
            CityPick.ClearSelection();
            AreaPick.ClearSelection();
            RoutePick.ClearSelection();
            AccountGroupPick.ClearSelection();
            CategoryPick.ClearSelection();
            ItemGroupPick.ClearSelection();
            ItemCategoryPick.ClearSelection();
            StatePick.ClearSelection();
            MainCompanyPick.ClearSelection();
            DoctorPick.ClearSelection();
            HsnPick.ClearSelection();
            TaxPick.ClearSelection();
            DrugSaltPick.ClearSelection();
        }
    }
}
