/*
 * Builds sales report rows for the company-hierarchy views and resolves the master-data labels
 * those rows show. GenerateCompanyHierarchySales reads invoices and their items from the year
 * context and joins them in memory with products, divisions and parties read from the master
 * context, giving one data row per invoice item. The layout, trade and stock statement entry
 * points hand the work to builder classes constructed over _databaseManager. Shared helpers map
 * product ids to a division and company, and party ids to a name, city, area, route and account
 * group. Wherever a lookup misses, they fall back to "Unclassified" or "Party #id".
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Produces only Data rows, one per invoice item, with no subtotal rows. It first collects
        /// invoice ids, then loads items and headers by those ids, then looks up the product,
        /// division and party for each item. A missing product, division or party never drops a
        /// row; only a missing invoice header does.
        /// </summary>
        public async Task<List<ReportDisplayRow>> GenerateCompanyHierarchySales(ReportRunOptions options)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            var filter = options.Filter;

            // Both date bounds are inclusive. The date-bounded query passes through
            // ApplyStockOnlySales together with a series choice built from the filter, and only
            // the ids of what it returns are kept; these ids bound every later query.
            var invoiceIds = await ApplyStockOnlySales(
                yearCtx,
                yearCtx.SalesInvoices.AsNoTracking()
                    .Where(si => si.InvoiceDate >= filter.FromDate
                              && si.InvoiceDate <= filter.ToDate),
                SeriesDocumentChoice.From(filter))
                .Select(si => si.Id)
                .ToListAsync();

            var items = await yearCtx.SalesInvoiceItems.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
                .ToListAsync();

            // Headers are read again by id and keyed by Id, so each item in the loop below finds
            // its invoice without a further query.
            var invoices = await yearCtx.SalesInvoices.AsNoTracking()
                .Where(si => invoiceIds.Contains(si.Id))
                .ToDictionaryAsync(si => si.Id);

            // Distinct keeps each product id once, so the two product queries below carry no
            // repeats when many items share a product.
            var productIds = items.Select(i => i.ProductId).Distinct().ToList();

            // A product id with no master row gets no entry here. Its rows then fall back to
            // "Unclassified" and division 0 through the null checks below, not through
            // GetProductDivisionMap's own else branch.
            var productToDivision = await GetProductDivisionMap(masterCtx, productIds);

            var products = await masterCtx.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id);

            // Every party is loaded, not only those on these invoices.
            var partyMeta = await LoadPartyMeta(masterCtx);

            var rows = new List<ReportDisplayRow>();

            foreach (var item in items)
            {
                // An item whose invoice is not in the dictionary is skipped rather than emitted
                // with empty document fields.
                if (!invoices.TryGetValue(item.SalesInvoiceId, out var inv)) continue;

                // On a miss TryGetValue leaves the out value null, and the ?. and ?? fallbacks
                // below label the row. For example, a missing party 17 becomes "Party #17" with no
                // city, area or salesman.
                partyMeta.TryGetValue(inv.PartyId, out var party);
                products.TryGetValue(item.ProductId, out var product);
                productToDivision.TryGetValue(item.ProductId, out var divisionInfo);

                // GST is the sum of the three tax parts, so an item with CGST 9, SGST 9 and IGST 0
                // shows GSTAmount 18. SubTotal, NetTotal and SaleValue all take item.Amount.
                rows.Add(new ReportDisplayRow
                {
                    RowKind = ReportRowKind.Data,
                    CompanyName = divisionInfo?.CompanyName ?? "Unclassified",
                    CompanyDivisionId = divisionInfo?.DivisionId ?? 0,
                    CompanyDivisionName = divisionInfo?.DivisionName,
                    PartyName = party?.PartyName ?? $"Party #{inv.PartyId}",
                    PartyId = inv.PartyId,
                    ProductName = product?.ItemName ?? $"Product #{item.ProductId}",
                    Pack = product?.Pack,
                    DocumentDate = inv.InvoiceDate,
                    DocumentNo = inv.InvoiceNo,
                    DocumentId = inv.Id,
                    Qty = item.Qty,
                    SubTotal = item.Amount,
                    GSTAmount = item.CgstAmount + item.SgstAmount + item.IgstAmount,
                    NetTotal = item.Amount,
                    SaleValue = item.Amount,
                    City = party?.CityName,
                    AreaName = party?.AreaName,
                    SalesmanName = party?.SalesmanName,
                    EntryType = "Sale"
                });
            }

            // Sorted by company, then party, then product with the default string comparer.
            // "Unclassified" therefore sorts alphabetically among the real company names rather
            // than at the end.
            return rows.OrderBy(r => r.CompanyName).ThenBy(r => r.PartyName).ThenBy(r => r.ProductName).ToList();
        }

        /// <summary>
        /// A new builder is made on each call, so no builder state carries over between runs.
        /// </summary>
        public async Task<List<ReportDisplayRow>> GenerateStockSalesStatement(ReportRunOptions options)
        {
            var builder = new StockSalesStatementBuilder(_databaseManager);
            return await builder.BuildAsync(options);
        }

        public async Task<List<ReportDisplayRow>> GenerateCompanyLayoutSales(
            ReportRunOptions options, CompanySalesLayout layout)
        {
            // Same builder and call as GenerateTradeLayoutReport, with isPurchase fixed to false.
            var builder = new CompanyHierarchySalesReportBuilder(_databaseManager);
            return await builder.BuildAsync(options, layout, isPurchase: false);
        }

        public async Task<List<ReportDisplayRow>> GenerateTradeLayoutReport(
            ReportRunOptions options, CompanySalesLayout layout, bool isPurchase)
        {
            var builder = new CompanyHierarchySalesReportBuilder(_databaseManager);
            return await builder.BuildAsync(options, layout, isPurchase);
        }

        /// <summary>
        /// Copies the party selection from the run options into the filter in place. Single scope
        /// keeps only the first id, while Multiple copies the list so later changes to
        /// options.PartyIds don't reach the filter. With no ids, or with any other scope, the
        /// filter is left as it was.
        /// </summary>
        private static void ApplyPartyScope(ReportFilter filter, ReportRunOptions options)
        {
            if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
                filter.PartyId = options.PartyIds[0];
            else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
                filter.PartyIds = new List<int>(options.PartyIds);
        }

        // Bill Details (Sales) helpers

        private sealed record BillPartyLabel(
            string Name,
            string? City,
            string? Area,
            string? Route,
            string? AccountGroup);

        /// <summary>
        /// Returns an entry for every id passed in, including ids with no party row, which get
        /// "Party #id" and no other labels. Parties are read in one query, then cities, areas,
        /// routes and account groups are each read in one query by the distinct ids found on those
        /// parties. A repeated input id just overwrites the same entry.
        /// </summary>
        private static async Task<Dictionary<int, BillPartyLabel>> LoadBillPartyLabelsAsync(
            MasterDbContext master,
            IReadOnlyCollection<int> partyIds)
        {
            // Empty input returns an empty dictionary without touching the database.
            if (partyIds.Count == 0)
                return new Dictionary<int, BillPartyLabel>();

            var parties = await master.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToListAsync();

            // Area, route and account group are kept on the party itself.
            var maps = parties.Select(p => new { PartyId = p.Id, AreaId = p.AreaId ?? 0, RouteId = p.RootId ?? 0, AccountGroupId = p.LedgerAccountGroupId ?? 0 })
                .ToList();

            // A null CityId fails the > 0 test, so .Value is only reached for ids that are set.
            var cityIds = parties.Where(p => p.CityId > 0).Select(p => p.CityId!.Value)
                .Distinct().ToList();

            // Ids of 0 come from null foreign keys and are left out, so no lookup is made for
            // them.
            var areaIds = maps.Where(m => m.AreaId > 0).Select(m => m.AreaId)
                .Distinct().ToList();
            var routeIds = maps.Where(m => m.RouteId > 0).Select(m => m.RouteId)
                .Distinct().ToList();
            var groupIds = maps.Where(m => m.AccountGroupId > 0).Select(m => m.AccountGroupId)
                .Distinct().ToList();

            // Each lookup query is skipped when it has no ids, avoiding a round trip that could
            // only return nothing.
            var cities = cityIds.Count == 0 ? [] : await master.Cities.AsNoTracking()
                .Where(c => cityIds.Contains(c.Id)).ToListAsync();
            var areas = areaIds.Count == 0 ? [] : await master.Areas.AsNoTracking()
                .Where(a => areaIds.Contains(a.Id)).ToListAsync();
            var routes = routeIds.Count == 0 ? [] : await master.Roots.AsNoTracking()
                .Where(r => routeIds.Contains(r.Id)).ToListAsync();
            var groups = groupIds.Count == 0 ? [] : await master.LedgerAccountGroups.AsNoTracking()
                .Where(g => groupIds.Contains(g.Id)).ToListAsync();

            var partyById = parties.ToDictionary(p => p.Id);
            var cityById = cities.ToDictionary(c => c.Id, c => c.Name);
            var areaById = areas.ToDictionary(a => a.Id, a => a.Name);
            var routeById = routes.ToDictionary(r => r.Id, r => r.Name);
            var groupById = groups.ToDictionary(g => g.Id, g => g.Name);
            // GroupBy with First keeps one entry per party id, so ToDictionary cannot throw on a
            // duplicate key.
            var mapByParty = maps.GroupBy(m => m.PartyId).ToDictionary(g => g.Key, g => g.First());

            var result = new Dictionary<int, BillPartyLabel>();
            foreach (var pid in partyIds)
            {
                if (!partyById.TryGetValue(pid, out var party))
                {
                    result[pid] = new BillPartyLabel(
                        $"Party #{pid}", null, null, null, null);
                    continue;
                }

                // A city id that is set on the party but has no row in Cities gives a null city
                // rather than an error.
                var city = party.CityId is int cityId && cityId > 0 && cityById.TryGetValue(cityId, out var c)
                    ? c : null;

                if (!mapByParty.TryGetValue(pid, out var map))
                {
                    result[pid] = new BillPartyLabel(
                        party.Name, city, null, null, null);
                    continue;
                }

                // Area, route and group follow the same rule: a zero id, or an id with no matching
                // row, gives null. For example, a party with AreaId 5 and no area 5 row gets a
                // null Area.
                var area = map.AreaId > 0 && areaById.TryGetValue(map.AreaId, out var a)
                    ? a : null;
                var route = map.RouteId > 0 && routeById.TryGetValue(map.RouteId, out var r)
                    ? r : null;
                var group = map.AccountGroupId > 0 && groupById.TryGetValue(map.AccountGroupId, out var g)
                    ? g : null;

                result[pid] = new BillPartyLabel(party.Name, city, area, route, group);
            }

            return result;
        }

        // Misc

        private async Task<Dictionary<int, string>> GetProductToCompanyMap(
            MasterDbContext masterCtx, List<int> productIds)
        {
            // Reduces the division map to company names, so a product with no master row is absent
            // from the result.
            var divMap = await GetProductDivisionMap(masterCtx, productIds);
            return divMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.CompanyName);
        }

        /// <summary>
        /// Resolves each product through its company division: the division's id and name become
        /// the division and its main company's name becomes the company. Example: a product in
        /// division 3 "Cardio" of company "Acme" gives DivisionId 3, DivisionName "Cardio" and
        /// CompanyName "Acme".
        /// </summary>
        private async Task<Dictionary<int, ProductDivisionInfo>> GetProductDivisionMap(
            MasterDbContext masterCtx, List<int> productIds)
        {
            // Include and ThenInclude load each product's division and that division's main
            // company together with the product, so the names below need no further queries.
            var products = await masterCtx.Products.AsNoTracking()
                .Include(p => p.CompanyDivision).ThenInclude(d => d!.MainCompany)
                .Where(p => productIds.Contains(p.Id))
                .ToListAsync();

            var result = new Dictionary<int, ProductDivisionInfo>();
            foreach (var p in products)
            {
                // The `is > 0` pattern is false for a null id. Both a missing id and an id whose
                // division did not load therefore reach the else branch.
                if (p.CompanyDivisionId is > 0 && p.CompanyDivision != null)
                {
                    result[p.Id] = new ProductDivisionInfo
                    {
                        DivisionId = p.CompanyDivisionId.Value,
                        DivisionName = p.CompanyDivision.Name,
                        // A division whose company is missing is its own company name.
                        CompanyName = p.CompanyDivision.MainCompany?.Name ?? p.CompanyDivision.Name
                    };
                }
                else
                {
                    // A product with no division, or with a division id missing from the master,
                    // becomes "Unclassified".
                    result[p.Id] = new ProductDivisionInfo
                    {
                        DivisionId = 0,
                        DivisionName = "Unclassified",
                        CompanyName = "Unclassified"
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Loads every party with no filter, so the cost grows with the whole master data.
        /// SalesmanName is filled from the name of the party's route.
        /// </summary>
        private async Task<Dictionary<int, PartyMeta>> LoadPartyMeta(MasterDbContext masterCtx)
        {
            var parties = await masterCtx.Parties.AsNoTracking().ToListAsync();
            var cityIds = parties.Where(p => p.CityId > 0).Select(p => p.CityId!.Value).Distinct().ToList();
            var areaIds = new List<int>();
            var routeIds = new List<int>();
            // Area and route are kept on the party itself.
            var maps = parties.Select(p => new { PartyId = p.Id, AreaId = p.AreaId ?? 0, RouteId = p.RootId ?? 0 }).ToList();
            // Area and route ids are gathered in one pass, skipping 0, which stands for a null
            // foreign key.
            foreach (var m in maps)
            {
                if (m.AreaId > 0) areaIds.Add(m.AreaId);
                if (m.RouteId > 0) routeIds.Add(m.RouteId);
            }
            var cities = cityIds.Count == 0 ? [] : await masterCtx.Cities.AsNoTracking()
                .Where(c => cityIds.Contains(c.Id)).ToListAsync();
            var areas = areaIds.Count == 0 ? [] : await masterCtx.Areas.AsNoTracking()
                .Where(a => areaIds.Contains(a.Id)).ToListAsync();
            var routes = routeIds.Count == 0 ? [] : await masterCtx.Roots.AsNoTracking()
                .Where(r => routeIds.Contains(r.Id)).ToListAsync();

            var cityById = cities.ToDictionary(c => c.Id, c => c.Name);
            var areaById = areas.ToDictionary(a => a.Id, a => a.Name);
            var routeById = routes.ToDictionary(r => r.Id, r => r.Name);

            // Keeps one entry per party id, as LoadBillPartyLabelsAsync does.
            var mapByParty = maps.GroupBy(m => m.PartyId).ToDictionary(g => g.Key, g => g.First());
            var result = new Dictionary<int, PartyMeta>();
            foreach (var p in parties)
            {
                string? cityName = null;
                string? areaName = null;
                string? salesmanName = null;
                // Each name stays null when its id is 0 or has no matching row, so a party with a
                // missing city still gets an entry.
                if (p.CityId is int cityId && cityId > 0 && cityById.TryGetValue(cityId, out var c)) cityName = c;
                if (mapByParty.TryGetValue(p.Id, out var map))
                {
                    if (map.AreaId > 0 && areaById.TryGetValue(map.AreaId, out var a)) areaName = a;
                    if (map.RouteId > 0 && routeById.TryGetValue(map.RouteId, out var r)) salesmanName = r;
                }
                result[p.Id] = new PartyMeta
                {
                    PartyName = p.Name,
                    CityName = cityName,
                    AreaName = areaName,
                    SalesmanName = salesmanName
                };
            }
            return result;
        }

        /// <summary>
        /// The labels kept per party for GenerateCompanyHierarchySales. PartyName defaults to an
        /// empty string, but LoadPartyMeta sets it from the party's Name.
        /// </summary>
        private sealed class PartyMeta
        {
            public string PartyName { get; init; } = string.Empty;
            public string? CityName { get; init; }
            public string? AreaName { get; init; }
            public string? SalesmanName { get; init; }
        }

        /// <summary>
        /// The company and division a product resolves to. DivisionId is 0 when the product has no
        /// division.
        /// </summary>
        private sealed class ProductDivisionInfo
        {
            public int DivisionId { get; init; }
            public string DivisionName { get; init; } = string.Empty;
            /// <summary>
            /// This default applies only when an initializer leaves CompanyName unset; both
            /// constructions in GetProductDivisionMap set it.
            /// </summary>
            public string CompanyName { get; init; } = "Unclassified";
        }
    }
}
