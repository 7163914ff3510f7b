/*
 * Loads active master records from the master database context for the report filter pickers.
 * OpenMaster gets that context from the database manager. Each loader runs a no-tracking query
 * limited to rows with IsActive set, sorted by a display field, and materialises the result as a
 * list of objects. Every master type therefore comes back through the same return type. The
 * loaders neither open nor dispose the context, so the caller can pass one context to several
 * loaders and decides when it is released.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>Loads master list values for report filter chips.</summary>
public static class ReportFilterPickerService
{
    /// <summary>
    /// Returns whatever context GetMasterContext supplies. Releasing it is left to the caller,
    /// since no loader here disposes it.
    /// </summary>
    public static MasterDbContext OpenMaster(IDatabaseManager databaseManager) =>
        databaseManager.GetMasterContext();

    /// <summary>
    /// AsNoTracking means the returned entities are not tracked, so changes made to them are not
    /// saved by this context. Cast&lt;object&gt; before ToList runs the query and widens the
    /// element type.
    /// </summary>
    public static IReadOnlyList<object> LoadParties(MasterDbContext master) =>
        master.Parties.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.Name).Cast<object>().ToList();

    /// <summary>
    /// Products sort by ItemName rather than Name.
    /// </summary>
    public static IReadOnlyList<object> LoadProducts(MasterDbContext master) =>
        master.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ItemName).Cast<object>().ToList();

    /// <summary>
    /// Include loads each division's MainCompany in the same query, so that navigation is populated
    /// on the untracked results.
    /// </summary>
    public static IReadOnlyList<object> LoadCompanyDivisions(MasterDbContext master) =>
        master.CompanyDivisions.AsNoTracking()
            .Include(d => d.MainCompany)
            .Where(d => d.IsActive)
            .OrderBy(d => d.Name)
            .Cast<object>()
            .ToList();

    public static IReadOnlyList<object> LoadSalesmen(MasterDbContext master) =>
        master.Salesmen.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadCities(MasterDbContext master) =>
        master.Cities.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadAreas(MasterDbContext master) =>
        master.Areas.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.Name).Cast<object>().ToList();

    /// <summary>
    /// The routes list is read from the Roots set and sorted by Name.
    /// </summary>
    public static IReadOnlyList<object> LoadRoutes(MasterDbContext master) =>
        master.Roots.AsNoTracking().Where(r => r.IsActive).OrderBy(r => r.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadAccountGroups(MasterDbContext master) =>
        master.LedgerAccountGroups.AsNoTracking().Where(g => g.IsActive).OrderBy(g => g.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadCategories(MasterDbContext master) =>
        master.Categories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadItemGroups(MasterDbContext master) =>
        master.ItemGroups.AsNoTracking().Where(g => g.IsActive).OrderBy(g => g.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadItemCategories(MasterDbContext master) =>
        master.ItemCategories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadStates(MasterDbContext master) =>
        master.States.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadMainCompanies(MasterDbContext master) =>
        master.MainCompanies.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadDoctors(MasterDbContext master) =>
        master.RetailDoctors.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name).Cast<object>().ToList();

    /// <summary>
    /// HSN entries sort by Code rather than by a name.
    /// </summary>
    public static IReadOnlyList<object> LoadHsns(MasterDbContext master) =>
        master.HSNs.AsNoTracking().Where(h => h.IsActive).OrderBy(h => h.Code).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadTaxes(MasterDbContext master) =>
        master.Taxes.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.Name).Cast<object>().ToList();

    public static IReadOnlyList<object> LoadDrugSalts(MasterDbContext master) =>
        master.DrugSalts.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name).Cast<object>().ToList();
}
