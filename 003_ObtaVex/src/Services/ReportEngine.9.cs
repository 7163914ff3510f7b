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
        /// Builds one data row per invoice line for invoices in the date range, tagged with the
        /// company and division of the line's product. Rows come back sorted by company, then
        /// party, then product.
        /// </summary>
        public async Task<List<ReportDisplayRow>> GenerateCompanyHierarchySales(ReportRunOptions options)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            var filter = options.Filter;

            // Both date bounds are inclusive. ApplyStockOnlySales and the series/document choice
            // narrow the invoice set first, so only their ids are fetched here.
            var invoiceIds = await ApplyStockOnlySales(
                yearCtx,
                yearCtx.SalesInvoices.AsNoTracking()
                    .Where(si => si.InvoiceDate >= filter.FromDate
                              && si.InvoiceDate <= filter.ToDate),
                SeriesDocumentChoice.From(filter))
                .Select(si => si.Id)
                .ToListAsync();

            // Lines are loaded only for the invoice ids kept above. An empty id list yields no
            // items and an empty report.
            var items = await yearCtx.SalesInvoiceItems.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
                .ToListAsync();

            var invoices = await yearCtx.SalesInvoices.AsNoTracking()
                .Where(si => invoiceIds.Contains(si.Id))
                .ToDictionaryAsync(si => si.Id);

            var productIds = items.Select(i => i.ProductId).Distinct().ToList();

            // Every product found in the master database gets an entry here. A product id with no
            // product record is absent, and the row falls back to "Unclassified" below.
            var productToDivision = await GetProductDivisionMap(masterCtx, productIds);

            var products = await masterCtx.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id);

            // This map covers every party, not only those on these invoices.
            var partyIds = await LoadPartyMeta(masterCtx);

            var rows = new List<ReportDisplayRow>();

            foreach (var item in items)
            {
                // A line whose invoice is not in the loaded set is skipped rather than shown
                // without a header.
                if (!invoices.TryGetValue(item.SalesInvoiceId, out var inv)) continue;

                // Missing party, product or division entries are tolerated. The row shows
                // placeholders such as "Party #12" or "Product #45" instead of failing.
                partyIds.TryGetValue(inv.PartyId, out var party);
                products.TryGetValue(item.ProductId, out var product);
                productToDivision.TryGetValue(item.ProductId, out var divisionInfo);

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

            // A row without a division entry sorts under "Unclassified" alongside products whose
            // head could not be resolved.
            return rows.OrderBy(r => r.CompanyName).ThenBy(r => r.PartyName).ThenBy(r => r.ProductName).ToList();
        }

        public async Task<List<ReportDisplayRow>> GenerateStockSalesStatement(ReportRunOptions options)
        {
            var builder = new StockSalesStatementBuilder(_databaseManager);
            return await builder.BuildAsync(options);
        }

        public async Task<List<ReportDisplayRow>> GenerateCompanyLayoutSales(
            ReportRunOptions options, CompanySalesLayout layout)
        {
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
        /// Single scope takes only the first id in PartyIds. Multiple copies the list, so later
        /// changes to options do not reach the filter. With an empty PartyIds list the filter is
        /// left untouched in either scope.
        /// </summary>
        private static void ApplyPartyScope(ReportFilter filter, ReportRunOptions options)
        {
            if (options.PartyScope == ReportPartyScope.Single && options.PartyIds.Count > 0)
                filter.PartyId = options.PartyIds[0];
            else if (options.PartyScope == ReportPartyScope.Multiple && options.PartyIds.Count > 0)
                filter.PartyIds = new List<int>(options.PartyIds);
        }

        // Remarks + dispatch enrichment

        private async Task EnrichSalesRowsWithRemarksAndDispatch(List<ReportDisplayRow> rows)
        {
            // Only data rows for sales with a positive document id take part. EntryType is matched
            // case-insensitively, so "sale" and "SALE" count too.
            var invoiceIds = rows.Where(r => r.RowKind == ReportRowKind.Data
                                          && r.DocumentId is > 0
                                          && string.Equals(r.EntryType, "Sale",
                                                 StringComparison.OrdinalIgnoreCase))
                                 .Select(r => r.DocumentId!.Value)
                                 .Distinct()
                                 .ToList();
            // Returning here avoids opening a database connection when there is nothing to enrich.
            if (invoiceIds.Count == 0) return;

            await using var conn = new NpgsqlConnection(_databaseManager.GetCurrentConnectionString());
            await conn.OpenAsync();

            const string remarkSql = @"
                SELECT si.id              AS doc_id,
                       itm.product_id     AS product_id,
                       si.remarks         AS remarks
                  FROM sales_invoices si
                  JOIN sales_invoice_items itm ON itm.sales_invoice_id = si.id
                 WHERE si.id = ANY(@ids)";

            await using (var cmd = new NpgsqlCommand(remarkSql, conn))
            {
                // Npgsql sends the list as an integer array, which is what ANY(@ids) expects.
                cmd.Parameters.AddWithValue("ids", invoiceIds);
                await using var rdr = await cmd.ExecuteReaderAsync();
                // The key is (invoice id, product id). Remarks come from the invoice header, so
                // every product key of one invoice carries the same text. Repeated lines of one
                // product collapse to a single entry.
                var map = new Dictionary<(int, long), string?>();
                while (await rdr.ReadAsync())
                {
                    var docId = rdr.GetInt32(0);
                    var pid = rdr.GetInt64(1);
                    var remarks = rdr.IsDBNull(2) ? null : rdr.GetString(2);
                    map[(docId, pid)] = remarks;
                }

                foreach (var r in rows)
                {
                    if (r.RowKind != ReportRowKind.Data || r.DocumentId is not > 0) continue;
                    if (!string.Equals(r.EntryType, "Sale",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // ProductId is widened to long to match the product_id column read with
                    // GetInt64 above.
                    var key = (r.DocumentId.Value, (long)r.ProductId);
                    // A row with no match gets null, so any remark it held before is cleared.
                    r.Remarks = map.TryGetValue(key, out var rem) ? rem : null;
                }
            }

            // Dispatch status uses the same (invoice id, product id) key. Any pair the service
            // does not return is shown as pending.
            var statusMap = await _databaseManager.GetDispatchStatusForBillsAsync(invoiceIds);
            foreach (var r in rows)
            {
                if (r.RowKind != ReportRowKind.Data || r.DocumentId is not > 0) continue;
                if (!string.Equals(r.EntryType, "Sale",
                        StringComparison.OrdinalIgnoreCase)) continue;
                var key = (r.DocumentId.Value, (long)r.ProductId);
                r.DispatchStatus = statusMap.TryGetValue(key, out var s)
                    ? s
                    : DispatchStatusService.StatusPending;
            }
        }

        // Bill Details (Sales) helpers

        private sealed record BillPartyLabel(
            string Name,
            string? City,
            string? Area,
            string? Route,
            string? AccountGroup);

        /// <summary>
        /// Every requested party id gets a label, even one with no party record; that one gets
        /// "Party #id" and no other details. An empty input returns an empty map without querying.
        /// </summary>
        private static async Task<Dictionary<int, BillPartyLabel>> LoadBillPartyLabelsAsync(
            MasterDbContext master,
            IReadOnlyCollection<int> partyIds)
        {
            if (partyIds.Count == 0)
                return new Dictionary<int, BillPartyLabel>();

            var parties = await master.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToListAsync();

            var maps = await master.PartyMaps.AsNoTracking()
                .Where(m => partyIds.Contains(m.PartyId))
                .ToListAsync();

            // Ids of zero or below mean "not set" and are never looked up.
            var cityIds = parties.Where(p => p.CityId > 0).Select(p => p.CityId)
                .Distinct().ToList();

            var areaIds = maps.Where(m => m.AreaId > 0).Select(m => m.AreaId)
                .Distinct().ToList();
            var routeIds = maps.Where(m => m.RouteId > 0).Select(m => m.RouteId)
                .Distinct().ToList();
            var groupIds = maps.Where(m => m.AccountGroupId > 0).Select(m => m.AccountGroupId)
                .Distinct().ToList();

            // Each lookup table is queried only when at least one id needs it.
            var cities = cityIds.Count == 0 ? [] : await master.Cities.AsNoTracking()
                .Where(c => cityIds.Contains(c.Id)).ToListAsync();
            var areas = areaIds.Count == 0 ? [] : await master.Areas.AsNoTracking()
                .Where(a => areaIds.Contains(a.Id)).ToListAsync();
            var routes = routeIds.Count == 0 ? [] : await master.Routes.AsNoTracking()
                .Where(r => routeIds.Contains(r.Id)).ToListAsync();
            var groups = groupIds.Count == 0 ? [] : await master.PartyAccountGroups.AsNoTracking()
                .Where(g => groupIds.Contains(g.Id)).ToListAsync();

            var partyById = parties.ToDictionary(p => p.Id);
            var cityById = cities.ToDictionary(c => c.Id, c => c.Name);
            var areaById = areas.ToDictionary(a => a.Id, a => a.Name);
            var routeById = routes.ToDictionary(r => r.Id, r => r.Name);
            var groupById = groups.ToDictionary(g => g.Id, g => g.Name);
            // If a party has several map rows, only the first one returned supplies area, route
            // and account group.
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

                var city = party.CityId > 0 && cityById.TryGetValue(party.CityId, out var c)
                    ? c : null;

                // A party with no map row still keeps its city.
                if (!mapByParty.TryGetValue(pid, out var map))
                {
                    result[pid] = new BillPartyLabel(
                        party.Name, city, null, null, null);
                    continue;
                }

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
            var divMap = await GetProductDivisionMap(masterCtx, productIds);
            return divMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.CompanyName);
        }

        /// <summary>
        /// Resolves each product through its head. If the head has a parent head, the parent's id
        /// and name become the division and the head's name becomes the company. Example: a product
        /// under head 7 "Acme", whose parent is 3 "Cardio", gives DivisionId 3, DivisionName
        /// "Cardio" and CompanyName "Acme".
        /// </summary>
        private async Task<Dictionary<int, ProductDivisionInfo>> GetProductDivisionMap(
            MasterDbContext masterCtx, List<int> productIds)
        {
            var products = await masterCtx.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToListAsync();

            var companyHeads = products
                .Where(p => p.HeadId is > 0)
                .Select(p => p.HeadId!.Value)
                .Distinct()
                .ToList();

            // When no product has a head, every product found is marked "Unclassified" with
            // division 0, and the head lookups are skipped.
            if (companyHeads.Count == 0)
                return products.ToDictionary(p => p.Id, _ => new ProductDivisionInfo
                {
                    DivisionId = 0,
                    DivisionName = "Unclassified",
                    CompanyName = "Unclassified"
                });

            var heads = await masterCtx.Heads.AsNoTracking()
                .Where(h => companyHeads.Contains(h.Id))
                .ToListAsync();

            var divisionCompanies = heads.Where(h => h.ParentId is > 0)
                .Select(h => h.ParentId!.Value)
                .Distinct()
                .ToList();

            var divisions = divisionCompanies.Count == 0
                ? new List<Head>()
                : await masterCtx.Heads.AsNoTracking()
                    .Where(h => divisionCompanies.Contains(h.Id))
                    .ToListAsync();

            // The ids collected here are parents of the product heads. They are looked up in the
            // same Heads table.
            var divisionNameById = divisions.ToDictionary(h => h.Id, h => h.Name);

            var headToInfo = new Dictionary<int, ProductDivisionInfo>();
            foreach (var head in heads)
            {
                if (head.ParentId is > 0 && divisionNameById.TryGetValue(head.ParentId.Value, out var divName))
                {
                    headToInfo[head.Id] = new ProductDivisionInfo
                    {
                        DivisionId = head.ParentId.Value,
                        DivisionName = divName,
                        CompanyName = head.Name
                    };
                }
                else
                {
                    // A head with no parent, or whose parent was not found, is its own division
                    // name. DivisionId is then 0.
                    headToInfo[head.Id] = new ProductDivisionInfo
                    {
                        DivisionId = 0,
                        DivisionName = head.Name,
                        CompanyName = head.Name
                    };
                }
            }

            var result = new Dictionary<int, ProductDivisionInfo>();
            foreach (var p in products)
            {
                if (p.HeadId is > 0 && headToInfo.TryGetValue(p.HeadId.Value, out var info))
                {
                    result[p.Id] = info;
                }
                else
                {
                    // A product with no head, or with a head id missing from Heads, becomes
                    // "Unclassified".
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
        /// Loads every party and every party map with no filter, so the cost grows with the whole
        /// master data. SalesmanName is filled from the route name of the party's first map row.
        /// </summary>
        private async Task<Dictionary<int, PartyMeta>> LoadPartyMeta(MasterDbContext masterCtx)
        {
            var parties = await masterCtx.Parties.AsNoTracking().ToListAsync();
            var cityIds = parties.Where(p => p.CityId > 0).Select(p => p.CityId).Distinct().ToList();
            var areaIds = new List<int>();
            var routeIds = new List<int>();
            var maps = await masterCtx.PartyMaps.AsNoTracking().ToListAsync();
            foreach (var m in maps)
            {
                // Ids may repeat here. They serve only as query filters, so repeats do not change
                // the result.
                if (m.AreaId > 0) areaIds.Add(m.AreaId);
                if (m.RouteId > 0) routeIds.Add(m.RouteId);
            }
            var cities = cityIds.Count == 0 ? [] : await masterCtx.Cities.AsNoTracking()
                .Where(c => cityIds.Contains(c.Id)).ToListAsync();
            var areas = areaIds.Count == 0 ? [] : await masterCtx.Areas.AsNoTracking()
                .Where(a => areaIds.Contains(a.Id)).ToListAsync();
            var routes = routeIds.Count == 0 ? [] : await masterCtx.Routes.AsNoTracking()
                .Where(r => routeIds.Contains(r.Id)).ToListAsync();

            var cityById = cities.ToDictionary(c => c.Id, c => c.Name);
            var areaById = areas.ToDictionary(a => a.Id, a => a.Name);
            var routeById = routes.ToDictionary(r => r.Id, r => r.Name);

            var mapByParty = maps.GroupBy(m => m.PartyId).ToDictionary(g => g.Key, g => g.First());
            var result = new Dictionary<int, PartyMeta>();
            foreach (var p in parties)
            {
                string? cityName = null;
                string? areaName = null;
                string? salesmanName = null;
                if (p.CityId > 0 && cityById.TryGetValue(p.CityId, out var c)) cityName = c;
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
        /// Per-party display details used by the hierarchy sales report. PartyName is never null.
        /// </summary>
        private sealed class PartyMeta
        {
            public string PartyName { get; init; } = string.Empty;
            public string? CityName { get; init; }
            public string? AreaName { get; init; }
            public string? SalesmanName { get; init; }
        }

        /// <summary>
        /// The company and division a product resolves to. DivisionId is 0 when no parent division
        /// was found.
        /// </summary>
        private sealed class ProductDivisionInfo
        {
            public int DivisionId { get; init; }
            public string DivisionName { get; init; } = string.Empty;
            public string CompanyName { get; init; } = "Unclassified";
        }
    }
}
