/*
 * Builds the dashboard by filling one DashboardAnalytics object: counts of master records,
 * rankings for sales, purchases and stock, and financial tiles for GST, ageing, orders, cheques,
 * party balances and registers. Most sections follow the same pattern. An EF Core query ranks or
 * groups rows and takes a top N. A second query then fetches display names for just those IDs, and
 * a row falls back to a "Kind #id" label when no name is found. Each Apply method writes its own
 * set of analytics properties, and both breakdown methods clear ModuleBreakdowns first.
 * VisiblePartyIdsAsync returns the nullable party set that ApplyFinancialBreakdownsAsync takes as
 * restrictedPartyIds, where null means no restriction.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Rebuilds MasterStats and the party and item breakdowns on the given context. Every query is
    /// awaited before the next one starts, which EF Core requires because one DbContext cannot run
    /// two operations at the same time. Running these calls in parallel on the same context would
    /// throw.
    /// </summary>
    public async Task ApplyMasterStatsAsync(ObleviaDbContext dbContext, DashboardAnalytics analytics, CancellationToken cancellationToken = default)
    {
        // This method writes the full-test fields only here, so they always leave it reset to null
        // or zero.
        analytics.FullTestLockReason = null;
        analytics.FullTestBlockers = 0;
        analytics.FullTestNotes = 0;

        // MasterStats is cleared and then appended to in call order. The order of the Add and
        // AddManaged calls below is therefore the order in which the rows are stored.
        analytics.MasterStats.Clear();
        var rows = analytics.MasterStats;
        // Runs one COUNT query per master and stores null as the active figure, so these rows
        // carry a total but no active count. This query does not receive the cancellation token.
        async Task Add<T>(string group, string name, IQueryable<T> query, string? action = null) where T : class =>
            rows.Add(new(group, name, await query.CountAsync(), null, action));

        // One GROUP BY/CASE per master instead of two COUNTs.
        async Task AddManaged(string group, string name, IQueryable<bool> activeFlags, string? action = null)
        {
            // Grouping on a constant key puts every row in one group, so Total and Active come
            // back from a single query. An empty table produces no group, FirstOrDefaultAsync
            // returns null, and the ?? 0 fallbacks store 0/0. For example, 5 rows with 3 active
            // give (5, 3).
            var counts = await activeFlags
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    Total = g.Count(),
                    Active = g.Count(active => active),
                })
                .FirstOrDefaultAsync();
            rows.Add(new DashboardMasterStat(group, name, counts?.Total ?? 0, counts?.Active ?? 0, action));
        }

        // The four location masters are counted with no DeletedAtUtc filter. This differs from
        // Account Heads and Items further down, whose source queries exclude soft-deleted rows.
        await AddManaged("State/City/Area", "States", dbContext.States.Select(x => x.IsActive), ActionCatalog.StateMasterId);
        await AddManaged("State/City/Area", "Districts", dbContext.Districts.Select(x => x.IsActive), ActionCatalog.PartyMasterDistrictId);
        await AddManaged("State/City/Area", "Cities", dbContext.Cities.Select(x => x.IsActive), ActionCatalog.CityMasterId);
        await AddManaged("State/City/Area", "Areas", dbContext.Areas.Select(x => x.IsActive), ActionCatalog.PartyAreaMasterId);
        // Loads only the CityId and AreaId of each non-deleted party. Both the city ranking and
        // the area ranking are then grouped in memory from this one result.
        var partyRows = await dbContext.Parties
            .AsNoTracking()
            .Where(r => r.DeletedAtUtc == null)
            .Select(r => new { r.CityId, r.AreaId })
            .ToListAsync(cancellationToken);
        // Parties with no city are skipped. Groups are ranked by party count and the top 8 are
        // kept. Enumerable.OrderByDescending is stable, so tied counts keep the order in which
        // their groups first appeared.
        var cityCounts = partyRows.Where(r => r.CityId != null)
            .GroupBy(r => r.CityId)
            .Select(r => new { Id = r.Key, Count = r.Count() })
            .OrderByDescending(r => r.Count)
            .Take(8)
            .ToList();
        var areaCounts = partyRows.Where(r => r.AreaId != null)
            .GroupBy(r => r.AreaId)
            .Select(r => new { Id = r.Key, Count = r.Count() })
            .OrderByDescending(r => r.Count)
            .Take(8)
            .ToList();
        // These IDs are nullable, which is why the name lookups below cast r.Id to int? before
        // calling Contains.
        var cityIds = cityCounts.Select(x => x.Id).ToList();
        var areaIds = areaCounts.Select(x => x.Id).ToList();
        // Names are fetched only for the ranked IDs, and deleted cities are excluded. A party that
        // points to a deleted city with Id 17 therefore shows as "City #17".
        var cities = await dbContext.Cities.AsNoTracking()
            .Where(r => r.DeletedAtUtc == null && cityIds.Contains((int?)r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);
        var areas = await dbContext.Areas.AsNoTracking()
            .Where(r => r.DeletedAtUtc == null && areaIds.Contains((int?)r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);
        // x.Id!.Value cannot be null here because null IDs were filtered out above. Counts use N0
        // formatting, so 1234 becomes "1,234" under a culture that groups digits with commas.
        analytics.PartyCityBreakdown = new(
            cityCounts.Select(x => new DashboardRank(cities.GetValueOrDefault(x.Id!.Value, $"City #{x.Id}"), x.Count.ToString("N0"), "PartyMaster")),
            "Cities with party records",
            "City Filter Breakdown");
        analytics.PartyAreaBreakdown = new(
            areaCounts.Select(x => new DashboardRank(areas.GetValueOrDefault(x.Id!.Value, $"Area #{x.Id}"), x.Count.ToString("N0"), "PartyMaster")),
            "Areas with party records",
            "Area Filter Breakdown");
        // Collects the distinct division IDs and group IDs used by non-deleted item categories.
        // These sets limit the two name lookups that follow.
        var divisionIds = await dbContext.ItemCategories
            .AsNoTracking()
            .Where(r => r.DeletedAtUtc == null)
            .Select(r => r.DivisionId)
            .Distinct()
            .ToListAsync(cancellationToken);
        var groupIds = await dbContext.ItemCategories
            .AsNoTracking()
            .Where(r => r.DeletedAtUtc == null)
            .Select(r => r.GroupId)
            .Distinct()
            .ToListAsync(cancellationToken);
        // Division names are looked up with no DeletedAtUtc filter, while group names exclude
        // deleted groups.
        var divisions = await dbContext.CompanyDivisions.AsNoTracking()
            .Where(r => divisionIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);
        var groups = await dbContext.ItemGroups.AsNoTracking()
            .Where(r => r.DeletedAtUtc == null && groupIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);
        // This grouping runs in the database over the category rows themselves, not over the
        // in-memory ID lists. A null DivisionId forms its own group and is looked up as key 0. If
        // that lookup misses, the fallback label renders as "Division #" with nothing after it.
        analytics.ItemDivisionBreakdown = new(
            (await dbContext.ItemCategories
                .AsNoTracking()
                .Where(r => r.DeletedAtUtc == null)
                .GroupBy(r => r.DivisionId)
                .Select(r => new { Id = r.Key, Count = r.Count() })
                .OrderByDescending(r => r.Count)
                .Take(8)
                .ToListAsync(cancellationToken))
                .Select(r => new DashboardRank(divisions.GetValueOrDefault(r.Id ?? 0, $"Division #{r.Id}"), r.Count.ToString("N0"), ActionCatalog.ItemMasterId)),
            "Item-category combinations by division",
            "Division Breakdown");
        analytics.ItemGroupBreakdown = new(
            (await dbContext.ItemCategories
                .AsNoTracking()
                .Where(r => r.DeletedAtUtc == null)
                .GroupBy(r => r.GroupId)
                .Select(r => new { Id = r.Key, Count = r.Count() })
                .OrderByDescending(r => r.Count)
                .Take(8)
                .ToListAsync(cancellationToken))
                .Select(r => new DashboardRank(groups.GetValueOrDefault(r.Id ?? 0, $"Group #{r.Id}"), r.Count.ToString("N0"), ActionCatalog.ItemMasterId)),
            "Item-category combinations by group",
            "Group Breakdown");
        // Only Parties is filtered by DeletedAtUtc among these plain counts; every other Add call
        // counts all rows in its table.
        await Add("Parties", "Parties", dbContext.Parties.Where(x => x.DeletedAtUtc == null), ActionCatalog.PartyMasterId);
        await Add("Divisions", "Divisions", dbContext.CompanyDivisions, ActionCatalog.CompanyMasterDivisionId);
        await Add("Subdivisions", "Subdivisions", dbContext.ItemSubdivisions, ActionCatalog.CompanyMasterSubdivisionId);
        await Add("Groups", "Groups", dbContext.ItemGroups, ActionCatalog.CompanyMasterGroupId);
        await Add("Categories", "Categories", dbContext.ItemCategories, ActionCatalog.CompanyMasterCategoryId);
        // Account Heads and Items use AddManaged on non-deleted rows, so they get both a total and
        // an active count.
        await AddManaged("Account/Tax", "Account Heads", dbContext.AccountHeads.Where(x => x.DeletedAtUtc == null).Select(x => x.IsActive), ActionCatalog.AccountHeadMasterId);
        await Add("Account/Tax", "Ageing buckets", dbContext.OutstandingAgeingBuckets, ActionCatalog.OutstandingAgeingMasterId);
        await Add("Account/Tax", "Tax types", dbContext.TaxTypes, ActionCatalog.TaxTypeMasterId);
        await AddManaged("Items", "Items", dbContext.Items.Where(x => x.DeletedAtUtc == null).Select(x => x.IsActive), ActionCatalog.ItemMasterId);
        await Add("Items", "Packings", dbContext.Packings, ActionCatalog.PackingMasterId);
        await AddManaged("Items", "Manufacturers", dbContext.Manufacturers.Select(x => x.IsActive), ActionCatalog.ManufacturerMasterId);
        await Add("Items", "Batches", dbContext.Batches, ActionCatalog.BatchMasterId);
        await Add("Items", "Custom labels", dbContext.CustomDetails, ActionCatalog.CustomDetailMasterId);
        await Add("Fleet/Ops", "Salesmen", dbContext.Salesmen, ActionCatalog.SalesmanMasterId);
        await Add("Fleet/Inventory", "Godowns", dbContext.Godowns, ActionCatalog.GodownMasterId);
        await Add("Fleet/Inventory", "Transport", dbContext.Messageries, ActionCatalog.TransportCompanyMasterId);
        await Add("Fleet/Inventory", "Government vehicles", dbContext.Vehicles, ActionCatalog.GovernmentVehicleMasterId);
        await Add("Fleet/Inventory", "Personal vehicles", dbContext.EmployeeVehicles, ActionCatalog.PersonalVehicleMasterId);
        await Add("Fleet/Inventory", "Vehicle drivers", dbContext.VehicleDrivers, ActionCatalog.VehicleDriverMasterId);
        await Add("Offers", "Value offers", dbContext.ValueOffers, ActionCatalog.ValueOfferMasterId);
        await Add("Offers", "Free offers", dbContext.FreeOffers, ActionCatalog.FreeOfferMasterId);
        await Add("Payroll", "Payroll ranks", dbContext.SalesmanRanks, ActionCatalog.SalesmanRankMasterId);
        await Add("Payroll", "Transaction names", dbContext.TransactionNames, ActionCatalog.TransactionNameMasterId);
        await Add("Payroll", "Investment types", dbContext.InvestmentForms, ActionCatalog.InvestmentFormMasterId);
        await Add("Payroll", "Form 16 lines", dbContext.Form16Lines, ActionCatalog.Form16LineMasterId);
    }

    /// <summary>
    /// Computes sales, purchase, return, stock-expiry and low-stock breakdowns for one
    /// financial-year window. When no year is selected, the window is derived from today.
    /// </summary>
    public async Task ApplyOperationalBreakdownsAsync(ObleviaDbContext dbContext, CompanyFinancialYear? selectedYear, DashboardAnalytics analytics, CancellationToken cancellationToken = default)
    {
        // Without a selected year, the start is 1 April of the current year once the month is
        // April or later, and 1 April of the previous year before that. For example, a February
        // day maps to the April of the year before.
        var fyStart = selectedYear?.StartDate.Date ?? new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        // end is exclusive. Adding one day to EndDate lets the < end checks include the whole last
        // day. With no selected year, end is one year after fyStart.
        var end = selectedYear?.EndDate.Date.AddDays(1) ?? fyStart.AddYears(1);
        // The fallback label uses the two-digit year of fyStart and the two-digit year of the last
        // included day.
        analytics.FinancialYearLabel = selectedYear?.Label ?? $"FY {fyStart:yy}-{end.AddDays(-1):yy}";
        analytics.ModuleBreakdowns.Clear();

        // bills is an unexecuted query. Each query built on it below becomes its own SQL
        // statement. It filters on deletion and date only, with no status check, unlike the
        // purchase returns below, which require Posted.
        var bills = dbContext.SalesInvoices.Where(r => r.DeletedAtUtc == null && r.InvoiceDate >= fyStart && r.InvoiceDate < end);
        // Ranks parties by their summed NetTotal within the window and keeps the top 8.
        var partySales = await bills.GroupBy(r => r.PartyId)
            .Select(r => new { Id = r.Key, Amount = r.Sum(x => x.NetTotal) })
            .OrderByDescending(r => r.Amount)
            .Take(8)
            .ToListAsync(cancellationToken);
        var partyIds = partySales.Select(r => r.Id).ToList();
        // Names are loaded only for the ranked parties. A party row that cannot be found shows as
        // "Party #id".
        var partyNames = await dbContext.Parties.AsNoTracking()
            .Where(r => partyIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.PartyName, cancellationToken);
        analytics.TopSalesParties = new(
            partySales.Select(r => new DashboardRank(partyNames.GetValueOrDefault(r.Id, $"Party #{r.Id}"), Currency(r.Amount), "PartyWiseSales")),
            "Current financial year net sales",
            "Top Sales Parties");
        // Flattens the lines of every bill in the window, drops lines with no ProductId, sums
        // LineTotal per product and keeps the top 8.
        var itemSales = await bills.SelectMany(r => r.Lines!)
            .Where(r => r.ProductId != null)
            .GroupBy(r => r.ProductId!.Value)
            .Select(r => new { Id = r.Key, Amount = r.Sum(x => x.LineTotal) })
            .OrderByDescending(r => r.Amount)
            .Take(8)
            .ToListAsync(cancellationToken);
        var itemIds = itemSales.Select(r => r.Id).ToList();
        var itemNames = await dbContext.Items.AsNoTracking()
            .Where(r => itemIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.ItemName, cancellationToken);
        analytics.ItemWiseSaleBreakdown = new(
            itemSales.Select(r => new DashboardRank(itemNames.GetValueOrDefault(r.Id, $"Item #{r.Id}"), Currency(r.Amount), "ProductWiseSales")),
            "Current financial year net sales",
            "Item-wise Sale Breakdown");
        // Bills with an unpaid BalanceAmount are ordered by that balance, largest first, and
        // capped at 200. BalanceAmount is used only to filter and order; the value shown is
        // NetTotal.
        var creditBills = await bills.Where(r => r.BalanceAmount > 0)
            .OrderByDescending(r => r.BalanceAmount)
            .Take(200)
            .Select(r => new { r.InvoiceNo, r.InvoiceDate, r.PartyId, r.NetTotal })
            .ToListAsync(cancellationToken);
        var creditPartyIds = creditBills.Select(b => b.PartyId).Distinct().ToList();
        var creditNames = await dbContext.Parties.AsNoTracking()
            .Where(r => creditPartyIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.PartyName, cancellationToken);
        // Age is the whole-day difference between today and the invoice date. An invoice dated 10
        // days ago reads "10d · credit bill".
        var asOf = DateTime.Today;
        analytics.CreditBillDetails = new(
            creditBills.Select(b => Detail(b.InvoiceNo, creditNames.GetValueOrDefault(b.PartyId, $"Party #{b.PartyId}"), Currency(b.NetTotal), $"{(asOf.Date - b.InvoiceDate.Date).Days}d · credit bill", "SalesRegister")),
            "200 largest unpaid bills; aging starts after due date",
            "Credit Bill Details");

        // Purchases use the same fyStart and exclusive end window as sales, with no status filter.
        var purchases = dbContext.PurchaseInvoices.Where(r => r.DeletedAtUtc == null && r.InvoiceDate >= fyStart && r.InvoiceDate < end);
        var purchaseGroups = await purchases.GroupBy(r => r.PartyId)
            .Select(r => new { Id = r.Key, Amount = r.Sum(x => x.NetTotal) })
            .OrderByDescending(r => r.Amount)
            .Take(8)
            .ToListAsync(cancellationToken);
        var purchasePartyIds = purchaseGroups.Select(r => r.Id).ToList();
        var names = await dbContext.Parties.AsNoTracking()
            .Where(r => purchasePartyIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.PartyName, cancellationToken);
        analytics.PurchasePartyBreakdown = new(
            purchaseGroups.Select(r => new DashboardRank(names.GetValueOrDefault(r.Id, $"Party #{r.Id}"), Currency(r.Amount), "PartyWisePurchase")),
            "Current financial year net purchases",
            "Purchase Summary Party Breakdown");
        // Purchase items are ranked by summed quantity rather than amount, and the quantity is
        // shown with N2 formatting.
        var purchaseItems = await purchases.SelectMany(r => r.Lines!)
            .Where(r => r.ProductId != null)
            .GroupBy(r => r.ProductId!.Value)
            .Select(r => new { Id = r.Key, Qty = r.Sum(x => x.Qty) })
            .OrderByDescending(r => r.Qty)
            .Take(8)
            .ToListAsync(cancellationToken);
        var purchaseItemIds = purchaseItems.Select(r => r.Id).ToList();
        var items = await dbContext.Items.AsNoTracking()
            .Where(r => purchaseItemIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.ItemName, cancellationToken);
        analytics.PurchaseItemBreakdown = new(
            purchaseItems.Select(r => new DashboardRank(items.GetValueOrDefault(r.Id, $"Item #{r.Id}"), $"{r.Qty:N2}", "ProductWisePurchase")),
            "Current financial year purchase quantity",
            "Purchase Summary Item Breakdown");
        // Only Posted return notes inside the window are used. They are ordered newest first and
        // capped at 200.
        var purchaseReturns = dbContext.PurchaseReturnNotes
            .Where(r => r.DeletedAtUtc == null && r.Status == PostStatus.Posted && r.NoteDate >= fyStart && r.NoteDate < end);
        var purchaseReturnRows = await purchaseReturns
            .Select(r => new { r.NoteNo, r.NoteDate, r.PartyId, r.NetAmount })
            .OrderByDescending(r => r.NoteDate)
            .Take(200)
            .ToListAsync(cancellationToken);
        var returnPartyIds = purchaseReturnRows.Select(r => r.PartyId).Distinct().ToList();
        var returnNames = await dbContext.Parties.AsNoTracking()
            .Where(r => returnPartyIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, r => r.PartyName, cancellationToken);
        // The subtitle shows the inclusive range by printing end minus one day as the last date.
        analytics.PurchaseReturnDetails = new(
            purchaseReturnRows.Select(r => Detail(r.NoteNo, returnNames.GetValueOrDefault(r.PartyId, $"Party #{r.PartyId}"), Currency(r.NetAmount), r.NoteDate.ToString("dd MMM yyyy"), "PurchaseReturnRegister")),
            $"Posted returns from {fyStart:dd MMM yyyy} to {end.AddDays(-1):dd MMM yyyy}",
            "Posted Purchase Return Details");

        // Batches use an IsDeleted flag instead of DeletedAtUtc.
        var batches = dbContext.Batches.AsNoTracking().Where(b => !b.IsDeleted);
        var nearEnd = asOf.Date.AddDays(30);
        // ExpiredStockBreakdown is set here to an empty list with a fixed subtitle. Expired
        // batches are reported through the near-expiry lists instead.
        analytics.ExpiredStockBreakdown = new([], "No expired balances", "Expired Stock");
        // The database filter keeps batches expiring within 30 days of today, which includes
        // batches that have already expired. A null StockQty counts as 0, and batches with no
        // stock are removed in memory after loading. The rest are sorted soonest first and the top
        // 12 are kept, so expired batches come ahead of near-expiry ones.
        var nearBatches = (await batches.Where(b => b.ExpiryDate != null && b.ExpiryDate <= nearEnd)
            .Select(b => new { b.ProductId, b.BatchNo, b.ExpiryDate, Qty = b.StockQty ?? 0m })
            .ToListAsync(cancellationToken))
            .Where(b => b.Qty > 0m)
            .OrderBy(b => b.ExpiryDate)
            .Take(12)
            .ToList();
        var nearIds = nearBatches.Select(b => b.ProductId).ToList();
        var nearNames = await dbContext.Items.AsNoTracking().Where(i => nearIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.ItemName, cancellationToken);
        // A batch counts as expired only when its expiry is strictly before today. One expiring
        // today is treated as near expiry and gets the "NearExpiry" action.
        analytics.NearExpiryStockBreakdown = new(
            nearBatches.Select(b => new DashboardRank($"{nearNames.GetValueOrDefault(b.ProductId, $"Item #{b.ProductId}")} · {b.BatchNo}", $"{b.ExpiryDate:dd-MMM-yy} · {b.Qty:N2}", b.ExpiryDate < asOf ? "ExpiredStock" : "NearExpiry")),
            "0-30 days and expired",
            "Near-expiry Stock");
        // A batch that expired 5 days ago reads "Expired 5d". One due in 12 days reads "In 12d",
        // and one expiring today reads "In 0d".
        analytics.NearExpiryStockDetails = new(
            nearBatches.Select(b => new DashboardDetailRow($"{nearNames.GetValueOrDefault(b.ProductId, $"Item #{b.ProductId}")}", b.BatchNo ?? "", $"{b.Qty:N2}", b.ExpiryDate < asOf ? $"Expired {(asOf - b.ExpiryDate!.Value.Date).Days}d" : $"In {(b.ExpiryDate!.Value.Date - asOf).Days}d", b.ExpiryDate < asOf ? "ExpiredStock" : "NearExpiry")),
            "Top 12 batches by urgency",
            "Near-expiry Stock Details");
        // Loads the first 200 low-stock rows by Id. The alert ranking below is taken only from
        // these 200 rows.
        var lowStockRows = await dbContext.LowStockRows
            .AsNoTracking()
            .OrderBy(r => r.Id)
            .Take(200)
            .Select(r => new { r.ItemName, r.ClosingQty, r.MinStock })
            .ToListAsync(cancellationToken);
        // Among the loaded rows, the 8 with the lowest ClosingQty are shown, each as closing
        // quantity against minimum.
        analytics.MinStockAlerts = new(
            lowStockRows
                .OrderBy(r => r.ClosingQty)
                .Take(8)
                .Select(p => new DashboardRank(p.ItemName, $"{p.ClosingQty:N2} / min {p.MinStock:N2}", "MinStockAlert")),
            "Latest stock list rows below minimum stock",
            "Minimum Stock Alerts");
        // The details list shows all loaded rows in Id order rather than sorted by quantity.
        analytics.LowStockDetails = new(
            lowStockRows.Select(p => new DashboardDetailRow(p.ItemName, "", $"{p.ClosingQty:N2}", $"min {p.MinStock:N2}", ActionCatalog.MinStockAlertId)),
            "Recent stock list snapshot minimum reached with reorder method",
            "Minimum Stock Alert Details");
    }

    /// <summary>
    /// Builds the financial dashboard: account-head totals, GST balances and registers, orders, the
    /// work queue, receivable ageing, team balances, cheques, party balances by type, credit
    /// adjustment modes, and the sale and purchase registers. When restrictedPartyIds is non-null,
    /// it narrows the customer ageing and the party balance totals; null leaves them unrestricted.
    /// </summary>
    public async Task ApplyFinancialBreakdownsAsync(ObleviaDbContext dbContext, CompanyFinancialYear? selectedYear, HashSet<int>? restrictedPartyIds, DashboardAnalytics analytics, CancellationToken cancellationToken = default)
    {
        // Without a selected year, this method starts the window at a fixed date rather than one
        // derived from today. The end is one year after the start.
        var fyStart = selectedYear?.StartDate.Date ?? new DateTime(2025, 4, 1);
        var end = selectedYear?.EndDate.Date.AddDays(1) ?? fyStart.AddYears(1);
        var day = DateTime.Today;
        // The chart window covers 12 calendar months ending with the current one: chartFrom is the
        // first day of the month 11 months back, and chartEnd is the first day of next month,
        // which is exclusive.
        var month = new DateTime(day.Year, day.Month, 1);
        var chartFrom = month.AddMonths(-11);
        var chartEnd = month.AddMonths(1);
        analytics.ModuleBreakdowns.Clear();

        // Only active, non-deleted account heads are used.
        var accountHeadRows = await dbContext.AccountHeads.AsNoTracking()
            .Where(r => r.DeletedAtUtc == null && r.IsActive)
            .Select(r => new { r.Id, r.Code, r.Name, r.Nature })
            .ToListAsync(cancellationToken);
        var accountHeadIds = accountHeadRows.Select(r => r.Id).ToList();
        // Sums OpeningBalance per account head across active, non-deleted parties in SQL. The
        // result is then regrouped by Id in memory into a dictionary keyed by head Id.
        var accountHeadBalances = (await dbContext.Parties.AsNoTracking()
            .Where(r => r.DeletedAtUtc == null && r.IsActive && r.AccountHeadId != null && accountHeadIds.Contains(r.AccountHeadId.Value))
            .GroupBy(r => r.AccountHeadId!.Value)
            .Select(r => new { Id = r.Key, Balance = r.Sum(x => x.OpeningBalance) })
            .ToListAsync(cancellationToken))
            .GroupBy(r => r.Id)
            .Select(r => new { Id = r.Key, Balance = r.Sum(x => x.Balance) })
            .ToDictionary(r => r.Id, r => r.Balance);
        // A head with no matching parties gets a balance of 0. Heads are ordered by absolute
        // balance, so -500 ranks above 300.
        var accountHeads = accountHeadRows.Select(r => new
        {
            r.Id,
            r.Code,
            r.Name,
            r.Nature,
            Balance = accountHeadBalances.GetValueOrDefault(r.Id, decimal.Zero),
        }).OrderByDescending(x => Math.Abs(x.Balance)).ToList();
        var accountHeadActionId = ActionCatalog.AccountHeadMasterId;
        // "Verified" heads are those with a non-zero balance. Only they appear in the details
        // list, while the nature totals below include every head.
        var verifiedAccountHeads = accountHeads.Where(x => x.Balance != decimal.Zero).ToList();
        var accountHeadNatureTotals = accountHeads.GroupBy(r => r.Nature)
            .Select(r => new { Nature = r.Key, Amount = r.Sum(x => x.Balance) })
            .OrderBy(r => r.Nature)
            .ToList();
        analytics.AccountHeadNatureChart = new(
            accountHeadNatureTotals.Select(r => new DashboardChartPoint(r.Nature.ToString(), r.Amount, accountHeadActionId)),
            "Current account-head balances by nature",
            "Account Head Totals by Nature");
        // The label is "Code · Name", or just Name when the code is blank.
        analytics.AccountHeadBreakdownDetails = new(
            verifiedAccountHeads.Select(r => Detail(string.IsNullOrWhiteSpace(r.Code) ? r.Name : $"{r.Code} · {r.Name}", r.Nature.ToString(), Currency(r.Balance), "Live master · party sum", accountHeadActionId)),
            "Each verified head (₹ not 0); parties use this account-head value",
            "Account Head Value Details");

        // monthFrom and monthTo bound the current month for NetGst when monthWindow is true. The
        // calls below only pass false, so they use the chart window.
        var monthFrom = new DateTime(day.Year, day.Month, 1);
        var monthTo = monthFrom.AddMonths(1);

        // Loads posted notes in the chart window that have a credit head (and, below, a debit
        // head). IsForCustomer marks notes whose head is ServiceChargesForCustomer.
        var accountCredits = await dbContext.DebitCreditNotes
            .Where(n => n.IsPosted && n.CreditTo != null && n.NoteDate >= chartFrom && n.NoteDate < chartEnd)
            .Select(n => new { IsForCustomer = n.CreditTo == CreditNoteHead.ServiceChargesForCustomer, n.NoteDate, n.TotalGSTAmount })
            .ToListAsync(cancellationToken);
        var accountDebits = await dbContext.DebitCreditNotes
            .Where(n => n.IsPosted && n.DebitOf != null && n.NoteDate >= chartFrom && n.NoteDate < chartEnd)
            .Select(n => new { IsForCustomer = n.DebitOf == DebitNoteHead.ServiceChargesForCustomer, n.NoteDate, n.TotalGSTAmount })
            .ToListAsync(cancellationToken);
        // Loads purchase voucher expenses in the chart window with their RCM flag and GST amount.
        var purchaseExpenses = await dbContext.PurchaseVoucherExpenses
            .Where(v => v.VoucherDate >= chartFrom && v.VoucherDate < chartEnd)
            .Select(v => new { v.VoucherDate, v.IsRCM, v.TotalGSTAmount })
            .ToListAsync(cancellationToken);
        // Nets GST from the loaded lists. The output side uses customer-service notes plus GST
        // from RCM vouchers. The input side uses the other notes plus GST from every voucher. For
        // example, on the output side, credits of 100, debits of 40 and RCM voucher GST of 30 give
        // -100 + 40 + 30 = -30.
        decimal NetGst(bool monthWindow, bool outputSide)
        {
            bool InWindow(DateTime date) => monthWindow ? date >= monthFrom && date < monthTo : date >= chartFrom && date < chartEnd;
            var credit = accountCredits.Where(n => n.IsForCustomer == outputSide && InWindow(n.NoteDate)).Sum(n => n.TotalGSTAmount);
            var debit = accountDebits.Where(n => n.IsForCustomer == outputSide && InWindow(n.NoteDate)).Sum(n => n.TotalGSTAmount);
            var voucher = purchaseExpenses.Where(v => InWindow(v.VoucherDate)).ToList();
            var fromExpense = outputSide
                ? voucher.Where(v => v.IsRCM).Sum(v => v.TotalGSTAmount)
                : voucher.Sum(v => v.TotalGSTAmount);
            return -credit + debit + fromExpense;
        }
        // Casting to decimal? lets an empty set sum to null, which becomes 0. Without the cast,
        // the SQL SUM over no rows would return null into a non-nullable decimal.
        var outputInvoiceGst = await dbContext.SalesInvoices
            .Where(r => r.DeletedAtUtc == null && r.Status == PostStatus.Posted && r.InvoiceDate >= chartFrom && r.InvoiceDate < chartEnd)
            .SumAsync(r => (decimal?)r.TotalGST, cancellationToken) ?? decimal.Zero;
        var outputGst = NetGst(false, true) + outputInvoiceGst;
        var inputInvoiceGst = await dbContext.PurchaseInvoices
            .Where(r => r.DeletedAtUtc == null && r.Status == PostStatus.Posted && r.InvoiceDate >= chartFrom && r.InvoiceDate < chartEnd)
            .SumAsync(r => (decimal?)r.TotalGST, cancellationToken) ?? decimal.Zero;
        var inputGst = NetGst(false, false) + inputInvoiceGst;
        // The net position is output minus input, so 1,000 payable against 600 ITC shows ₹400.00.
        analytics.GstBalances = new(
        [
            new("B2C GST payable", Currency(outputGst), ActionCatalog.GstSummaryId),
            new("B2B ITC available", Currency(inputGst), ActionCatalog.GstSummaryId),
            new("Net GST position", Currency(outputGst - inputGst), ActionCatalog.GstSummaryId),
        ], "Posted input and output GST totals", "GST Balances");

        // Loads every SaleGst register row with no date filter. The rate is tax divided by taxable
        // times 100, and rows with zero taxable amount fall into the 0 rate. Tax of 18 on a
        // taxable amount of 100 gives a rate of 18. Rates are exact decimals, so 17.99 and 18.00
        // form separate groups.
        var saleGst = await dbContext.GstRegisterRows
            .AsNoTracking()
            .Where(r => r.DocumentKind == FichaDocumentKind.SaleGst)
            .ToListAsync(cancellationToken);
        var saleTaxRows = saleGst.GroupBy(r => r.TaxableAmount == 0 ? 0m : r.TaxAmount / r.TaxableAmount * 100)
            .Select(r => new { Rate = r.Key, Tax = r.Sum(x => x.TaxAmount) })
            .OrderByDescending(r => r.Tax)
            .Take(8)
            .ToList();
        analytics.SaleGstRegisterBreakdown = new(
            saleTaxRows.Select(r => new DashboardRank($"{r.Rate:N2}%", Currency(r.Tax), "SaleTaxWiseGst")),
            "Distinct persisted tax/taxable rates",
            "Sale GST Register Summary by Tax");
        // Chart labels use N0 while the breakdown uses N2, so two rates such as 17.99 and 18.00
        // can share the chart label "18%".
        analytics.SaleGstRegisterChart = new(
            saleTaxRows.Select(r => new DashboardChartPoint($"{r.Rate:N0}%", r.Tax, "SaleTaxWiseGst")),
            "Persisted Sale GST register",
            "Sale GST Register by Tax");
        var purchaseGst = await dbContext.GstRegisterRows
            .AsNoTracking()
            .Where(r => r.DocumentKind == FichaDocumentKind.PurchaseGst)
            .ToListAsync(cancellationToken);
        // Purchase rates are derived in the same way but feed only a ranking, with no chart.
        var purchaseTaxRows = purchaseGst.GroupBy(r => r.TaxableAmount == 0 ? 0m : r.TaxAmount / r.TaxableAmount * 100)
            .Select(r => new { Rate = r.Key, Tax = r.Sum(x => x.TaxAmount) })
            .OrderByDescending(r => r.Tax)
            .Take(8)
            .ToList();
        analytics.PurchaseGstRegisterBreakdown = new(
            purchaseTaxRows.Select(r => new DashboardRank($"{r.Rate:N2}%", Currency(r.Tax), "PurchaseTaxWiseGst")),
            "Distinct persisted purchase tax/taxable rates",
            "Purchase GST Register Summary by Tax");

        // Unified order book; disputed orders are flagged inline.
        var orderKvp = await dbContext.Orders
            .Where(r => r.DeletedAtUtc == null && r.OrderDate >= fyStart && r.OrderDate < end)
            .Select(r => new { r.PartyId, r.OrderNo, r.OrderDate, r.NetTotal, NeedsReview = r.StockDispute == StockDisputeStatus.Open || r.StockDispute == StockDisputeStatus.NotesReceived })
            .ToListAsync(cancellationToken);
        var orderPartyIds = orderKvp.Select(o => o.PartyId).Distinct().ToList();
        var parties = await dbContext.Parties.AsNoTracking()
            .Where(p => orderPartyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.PartyName, cancellationToken);
        // Descending order on a bool puts true first, so review-flagged orders lead, followed by
        // the newest. Only 8 are shown.
        analytics.SalesOrderBreakdown = new(
            orderKvp.OrderByDescending(r => r.NeedsReview).ThenByDescending(r => r.OrderDate).Take(8)
                .Select(o => new DashboardRank($"{o.OrderNo} · {parties.GetValueOrDefault(o.PartyId, $"Party #{o.PartyId}")}", $"{o.OrderDate:dd-MMM} · {Currency(o.NetTotal)}{(o.NeedsReview ? " · Review" : "")}", "SalesOrder")),
            "Unified (disputed flagged)", "Order Breakdown");
        // The details list uses the same ordering with no cap, so it lists every order in the
        // window.
        analytics.SalesOrderDetails = new(
            orderKvp.OrderByDescending(r => r.NeedsReview).ThenByDescending(r => r.OrderDate)
                .Select(o => Detail(o.OrderNo, parties.GetValueOrDefault(o.PartyId, $"Party #{o.PartyId}"), Currency(o.NetTotal), $"{o.OrderDate:dd MMM}{(o.NeedsReview ? " · Review" : "")}", "SalesOrder")),
            "All open sales orders in current financial year", "Order Details");

        // The work-queue figures come from ComputeMissedAsync. The subtitle reads "Clear" only
        // when NeedsYou is zero.
        var miss = await AnalyticsQueryService.ComputeMissedAsync(dbContext, cancellationToken);
        analytics.CurrentWork = new(
        [
            new("Finalizer skips missed", miss.NotVerified.ToString("N0"), ActionCatalog.SaleVerificationRegisterId),
            new("Owner notes needed", miss.OwnerNotesNeeded.ToString("N0"), ActionCatalog.OwnerNoteRegisterId),
        ], miss.NeedsYou == 0 ? "Clear — nothing outstanding" : $"{miss.NeedsYou:N0} need attention", "Work Queue");

        var asOf = DateTime.Today;
        // Collects active, non-deleted parties with PartyTypeId 1. When a restriction set is
        // given, IntersectWith narrows them to it.
        var customerIds = await dbContext.Parties.AsNoTracking().Where(p => p.DeletedAtUtc == null && p.IsActive && p.PartyTypeId == 1).Select(p => p.Id).ToHashSetAsync(cancellationToken);
        if (restrictedPartyIds is not null)
        {
            customerIds.IntersectWith(restrictedPartyIds);
        }
        // Collects the IDs of posted, non-deleted sales invoices for the filter applied after
        // loading.
        var salesVoucherIds = await dbContext.SalesInvoices.AsNoTracking().Where(r => r.DeletedAtUtc == null && r.Status == PostStatus.Posted).Select(r => r.Id).ToHashSetAsync(cancellationToken);
        // && binds tighter than ||. Rows of any kind other than OpeningBalance pass.
        // OpeningBalance rows pass only when their VoucherId is one of the customerIds, so the
        // party restriction applies to opening balances alone.
        var customerOutstanding = await dbContext.ReceivableEntries.AsNoTracking()
            .Where(r => r.VoucherSystemName != nameof(DocumentKind.OpeningBalance) || r.VoucherId.HasValue && customerIds.Contains(r.VoucherId.Value))
            .Select(r => new { r.VoucherSystemName, r.VoucherId, r.VoucherDate, r.VoucherNo, r.Amount, r.NetAmount, r.IsCleared })
            .ToListAsync(cancellationToken);
        // In memory, rows cleared as Yes are dropped. SalesInvoice rows stay only when their
        // VoucherId is a posted invoice, and a missing VoucherId is checked as 0.
        customerOutstanding = [.. customerOutstanding
            .Where(r => r.IsCleared != OutstandingCleared.Yes && (r.VoucherSystemName != nameof(DocumentKind.SalesInvoice) || salesVoucherIds.Contains(r.VoucherId ?? 0)))];
        // Uses NetAmount when it is positive and Amount otherwise. The rows are an anonymous type,
        // so they are passed as dynamic.
        static decimal Amount(dynamic row) => row.NetAmount > 0 ? row.NetAmount : row.Amount;
        // Bucket names map to day offsets 0, 31, 61 and 91, and any other name maps to 91. A row
        // counts when its age in days is at least the from offset and below the to offset. For
        // Overdues("0-30", "31-60"), a 10-day-old row is included and a 40-day-old row is not.
        decimal Overdues(string from, string to) => customerOutstanding
            .Where(r => r.VoucherDate.Date.AddDays(from == "0-30" ? 0 : from == "31-60" ? 31 : from == "61-90" ? 61 : 91) <= asOf.Date
                && r.VoucherDate.Date.AddDays(to == "0-30" ? 0 : to == "31-60" ? 31 : to == "61-90" ? 61 : 91) > asOf.Date)
            .Sum(r => (decimal)Amount(r));
        var rangeRows = AgingCalculator.RangeRows(analytics.OutstandingReceivable, Overdues).ToList();
        analytics.AgingBreakdown = new(
            rangeRows,
            "Posted customer due buckets", "Outstanding Ageing Breakdown");
        // Each bucket's Value string is parsed back to a decimal for the chart. A value that does
        // not parse is plotted as 0.
        analytics.AgingChart = new(
            rangeRows.Select(r => new DashboardChartPoint(r.Name, decimal.TryParse(r.Value, out var value) ? value : 0, ActionCatalog.OutstandingAgeingId)),
            "Posted customer due buckets", "Outstanding Ageing Range Chart");
        // Sums ToCollectAmount per party from fyStart up to chartEnd and drops zero totals. This
        // query is reused for both lists below.
        var balances = dbContext.SalesteamDailyStats.AsNoTracking()
            .Where(r => r.TripDate >= fyStart && r.TripDate < chartEnd)
            .GroupBy(r => new { r.PartyId, r.PartyName })
            .Select(r => new { Name = r.Key.PartyName, ClosingBalance = r.Sum(x => x.ToCollectAmount) })
            .Where(r => r.ClosingBalance != decimal.Zero);
        // Positive totals are ranked highest first as customers. Negative totals are ranked most
        // negative first and shown negated, so -2,500 reads ₹2,500.00.
        var customerAccountRows = await balances.Where(r => r.ClosingBalance > decimal.Zero).OrderByDescending(r => r.ClosingBalance).Take(8).ToListAsync(cancellationToken);
        analytics.CustomerWiseAccount = new(
            customerAccountRows.Select(p => new DashboardRank(p.Name, Currency(p.ClosingBalance), "CustomerOutstanding")),
            "Future-dated transactions excluded", "Customer-wise Accounts");
        var supplierAccountRows = await balances.Where(r => r.ClosingBalance < decimal.Zero).OrderBy(r => r.ClosingBalance).Take(8).ToListAsync(cancellationToken);
        analytics.SupplierWiseAccount = new(
            supplierAccountRows.Select(p => new DashboardRank(p.Name, Currency(-p.ClosingBalance), "SupplierOutstanding")),
            "Supplier balances are shown as payable", "Supplier-wise Accounts");

        // Each branch fills only one of the two amount columns, so the lists below split
        // rows by whichever column is positive. Concat keeps every row, so two cheques with the
        // same party and amount on the same side both appear.
        var pending = await dbContext.PartyOutstandingCheques.AsNoTracking()
            .Where(o => o.SettledAtUtc == null)
            .Select(o => new { o.PartyId, ReceivableAmount = o.Amount, PayableAmount = 0m })
            .Concat(dbContext.PayableOutstandingCheques.AsNoTracking()
                .Where(o => o.SettledAtUtc == null)
                .Select(o => new { o.PartyId, ReceivableAmount = 0m, PayableAmount = o.Amount }))
            .ToListAsync(cancellationToken);
        // Receivable and payable cheques are separated by which amount column is positive. A
        // cheque with a zero amount lands in neither list.
        var receivableDue = pending.Where(c => c.ReceivableAmount > 0m).ToList();
        var payableDue = pending.Where(c => c.PayableAmount > 0m).ToList();
        // Cheques with a PartyId of zero or less are labelled "No party". The query above selects
        // no maturity date, so this list is not filtered by date.
        analytics.DueList = new(
            receivableDue.Select(c => new DashboardRank(c.PartyId > 0 ? $"Party #{c.PartyId} · ₹{c.ReceivableAmount:N2}" : $"No party · ₹{c.ReceivableAmount:N2}", "Not yet matured", ActionCatalog.ReceivableChequeId)),
            "0-30 days", "Due Within 30 Days");
        analytics.DueListChart = new(
            payableDue.Select(c => new DashboardChartPoint(c.PartyId > 0 ? $"Party #{c.PartyId}" : "No party", c.PayableAmount, ActionCatalog.PayableChequeId)),
            "Due in 0-30 days", "Due Chart");
        // The subtitle's day count is derived from dueNow, which is three days after today.
        var dueNow = asOf.Date.AddDays(3);
        analytics.WatchAndDue = new(
            [
                new("Receivables due now", Currency(receivableDue.Where(c => c.ReceivableAmount > 0m).Sum(c => c.ReceivableAmount)), ActionCatalog.ReceivableChequeId),
                new("Payables due now", Currency(payableDue.Where(c => c.PayableAmount > 0m).Sum(c => c.PayableAmount)), ActionCatalog.PayableChequeId),
            ], $"Clearing within {(dueNow - asOf.Date).Days} day(s)", "Watch and Due", ActionCatalog.CompanyWatchAndDueId);
        // The bank totals sum the same unsettled cheques as the Watch and Due figures.
        analytics.BankCashSummary = new(
        [
            new("Bank receivables", Currency(pending.Where(c => c.ReceivableAmount > 0m).Sum(c => c.ReceivableAmount)), ActionCatalog.BankCashId),
            new("Bank payables", Currency(pending.Where(c => c.PayableAmount > 0m).Sum(c => c.PayableAmount)), ActionCatalog.BankCashId),
        ], "Unsettled cheques", "Bank and Cash Summary", ActionCatalog.CompanyBankCashId);

        // Collects parties that have any balance row dated on or before today, narrowed by the
        // restriction set when one is given.
        var partyIds = await dbContext.PartyBalances.AsNoTracking().Where(b => b.Period <= day).Select(b => b.PartyId)
            .Distinct().ToHashSetAsync(cancellationToken);
        if (restrictedPartyIds is not null) partyIds.IntersectWith(restrictedPartyIds);
        var live = new Dictionary<int, decimal>();
        // Runs one query per party to take its latest Balance on or before today, so N parties
        // cost N round trips.
        foreach (var id in partyIds)
            live[id] = await dbContext.PartyBalances.AsNoTracking().Where(b => b.PartyId == id && b.Period <= day).OrderByDescending(b => b.Period).Select(b => b.Balance).FirstOrDefaultAsync(cancellationToken);
        // GroupTotal sums the latest balances of parties that are active, non-deleted and match
        // the type predicate. Balances for any other party are left out.
        var activeParties = await dbContext.Parties.AsNoTracking().Where(p => p.DeletedAtUtc == null && p.IsActive).ToDictionaryAsync(p => p.Id, cancellationToken);
        var partyTypes = await dbContext.LookupOptions.AsNoTracking().Where(o => o.Type == ActionCatalog.PartyTypeOptionType).ToDictionaryAsync(o => o.Id, o => o.Name, cancellationToken);
        decimal GroupTotal(Func<ObtaVex.Models.Party, bool> isType) => live.Where(p => activeParties.TryGetValue(p.Key, out var party) && isType(party)).Sum(p => p.Value);
        // Produces one row per listed party type with its summed balance and the action for that
        // type.
        var types = new[]
        {
            new { Id = LegacyPartyBalanceMigration.RetailerPartyTypeId, Name = "Retailer", ActionId = ActionCatalog.CustomerOutstandingId },
            new { Id = LegacyPartyBalanceMigration.DistributorPartyTypeId, Name = "Distributor", ActionId = ActionCatalog.CustomerOutstandingId },
            new { Id = LegacyPartyBalanceMigration.InstitutePartyTypeId, Name = "Institute", ActionId = ActionCatalog.CustomerOutstandingId },
            new { Id = LegacyPartyBalanceMigration.DoctorPartyTypeId, Name = "Doctor", ActionId = ActionCatalog.CustomerOutstandingId },
            new { Id = LegacyPartyBalanceMigration.ManufacturerPartyTypeId, Name = "Manufacturer", ActionId = ActionCatalog.CustomerOutstandingId },
            new { Id = LegacyPartyBalanceMigration.WholesalerPartyTypeId, Name = "Wholesaler", ActionId = ActionCatalog.SupplierOutstandingId },
            new { Id = LegacyPartyBalanceMigration.SentryPartyTypeId, Name = "Sentry", ActionId = ActionCatalog.CustomerOutstandingId },
            new { Id = LegacyPartyBalanceMigration.TransporterPartyTypeId, Name = "Transporter", ActionId = ActionCatalog.TransportOutstandingId },
            new { Id = LegacyPartyBalanceMigration.AgentPartyTypeId, Name = "Agents", ActionId = ActionCatalog.CustomerOutstandingId },
        }.Select(t => new DashboardRank(t.Name, Currency(GroupTotal(p => p.PartyTypeId == t.Id)), t.ActionId)).ToList();
        // This row covers parties whose type is none of 1, 2 or the listed type IDs.
        types.Add(new DashboardRank("Any other type", Currency(GroupTotal(p => p.PartyTypeId is not (1 or 2 or LegacyPartyBalanceMigration.RetailerPartyTypeId or LegacyPartyBalanceMigration.DistributorPartyTypeId or LegacyPartyBalanceMigration.InstitutePartyTypeId or LegacyPartyBalanceMigration.DoctorPartyTypeId or LegacyPartyBalanceMigration.ManufacturerPartyTypeId or LegacyPartyBalanceMigration.WholesalerPartyTypeId or LegacyPartyBalanceMigration.SentryPartyTypeId or LegacyPartyBalanceMigration.TransporterPartyTypeId or LegacyPartyBalanceMigration.AgentPartyTypeId))), ActionCatalog.CustomerOutstandingId));
        analytics.CreditPartyTypeBreakdown = new(types, "All active FY 2026/27 parties (no item sales filter).", "Unified Party Ledger by Type");
        // names and options are unexecuted queries, which the joins below compose into the SQL for
        // each query.
        var names = dbContext.LookupSelections.AsNoTracking().Where(s => s.SelectionType == CreditNoteOptionType.Adjust).Select(s => new { s.Id, s.NameId });
        var options = dbContext.LookupOptions.AsNoTracking().Where(o => o.Type == nameof(DocumentKind.DebitCreditNote));
        // Joins posted notes through AdjustTo to a selection and then to an option name. These are
        // inner joins, so notes with no match are dropped.
        var creditNotes = await dbContext.DebitCreditNotes.AsNoTracking().Where(n => n.IsPosted && n.NoteDate >= chartFrom && n.NoteDate < chartEnd).Join(names, n => n.AdjustTo, s => s.Id, (n, s) => new { s.NameId, n.TotalGSTAmount }).Join(options, r => r.NameId, o => o.Id, (r, o) => new { r.TotalGSTAmount, Name = o.Name }).ToListAsync(cancellationToken);
        var voucherCredits = await dbContext.PurchaseVoucherExpenses.AsNoTracking().Where(v => v.VoucherDate >= chartFrom && v.VoucherDate < chartEnd).Join(names, v => v.AdjustTo, s => s.Id, (v, s) => new { s.NameId, v.TotalGSTAmount }).Join(options, r => r.NameId, o => o.Id, (r, o) => new { r.TotalGSTAmount, Name = o.Name }).ToListAsync(cancellationToken);
        // Note and voucher amounts are combined, summed per option name, and the top 8 by amount
        // are kept.
        var adjustment = creditNotes.Concat(voucherCredits).GroupBy(r => r.Name).Select(g => new { Name = g.Key, Amount = g.Sum(r => r.TotalGSTAmount) }).OrderByDescending(r => r.Amount).Take(8).ToList();
        analytics.CreditAdjustmentBreakdown = new(
            adjustment.Select(r => new DashboardRank(r.Name, Currency(r.Amount), ActionCatalog.CreditAdjustmentModeId)),
            "Chart of master options",
            "Credit Adjustment Modes");
        // Shows the latest 200 non-deleted sales invoices with positive TotalGST. The row
        // projection happens inside the query.
        analytics.CreditAdjustmentLegacyDetails = new(
            await dbContext.SalesInvoices
                .Where(r => r.DeletedAtUtc == null && r.TotalGST > 0)
                .OrderByDescending(r => r.InvoiceDate)
                .Take(200)
                .Select(r => new DashboardDetailRow(r.InvoiceNo, r.InvoiceDate.ToString("dd MMM yyyy"), $"₹{r.TotalGST:N2}", "Imported sales line", ActionCatalog.SalesBillId))
                .ToListAsync(cancellationToken),
            "Recent imported sales-line tax is shown separately from current adjust modes",
            "Credit Adjustment Legacy Tax Details");
        // The register window spans the current month and the five months before it.
        var gstFrom = month.AddMonths(-5);
        var gstTo = month.AddMonths(1);
        var salesDb = dbContext.SalesInvoices.AsNoTracking().Where(r => r.DeletedAtUtc == null && r.InvoiceDate >= gstFrom && r.InvoiceDate < gstTo);
        // The count covers every matching row. Take(13) runs with no ordering, so which rows come
        // back depends on the database. Of those, 8 feed the summary and 12 feed the chart.
        var salesCount = await salesDb.CountAsync(cancellationToken);
        var sales = await salesDb.Take(13).ToListAsync(cancellationToken);
        analytics.SaleRegisterBreakdown = new(
            sales.Take(8).Select(r => new DashboardRank(r.InvoiceNo, $"₹{r.NetTotal:N2} · {r.InvoiceDate:dd-MMM}", ActionCatalog.SaleSalesRegisterId)),
            "Posted sale documents",
            "Sale Register Summary");
        analytics.SaleRegisterChart = new(
            sales.Take(12).Select(r => new DashboardChartPoint(r.InvoiceNo, r.NetTotal, ActionCatalog.SaleSalesRegisterId)),
            $"{salesCount} posted sale documents",
            "Sale Register Document Amounts");
        var purchaseDb = dbContext.PurchaseInvoices.AsNoTracking().Where(r => r.DeletedAtUtc == null && r.InvoiceDate >= gstFrom && r.InvoiceDate < gstTo);
        var purchaseCount = await purchaseDb.CountAsync(cancellationToken);
        var purchases = await purchaseDb.Take(13).ToListAsync(cancellationToken);
        analytics.PurchaseRegisterBreakdown = new(
            purchases.Take(8).Select(r => new DashboardRank(r.InvoiceNo, $"₹{r.NetTotal:N2} · {r.InvoiceDate:dd-MMM}", ActionCatalog.PurchaseRegisterId)),
            "Posted purchase documents",
            "Purchase Register Summary");
        analytics.PurchaseRegisterChart = new(
            purchases.Take(12).Select(r => new DashboardChartPoint(r.InvoiceNo, r.NetTotal, ActionCatalog.PurchaseRegisterId)),
            $"{purchaseCount} posted purchase documents",
            "Purchase Register Document Amounts");
    }

    /// <summary>
    /// Returns null when the user has broad access, which means no filtering. Otherwise it returns
    /// the union of parties in the user's assigned divisions, the user's marketing party and the
    /// party of the user's marketing salesman. An empty set narrows any IntersectWith in the caller
    /// to nothing.
    /// </summary>
    public static async Task<HashSet<int>?> VisiblePartyIdsAsync(ObleviaDbContext dbContext, ObtaVex.Models.Employee? accessUser, CancellationToken cancellationToken)
    {
        if (NavigationAccess.IsBroadAccess(dbContext, accessUser)) return null;
        var ids = new HashSet<int>();
        var divisionIds = await NavigationAccess.AssignedDivisionIds(dbContext, accessUser, cancellationToken);

        // The division query runs only when at least one division is assigned.
        if (!divisionIds.IsEmpty)
        {
            var divisions = await dbContext.PartyDivisions.AsNoTracking()
                .Where(r => r.DeletedAtUtc == null && r.DivisionId.HasValue && divisionIds.Contains(r.DivisionId.Value))
                .Select(r => r.PartyId)
                .Distinct()
                .ToListAsync(cancellationToken);
            ids.UnionWith(divisions);
        }
        if (accessUser?.MarketingPartyId is int marketingPartyId)
            ids.Add(marketingPartyId);
        if (accessUser?.MarketingSalesmanId is int salesmanId)
        {
            var salesman = await dbContext.Salesmen.AsNoTracking()
                .Where(r => r.DeletedAtUtc == null && r.Id == salesmanId)
                .Select(r => r.PartyId)
                .FirstOrDefaultAsync(cancellationToken);
            // A salesman that is missing or deleted, or a party ID that is not positive, adds
            // nothing.
            if (salesman > 0) ids.Add(salesman);
        }
        return ids;
    }

    /// <summary>
    /// A null name or detail becomes an empty string, so every DashboardDetailRow holds non-null
    /// text.
    /// </summary>
    static DashboardDetailRow Detail(string? name, string? detail, string value, string note, string actionId) => new(name ?? "", detail ?? "", value, note, actionId);
    /// <summary>
    /// Prefixes the rupee sign to an N2 value, so 1234.5 becomes "₹1,234.50" under a culture that
    /// groups digits with commas.
    /// </summary>
    static string Currency(decimal value) => $"₹{value:N2}";
    /// <summary>
    /// Returns "-" for blank input. Otherwise it cuts the text to the given length and appends
    /// "...", so "Warehouse" with length 4 becomes "Ware...".
    /// </summary>
    static string Truncate(string? value, int length) => string.IsNullOrWhiteSpace(value) ? "-" : value.Length <= length ? value : value[..length] + "...";
}
