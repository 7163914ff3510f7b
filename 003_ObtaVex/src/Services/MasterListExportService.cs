/*
 * Turns master-data tables into flat ReportDisplayRow lists for master-list reports, picked by a
 * report key. LoadAsync copies the caller's run options into a MasterListExportOptions and
 * dispatches on the key. Document series are read from the active year context; financial years
 * and every other master list are read from the master context. Each loader builds a no-tracking
 * query, adds the ActiveOnly and id filters only where they are set, sorts, and materializes the
 * rows. It then maps each entity in memory through the shared Text, Active, YesNo and label
 * helpers. No state is kept between calls except the injected database manager, and each load
 * opens and disposes its own context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Holds only the database manager, so concurrent loads never share a context: each loader path
/// opens a fresh one and disposes it before returning.
/// </summary>
public sealed class MasterListExportService
{
    /// <summary>
    /// Supplies both the master context and the active year context; assigned once in the
    /// constructor and never replaced.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// Rejects a null manager up front, so later loads can call it without checking.
    /// </summary>
    public MasterListExportService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Public entry that keeps the caller's kind, by delegating to the private overload with
    /// copyKind set to true.
    /// </summary>
    public static MasterListExportOptions FromRunOptions(
        ReportRunOptions runOptions,
        MasterListExportKind kind)
    {
        return FromRunOptions(runOptions, kind, true);
    }

    /// <summary>
    /// Only the two year-related keys are handled here. Any other key, including an unknown one,
    /// goes to LoadMasterAsync, which throws InvalidOperationException if the key matches none of
    /// its cases. Keys are compared as exact, case-sensitive strings.
    /// </summary>
    public async Task<IReadOnlyList<ReportDisplayRow>> LoadAsync(
        string reportKey,
        ReportRunOptions runOptions)
    {
        // Because copyKind is false, the Party argument is discarded and Kind ends up as the
        // enum's default value; none of the loaders here read Kind.
        var options = FromRunOptions(runOptions, MasterListExportKind.Party, copyKind: false);

        return reportKey switch
        {
            "DocumentSeriesMasterList" => await LoadDocumentSeriesAsync(options),
            "FinancialYearMasterList" => await LoadFinancialYearsAsync(options),
            _ => await LoadMasterAsync(reportKey, options)
        };
    }

    /// <summary>
    /// Opens one master context for the chosen loader and disposes it when this method returns.
    /// Every arm awaits its loader inside the switch, and each loader materializes with
    /// ToListAsync, so no query runs after the context is gone.
    /// </summary>
    private async Task<IReadOnlyList<ReportDisplayRow>> LoadMasterAsync(
        string reportKey,
        MasterListExportOptions options)
    {
        await using var ctx = _databaseManager.GetMasterContext();

        return reportKey switch
        {
            "PartyMasterList" => await LoadPartiesAsync(ctx, options),
            "LedgerAccountMasterList" => await LoadLedgerAccountsAsync(ctx, options),
            "AccountHeadMasterList" => await LoadAccountHeadsAsync(ctx, options),
            "StateMasterList" => await LoadStatesAsync(ctx, options),
            "CityMasterList" => await LoadCitiesAsync(ctx, options),
            "AreaMasterList" => await LoadAreasAsync(ctx, options),
            "RouteMasterList" => await LoadRoutesAsync(ctx, options),
            "CategoryMasterList" => await LoadCategoriesAsync(ctx, options),
            "SalesmanMasterList" => await LoadSalesmenAsync(ctx, options),
            "EmployeeMasterList" => await LoadEmployeesAsync(ctx, options),
            "RetailPatientMasterList" => await LoadPatientsAsync(ctx, options),
            "RetailDoctorMasterList" => await LoadDoctorsAsync(ctx, options),
            "ProductMasterList" => await LoadProductsAsync(ctx, options),
            "ItemGroupMasterList" => await LoadItemGroupsAsync(ctx, options),
            "ItemCategoryMasterList" => await LoadItemCategoriesAsync(ctx, options),
            "DrugSaltMasterList" => await LoadDrugSaltsAsync(ctx, options),
            "HsnMasterList" => await LoadHsnsAsync(ctx, options),
            "TaxMasterList" => await LoadTaxesAsync(ctx, options),
            "LevyTypeMasterList" => await LoadLeviesAsync(ctx, options),
            "MainCompanyMasterList" => await LoadMainCompaniesAsync(ctx, options),
            "CompanyDivisionMasterList" => await LoadDivisionsAsync(ctx, options),
            _ => throw new InvalidOperationException($"'{reportKey}' is not a master list.")
        };
    }

    /// <summary>
    /// Builds a fresh options object. Every id list passes through Copy, so later edits to the run
    /// options' lists never reach a running export, and a null list becomes an empty one. With
    /// copyKind false, the kind argument is ignored and Kind gets its default.
    /// </summary>
    private static MasterListExportOptions FromRunOptions(
        ReportRunOptions runOptions,
        MasterListExportKind kind,
        bool copyKind)
    {
        return new MasterListExportOptions
        {
            Kind = copyKind ? kind : default(MasterListExportKind),
            ActiveOnly = runOptions.ActiveOnly,
            AccountGroupIds = Copy(runOptions.AccountGroupIds),
            CityIds = Copy(runOptions.CityIds),
            AreaIds = Copy(runOptions.AreaIds),
            RootIds = Copy(runOptions.RootIds),
            CategoryIds = Copy(runOptions.CategoryIds),
            // Company Division uses the shared report Company filter.
            CompanyDivisionIds = Copy(runOptions.CompanyIds),
            ItemGroupIds = Copy(runOptions.ItemGroupIds),
            ItemCategoryIds = Copy(runOptions.ItemCategoryIds),
            StateIds = Copy(runOptions.StateIds),
            MainCompanyIds = Copy(runOptions.MainCompanyIds),
            DoctorIds = Copy(runOptions.DoctorIds),
            HsnIds = Copy(runOptions.HsnIds),
            TaxIds = Copy(runOptions.TaxIds),
            DrugSaltIds = Copy(runOptions.DrugSaltIds),
            SalesmanIds = Copy(runOptions.SalesmanIds)
        };
    }

    /// <summary>
    /// Returns a new list holding the same ids in the same order, or a new empty list for null.
    /// Loaders treat an empty list as "no filter" because every id filter first checks Count &gt;
    /// 0.
    /// </summary>
    private static List<int> Copy(List<int>? ids)
    {
        return ids?.ToList() ?? [];
    }

    /// <summary>
    /// Includes the seven related entities whose names appear in the row, so the in-memory mapping
    /// can read them without further queries. Each set filter narrows the query with AND, while any
    /// id within one list matches. For example, CityIds [3, 5] with every other list empty returns
    /// parties in city 3 or 5 from any state.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadPartiesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Parties
            .AsNoTracking()
            .Include(p => p.LedgerAccountGroup)
            .Include(p => p.City)
            .Include(p => p.State)
            .Include(p => p.Area)
            .Include(p => p.Root)
            .Include(p => p.Category)
            .Include(p => p.Salesman)
            .AsQueryable();

        // Filters are applied only when requested; with ActiveOnly false, inactive parties are
        // returned too.
        if (options.ActiveOnly)
            query = query.Where(p => p.IsActive);

        // The null test comes before .Value, so parties with no ledger group are left out whenever
        // a group filter is set. The same pattern repeats for the other optional foreign keys
        // below.
        if (options.AccountGroupIds.Count > 0)
            query = query.Where(p => p.LedgerAccountGroupId != null &&
                                     options.AccountGroupIds.Contains(p.LedgerAccountGroupId.Value));

        if (options.CityIds.Count > 0)
            query = query.Where(p => p.CityId != null &&
                                     options.CityIds.Contains(p.CityId.Value));

        if (options.StateIds.Count > 0)
            query = query.Where(p => p.StateId != null &&
                                     options.StateIds.Contains(p.StateId.Value));

        if (options.AreaIds.Count > 0)
            query = query.Where(p => p.AreaId != null &&
                                     options.AreaIds.Contains(p.AreaId.Value));

        if (options.RootIds.Count > 0)
            query = query.Where(p => p.RootId != null &&
                                     options.RootIds.Contains(p.RootId.Value));

        if (options.CategoryIds.Count > 0)
            query = query.Where(p => p.CategoryId != null &&
                                     options.CategoryIds.Contains(p.CategoryId.Value));

        if (options.SalesmanIds.Count > 0)
            query = query.Where(p => p.SalesmanId != null &&
                                     options.SalesmanIds.Contains(p.SalesmanId.Value));

        // Sorting by Name runs in the database. Text and FirstNonEmpty run in memory after
        // ToListAsync, so they never need translation to SQL. Phone takes the first non-blank of
        // Phone, Phone1 and Phone2, trimmed: a blank Phone and a Phone1 of " 98 " give "98". Area,
        // route and GSTIN are each written to two properties, so a layout can use either column
        // name.
        return (await query.OrderBy(p => p.Name).ToListAsync()).Select(p => new ReportDisplayRow
        {
            Code = Text(p.Code),
            Name = Text(p.Name),
            AccountGroup = Text(p.LedgerAccountGroup?.Name),
            City = Text(p.City?.Name),
            StateName = Text(p.State?.Name),
            Area = Text(p.Area?.Name),
            AreaName = Text(p.Area?.Name),
            Route = Text(p.Root?.Name),
            RouteName = Text(p.Root?.Name),
            Category = Text(p.Category?.Name),
            SalesmanName = Text(p.Salesman?.Name),
            Phone = FirstNonEmpty(p.Phone, p.Phone1, p.Phone2),
            Mobile = Text(p.Mobile),
            Gstin = Text(p.GSTIN),
            GSTIN = Text(p.GSTIN),
            Status = Active(p.IsActive)
        }).ToList();
    }

    /// <summary>
    /// Reads every system ledger setting, with no filter, to build a map from party id to its role
    /// names. It then lists only parties that have a ledger group whose code is neither "1000" nor
    /// "2000", with the optional active and group filters on top.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadLedgerAccountsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var mappings = await ctx.SystemLedgerAccountSettings
            .AsNoTracking()
            .ToListAsync();

        // GroupBy makes each PartyId appear once, so ToDictionary cannot meet a duplicate key. A
        // party with two settings gets both display names joined by ", ", in the order the
        // settings query returned them.
        var roleLookup = mappings
            .GroupBy(setting => setting.PartyId)
            .ToDictionary(
                group => group.Key,
                group => string.Join(
                    ", ",
                    group.Select(setting => SystemLedgerRoleNames.GetDisplayName(setting.Role))));

        // The fixed group rule is set before the optional filters; its null test drops parties
        // that have no group, and the code checks then leave out the two excluded groups.
        var query = ctx.Parties
            .AsNoTracking()
            .Include(p => p.LedgerAccountGroup)
            .Where(p => p.LedgerAccountGroup != null &&
                        p.LedgerAccountGroup.Code != "1000" &&
                        p.LedgerAccountGroup.Code != "2000")
            .AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(p => p.IsActive);

        if (options.AccountGroupIds.Count > 0)
            query = query.Where(p => p.LedgerAccountGroupId != null &&
                                     options.AccountGroupIds.Contains(p.LedgerAccountGroupId.Value));

        // Materialized separately so that the role lookup, which lives only in memory, is used
        // during the mapping step.
        var rows = await query.OrderBy(p => p.Name).ToListAsync();

        // A party with no setting gets an empty MappedRoles string instead of null, because
        // TryGetValue fails for it.
        return rows.Select(p => new ReportDisplayRow
        {
            Code = Text(p.Code),
            Name = Text(p.Name),
            AccountGroup = Text(p.LedgerAccountGroup?.Name),
            SystemAccount = YesNo(p.IsSystemAccount),
            MappedRoles = roleLookup.TryGetValue(p.Id, out var roles) ? roles : string.Empty,
            Status = Active(p.IsActive)
        }).ToList();
    }

    /// <summary>
    /// Includes ParentGroup only to show its name; a group with no parent gets an empty ParentName,
    /// because Text turns null into "". Nature and PrintMode show their enum member names, while
    /// the statement type goes through StatementLabel.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadAccountHeadsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.LedgerAccountGroups
            .AsNoTracking()
            .Include(g => g.ParentGroup)
            .AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(g => g.IsActive);

        return (await query.OrderBy(g => g.Name).ToListAsync()).Select(g => new ReportDisplayRow
        {
            Code = Text(g.Code),
            Name = Text(g.Name),
            ParentName = Text(g.ParentGroup?.Name),
            NatureName = g.Nature.ToString(),
            StatementName = StatementLabel(g.FinancialStatement),
            PrintAs = g.PrintMode.ToString(),
            Status = Active(g.IsActive)
        }).ToList();
    }

    /// <summary>
    /// Only the ActiveOnly filter applies; GstCode is trimmed like the other text fields.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadStatesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.States.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(s => s.IsActive);

        return (await query.OrderBy(s => s.Name).ToListAsync()).Select(s =>
            new ReportDisplayRow
            {
                Code = Text(s.Code),
                Name = Text(s.Name),
                GstCode = Text(s.GSTCode),
                Status = Active(s.IsActive)
            }).ToList();
    }

    /// <summary>
    /// With StateIds set, cities with no state are left out; the State include supplies StateName.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadCitiesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Cities
            .AsNoTracking()
            .Include(c => c.State)
            .AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(c => c.IsActive);

        if (options.StateIds.Count > 0)
            query = query.Where(c => c.StateId != null &&
                                     options.StateIds.Contains(c.StateId.Value));

        return (await query.OrderBy(c => c.Name).ToListAsync()).Select(c =>
            new ReportDisplayRow
            {
                Code = Text(c.Code),
                Name = Text(c.Name),
                StateName = Text(c.State?.Name),
                Pincode = Text(c.Pincode),
                Status = Active(c.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Areas, routes, categories, item groups, item categories and drug salts all share the
    /// four-field Named mapping.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadAreasAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Areas.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(a => a.IsActive);

        return (await query.OrderBy(a => a.Name).ToListAsync()).Select(a =>
            Named(a.Code, a.Name, a.Description, a.IsActive)).ToList();
    }

    /// <summary>
    /// The route list reads the Roots set; Named fills only code, name, description and status.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadRoutesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Roots.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(r => r.IsActive);

        return (await query.OrderBy(r => r.Name).ToListAsync()).Select(r =>
            Named(r.Code, r.Name, r.Description, r.IsActive)).ToList();
    }

    /// <summary>
    /// Same shape as the area and route lists: an ActiveOnly filter, sorting by Name, and the Named
    /// mapping.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadCategoriesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Categories.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(c => c.IsActive);

        return (await query.OrderBy(c => c.Name).ToListAsync()).Select(c =>
            Named(c.Code, c.Name, c.Description, c.IsActive)).ToList();
    }

    /// <summary>
    /// Salesmen have no id filter here; SalesmanIds is used only by the party and employee lists.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadSalesmenAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Salesmen.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(s => s.IsActive);

        return (await query.OrderBy(s => s.Name).ToListAsync()).Select(s =>
            new ReportDisplayRow
            {
                Code = Text(s.Code),
                Name = Text(s.Name),
                Phone = Text(s.Phone),
                Mobile = Text(s.Mobile),
                Email = Text(s.Email),
                Address = Text(s.Address),
                Status = Active(s.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Loads every salesman's id and name into a dictionary rather than including a navigation. An
    /// employee whose SalesmanId is null, or names a salesman not found, gets an empty
    /// SalesmanName.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadEmployeesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var salesmen = await ctx.Salesmen
            .AsNoTracking()
            .ToDictionaryAsync(s => s.Id, s => s.Name);

        var query = ctx.Employees.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(e => e.IsActive);

        // Employees with no salesman are left out whenever a salesman filter is set.
        if (options.SalesmanIds.Count > 0)
            query = query.Where(e => e.SalesmanId != null &&
                                     options.SalesmanIds.Contains(e.SalesmanId.Value));

        // JoinDate and LeftDate pass through unchanged; only the string fields go through Text.
        return (await query.OrderBy(e => e.Name).ToListAsync()).Select(e => new ReportDisplayRow
        {
            Code = Text(e.Code),
            Name = Text(e.Name),
            Designation = Text(e.Designation),
            Phone = Text(e.Phone),
            SalesmanName = e.SalesmanId is int salesmanId &&
                           salesmen.TryGetValue(salesmanId, out var salesmanName)
                ? Text(salesmanName)
                : string.Empty,
            JoinDate = e.JoinDate,
            LeftDate = e.LeftDate,
            BankName = Text(e.BankName),
            BankAccountNo = Text(e.BankAccountNo),
            BankIfsc = Text(e.BankIfsc),
            Status = Active(e.IsActive)
        }).ToList();
    }

    /// <summary>
    /// Includes DefaultDoctor for its name. Patients with no default doctor are left out when
    /// DoctorIds is set, and otherwise show an empty DoctorName.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadPatientsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.RetailPatients
            .AsNoTracking()
            .Include(p => p.DefaultDoctor)
            .AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(p => p.IsActive);

        if (options.DoctorIds.Count > 0)
            query = query.Where(p => p.DefaultDoctorId != null &&
                                     options.DoctorIds.Contains(p.DefaultDoctorId.Value));

        return (await query.OrderBy(p => p.Name).ToListAsync()).Select(p =>
            new ReportDisplayRow
            {
                Code = Text(p.Code),
                Name = Text(p.Name),
                Mobile = Text(p.Mobile),
                PatientPlace = Text(p.PlaceOrAddress),
                DoctorName = Text(p.DefaultDoctor?.Name),
                Email = Text(p.Email),
                Status = Active(p.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Only code, name, mobile and status are shown for doctors.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadDoctorsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.RetailDoctors.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(d => d.IsActive);

        return (await query.OrderBy(d => d.Name).ToListAsync()).Select(d =>
            new ReportDisplayRow
            {
                Code = Text(d.Code),
                Name = Text(d.Name),
                Mobile = Text(d.Mobile),
                Status = Active(d.IsActive)
            }).ToList();
    }

    /// <summary>
    /// ThenInclude loads the main company through the division so CompanyName can be filled; the
    /// "!" only quiets the nullable warning for that chain. The division filter reads
    /// CompanyDivisionIds, which FromRunOptions fills from the report's company ids.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadProductsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision!)
                .ThenInclude(d => d.MainCompany)
            .Include(p => p.ItemGroup)
            .Include(p => p.ItemCategory)
            .Include(p => p.HSN)
            .Include(p => p.Tax)
            .Include(p => p.DrugSalt)
            .AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(p => p.IsActive);

        if (options.CompanyDivisionIds.Count > 0)
            query = query.Where(p => p.CompanyDivisionId != null &&
                                     options.CompanyDivisionIds.Contains(p.CompanyDivisionId.Value));

        if (options.ItemGroupIds.Count > 0)
            query = query.Where(p => p.ItemGroupId != null &&
                                     options.ItemGroupIds.Contains(p.ItemGroupId.Value));

        if (options.ItemCategoryIds.Count > 0)
            query = query.Where(p => p.ItemCategoryId != null &&
                                     options.ItemCategoryIds.Contains(p.ItemCategoryId.Value));

        if (options.HsnIds.Count > 0)
            query = query.Where(p => p.HSNId != null &&
                                     options.HsnIds.Contains(p.HSNId.Value));

        if (options.TaxIds.Count > 0)
            query = query.Where(p => p.TaxId != null &&
                                     options.TaxIds.Contains(p.TaxId.Value));

        if (options.DrugSaltIds.Count > 0)
            query = query.Where(p => p.DrugSaltId != null &&
                                     options.DrugSaltIds.Contains(p.DrugSaltId.Value));

        // Sorted and named by ItemName, not a Name column. SaleRate is taken from SaleRate1. The
        // HSN code fills both Hsn and HsnCode, and the division name fills both division
        // properties.
        return (await query.OrderBy(p => p.ItemName).ToListAsync()).Select(p =>
            new ReportDisplayRow
            {
                Code = Text(p.Code),
                Name = Text(p.ItemName),
                Packing = Text(p.Pack),
                CompanyName = Text(p.CompanyDivision?.MainCompany?.Name),
                CompanyDivision = Text(p.CompanyDivision?.Name),
                CompanyDivisionName = Text(p.CompanyDivision?.Name),
                ItemGroup = Text(p.ItemGroup?.Name),
                ItemCategory = Text(p.ItemCategory?.Name),
                Hsn = Text(p.HSN?.Code),
                HsnCode = Text(p.HSN?.Code),
                TaxName = Text(p.Tax?.Name),
                DrugSalt = Text(p.DrugSalt?.Name),
                Mrp = p.Mrp,
                SaleRate = p.SaleRate1,
                ClosingQty = p.ClosingQty,
                PrimaryUnit = Text(p.PrimaryUnit),
                SecondaryUnit = Text(p.SecondaryUnit),
                SecondaryConversion = p.SecondaryConversion,
                Status = Active(p.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Item groups follow the shared Named pattern with only the ActiveOnly filter.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadItemGroupsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.ItemGroups.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(g => g.IsActive);

        return (await query.OrderBy(g => g.Name).ToListAsync()).Select(g =>
            Named(g.Code, g.Name, g.Description, g.IsActive)).ToList();
    }

    /// <summary>
    /// Item categories follow the shared Named pattern with only the ActiveOnly filter.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadItemCategoriesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.ItemCategories.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(c => c.IsActive);

        return (await query.OrderBy(c => c.Name).ToListAsync()).Select(c =>
            Named(c.Code, c.Name, c.Description, c.IsActive)).ToList();
    }

    /// <summary>
    /// Drug salts follow the shared Named pattern with only the ActiveOnly filter.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadDrugSaltsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.DrugSalts.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(d => d.IsActive);

        return (await query.OrderBy(d => d.Name).ToListAsync()).Select(d =>
            Named(d.Code, d.Name, d.Description, d.IsActive)).ToList();
    }

    /// <summary>
    /// Sorted by Code, and Name repeats the code, so the row's name column is never blank for an
    /// HSN entry.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadHsnsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.HSNs.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(h => h.IsActive);

        return (await query.OrderBy(h => h.Code).ToListAsync()).Select(h =>
            new ReportDisplayRow
            {
                Code = Text(h.Code),
                Name = Text(h.Code),
                Description = Text(h.Description),
                Status = Active(h.IsActive)
            }).ToList();
    }

    /// <summary>
    /// The tax name fills both Name and TaxName; Rate passes through unchanged as TaxRate.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadTaxesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.Taxes.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(t => t.IsActive);

        return (await query.OrderBy(t => t.Name).ToListAsync()).Select(t =>
            new ReportDisplayRow
            {
                Code = Text(t.Code),
                Name = Text(t.Name),
                TaxName = Text(t.Name),
                TaxRate = t.Rate,
                Status = Active(t.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Each two-way label tests only one enum member. Any Effect other than BeforeGst shows "After
    /// GST", any Sign other than Subtract shows "Add", and any mode other than
    /// PercentOfTaxablePlusGst shows "Fixed amount". The scope goes through LevyScopeLabel.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadLeviesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.LevyTypes.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(l => l.IsActive);

        return (await query.OrderBy(l => l.Name).ToListAsync()).Select(l =>
            new ReportDisplayRow
            {
                Code = Text(l.Code),
                Name = Text(l.Name),
                AppliesTo = LevyScopeLabel(l.AppliesTo),
                EffectName = l.Effect == LevyEffect.BeforeGst ? "Before GST" : "After GST",
                LevySignName = l.Sign == LevySign.Subtract ? "Subtract" : "Add",
                CalculationMode = l.CalculationMode == LevyCalculationMode.PercentOfTaxablePlusGst
                    ? "Percent of taxable + GST"
                    : "Fixed amount",
                GstApplicableText = YesNo(l.GstApplicable),
                DefaultGstRate = l.DefaultGstRate,
                DefaultRate = l.DefaultRate,
                Status = Active(l.IsActive)
            }).ToList();
    }

    /// <summary>
    /// The company name fills both Name and CompanyName; the two discounts pass through as Disc1
    /// and Disc2.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadMainCompaniesAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.MainCompanies.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(c => c.IsActive);

        return (await query.OrderBy(c => c.Name).ToListAsync()).Select(c =>
            new ReportDisplayRow
            {
                Code = Text(c.Code),
                Name = Text(c.Name),
                CompanyName = Text(c.Name),
                Phone = Text(c.Phone),
                Mobile = Text(c.Mobile),
                Email = Text(c.Email),
                Disc1 = c.Discount1,
                Disc2 = c.Discount2,
                Status = Active(c.IsActive)
            }).ToList();
    }

    /// <summary>
    /// MainCompanyId is tested without a null check because it is compared directly as a
    /// non-nullable value.
    /// </summary>
    private static async Task<IReadOnlyList<ReportDisplayRow>> LoadDivisionsAsync(
        MasterDbContext ctx,
        MasterListExportOptions options)
    {
        var query = ctx.CompanyDivisions
            .AsNoTracking()
            .Include(d => d.MainCompany)
            .AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(d => d.IsActive);

        if (options.MainCompanyIds.Count > 0)
            query = query.Where(d => options.MainCompanyIds.Contains(d.MainCompanyId));

        // Cycle shows as its ToString text, and any StatementFrequency other than Weekly shows
        // "Monthly". MultipleEmails fills the single Email column.
        return (await query.OrderBy(d => d.Name).ToListAsync()).Select(d =>
            new ReportDisplayRow
            {
                Code = Text(d.Code),
                Name = Text(d.Name),
                CompanyName = Text(d.MainCompany?.Name),
                CompanyDivision = Text(d.Name),
                ShortName = Text(d.ShortName),
                Phone = Text(d.Phone),
                Mobile = Text(d.Mobile),
                Email = Text(d.MultipleEmails),
                CycleDay = d.Cycle.ToString(),
                Frequency = d.StatementFrequency == StatementFrequency.Weekly ? "Weekly" : "Monthly",
                Rack = Text(d.Rack),
                Shelf = Text(d.Shelf),
                Disc1 = d.Discount1,
                Disc2 = d.Discount2,
                Status = Active(d.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Unlike the other loaders, this one and the financial-year loader take no context argument
    /// and open their own.
    /// </summary>
    private async Task<IReadOnlyList<ReportDisplayRow>> LoadDocumentSeriesAsync(
        MasterListExportOptions options)
    {
        // Document series are stored inside each year database, so the
        // Document Series master lives in the active year context rather
        // than the master context.
        await using var year = _databaseManager.GetActiveYearContext();

        var query = year.DocumentSeries.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(s => s.IsActive);

        // Sorted by document type, then prefix. Prefix fills both Name and Prefix, and
        // StockOnlyText is "Yes" when either stock-only flag is set.
        return (await query.OrderBy(s => s.DocumentType).ThenBy(s => s.Prefix).ToListAsync())
            .Select(s => new ReportDisplayRow
            {
                Name = Text(s.Prefix),
                EntryType = DocumentTypeLabel(s.DocumentType),
                Prefix = Text(s.Prefix),
                Suffix = Text(s.Suffix),
                StartNumber = s.StartNumber,
                PadLength = s.PadLength,
                Frequency = ResetLabel(s.ResetFrequency),
                AccountEffectText = YesNo(s.AccountEffect),
                StockEffectText = YesNo(s.StockEffect),
                RetailSeriesText = YesNo(s.IsRetailSeries),
                StockOnlyText = YesNo(
                    s.SettlesStockOnlyDocuments || s.IsStockOnlyInvoice),
                Status = Active(s.IsActive)
            }).ToList();
    }

    /// <summary>
    /// Uses the master context, like most lists, but is reached directly from LoadAsync instead of
    /// through LoadMasterAsync.
    /// </summary>
    private async Task<IReadOnlyList<ReportDisplayRow>> LoadFinancialYearsAsync(
        MasterListExportOptions options)
    {
        await using var ctx = _databaseManager.GetMasterContext();

        var query = ctx.FinancialYears.AsNoTracking().AsQueryable();

        if (options.ActiveOnly)
            query = query.Where(y => y.IsActive);

        // Sorted by StartDate, so years appear in time order rather than by name. Status is built
        // inline with the same words as Active.
        return (await query.OrderBy(y => y.StartDate).ToListAsync()).Select(y =>
            new ReportDisplayRow
            {
                Name = Text(y.Name),
                StartDate = y.StartDate,
                EndDate = y.EndDate,
                ClosedOn = y.ClosedDate,
                ReadOnlyText = YesNo(y.IsReadOnly),
                Status = y.IsActive ? "Active" : "Inactive"
            }).ToList();
    }

    // --- shared field mapping ---------------------------------------------

    private static ReportDisplayRow Named(
        string code,
        string name,
        string? description,
        bool isActive)
    {
        // Used by the six code-name-description masters. It fills only Code, Name, Description and
        // Status, leaving every other row property at its default.
        return new ReportDisplayRow
        {
            Code = Text(code),
            Name = Text(name),
            Description = Text(description),
            Status = Active(isActive)
        };
    }

    /// <summary>
    /// Any statement type not listed shows its enum member name rather than failing.
    /// </summary>
    private static string StatementLabel(FinancialStatementType statement)
    {
        return statement switch
        {
            FinancialStatementType.BalanceSheet => "Balance Sheet",
            FinancialStatementType.ProfitAndLoss => "Profit & Loss",
            FinancialStatementType.TradingAccount => "Trading Account",
            _ => statement.ToString()
        };
    }

    private static string LevyScopeLabel(LevyDocumentScope scope)
    {
        // Any value other than Sales or Purchase, including one not defined in the enum, shows
        // "Sales and Purchase".
        return scope switch
        {
            LevyDocumentScope.Sales => "Sales",
            LevyDocumentScope.Purchase => "Purchase",
            _ => "Sales and Purchase"
        };
    }

    private static string ResetLabel(SeriesResetFrequency frequency)
    {
        // Any frequency other than Never, CalendarYear or Month falls through to "Financial Year".
        return frequency switch
        {
            SeriesResetFrequency.Never => "Never",
            SeriesResetFrequency.CalendarYear => "Calendar Year",
            SeriesResetFrequency.Month => "Month",
            _ => "Financial Year"
        };
    }

    private static string DocumentTypeLabel(DocumentType type)
    {
        // Any document type not listed shows its enum member name, so new members still print
        // something.
        return type switch
        {
            DocumentType.SalesInvoice => "Sales Invoice",
            DocumentType.PurchaseInvoice => "Purchase Invoice",
            DocumentType.StockEntry => "Stock Entry",
            DocumentType.StockTransfer => "Stock Transfer",
            DocumentType.Receipt => "Receipt",
            DocumentType.Payment => "Payment",
            DocumentType.Journal => "Journal",
            DocumentType.CreditNote => "Credit Note",
            DocumentType.DebitNote => "Debit Note",
            DocumentType.SalesChallan => "Sales Challan",
            DocumentType.PurchaseChallan => "Purchase Challan",
            DocumentType.SalesOrder => "Sales Order",
            DocumentType.PurchaseOrder => "Purchase Order",
            DocumentType.ExpiryReturn => "Expiry Return",
            DocumentType.SelfExpiryWriteOff => "Self Expiry",
            DocumentType.SalesReturnChallan => "Sales Return Challan",
            DocumentType.PurchaseReturnChallan => "Purchase Return Challan",
            DocumentType.AccountCreditNote => "Account Credit Note",
            DocumentType.AccountDebitNote => "Account Debit Note",
            DocumentType.PurchaseExpense => "Purchase Expense",
            DocumentType.SalesQuotation => "Sales Quotation",
            DocumentType.BankDepositSlip => "Bank Deposit Slip",
            DocumentType.AdvanceChequeReceived => "Advance Cheque Received",
            DocumentType.AdvanceChequeGiven => "Advance Cheque Given",
            DocumentType.SchemeClaim => "Scheme Claim",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Shared status wording for every loader that calls it.
    /// </summary>
    private static string Active(bool isActive) => isActive ? "Active" : "Inactive";

    /// <summary>
    /// Shared wording for boolean flags shown as text.
    /// </summary>
    private static string YesNo(bool value) => value ? "Yes" : "No";

    private static string Text(string? value)
    {
        // Null, empty and all-whitespace values become ""; anything else is trimmed, so "  Main
        // Road " becomes "Main Road". Rows therefore never hold null for these strings.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" if every value is
    /// blank or none is passed.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }
}
