/*
 * Builds two sales reports by reading the year database and joining in master data. The item sale
 * and stock summary takes non-special sales invoice lines in the date range and can add pending
 * delivery-note sales. It then joins products, company divisions and each product's latest
 * purchase supplier, giving one row per product with a stock status and a suggested order
 * quantity. The salesman report groups invoices that carry a salesman and totals them, and can
 * fold pending delivery-note totals into the same entries. All reads use no-tracking queries, and
 * most grouping and filtering happens in memory after loading.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    // Report generation engine service
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Returns an empty list when nothing was sold. Otherwise the rows are ordered by suggested
        /// order quantity and then sale quantity, both descending, and then by product name.
        /// </summary>
        public async Task<List<DailyItemSaleStockRow>> GenerateDailyItemSaleStockSummary(ReportRunOptions options)
        {
            // A missing filter is replaced by a fresh ReportFilter, and its dates then bound the
            // invoice query.
            var filter = options.Filter ?? new ReportFilter();
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // Only invoice ids are loaded first. The item query below then selects lines whose
            // invoice id is in that list.
            var invoiceIds = await ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking()
                    .Where(si => si.InvoiceDate >= filter.FromDate &&
                                 si.InvoiceDate <= filter.ToDate &&
                                 !si.IsSpecialSale), SeriesDocumentChoice.From(options))
                .Select(si => si.Id)
                .ToListAsync();

            var invoiceItems = await yearCtx.SalesInvoiceItems.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
                .ToListAsync();

            // Merges positive, distinct ids from options with a positive filter.ProductId that is
            // not already present. For example, options [3, 3, 0] and filter 5 give [3, 5].
            var productFilterIds = options.ProductIds is { } productIdList
                ? productIdList.Where(id => id > 0).Distinct().ToList()
                : new List<int>();
            if (filter.ProductId is > 0 && !productFilterIds.Contains(filter.ProductId.Value))
                productFilterIds.Add(filter.ProductId.Value);
            // An empty list means no product restriction. When set, it trims the already loaded
            // lines in memory.
            if (productFilterIds.Count > 0)
            {
                invoiceItems = invoiceItems.Where(i => productFilterIds.Contains(i.ProductId)).ToList();
            }

            // Sums quantity, free quantity and amount per product. For example, two lines for
            // product 7 with Qty 2 and 3 give Qty 5.
            var salesByProduct = invoiceItems
                .GroupBy(i => i.ProductId)
                .ToDictionary(g => g.Key, g => (
                    Qty: g.Sum(i => i.Qty),
                    Free: g.Sum(i => i.FreeQty),
                    Amount: g.Sum(i => i.Amount)
                ));

            // Either flag turns this on. The helper gets null rather than an empty list when there
            // is no product filter.
            if (filter.IncludePendingChallan || options.IncludePendingChallan)
            {
                var pending = await PendingChallanReportHelper.GetPendingSalesByProductAsync(
                    yearCtx,
                    filter.FromDate,
                    filter.ToDate,
                    productFilterIds.Count > 0 ? productFilterIds : null);
                foreach (var (productId, inv) in pending)
                {
                    // Adds pending quantities to a product's invoice totals. A product with only
                    // pending sales gets its own entry, so it can still appear in the report.
                    if (salesByProduct.TryGetValue(productId, out var existing))
                        salesByProduct[productId] = (
                            existing.Qty + inv.Qty,
                            existing.Free + inv.Free,
                            existing.Amount + inv.Amount);
                    else
                        salesByProduct[productId] = (inv.Qty, inv.Free, inv.Amount);
                }
            }

            // The keys cover both invoiced and pending sales. With none, the method returns before
            // querying master data.
            var productIds = salesByProduct.Keys.ToList();
            if (productIds.Count == 0)
                return new List<DailyItemSaleStockRow>();

            var productQuery = masterCtx.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id));

            // Company ids follow the same merge rule as product ids. Once any are set, products
            // without a division are dropped.
            var companyIds = options.CompanyIds is { } companyIdList
                ? companyIdList.Where(id => id > 0).Distinct().ToList()
                : new List<int>();
            if (filter.CompanyId is > 0 && !companyIds.Contains(filter.CompanyId.Value))
                companyIds.Add(filter.CompanyId.Value);
            if (companyIds.Count > 0)
            {
                productQuery = productQuery.Where(p =>
                    p.CompanyDivisionId.HasValue && companyIds.Contains(p.CompanyDivisionId.Value));
            }

            var products = await productQuery.ToListAsync();
            // Division names are loaded in one query keyed by id, and that query is skipped when
            // no product has a division.
            var divisionIds = products
                .Where(p => p.CompanyDivisionId.HasValue)
                .Select(p => p.CompanyDivisionId!.Value)
                .Distinct()
                .ToList();
            var divisions = divisionIds.Count == 0
                ? new Dictionary<int, string>()
                : await masterCtx.CompanyDivisions.AsNoTracking()
                    .Where(d => divisionIds.Contains(d.Id))
                    .ToDictionaryAsync(d => d.Id, d => d.Name);

            // Suppliers are looked up only for products that survived the company filter.
            var rowProductIds = products.Select(p => p.Id).ToList();
            var supplierByProduct = await LoadLastSupplierByProductAsync(yearCtx, masterCtx, rowProductIds);

            var rows = new List<DailyItemSaleStockRow>(products.Count);
            foreach (var p in products)
            {
                if (!salesByProduct.TryGetValue(p.Id, out var agg))
                    continue;
                // The higher of reorder level and minimum stock sets the target. For example,
                // reorder 10, min 15 and closing 4 give a target of 15 and a suggestion of 11,
                // while closing 20 gives 0.
                var effectiveReorder = Math.Max(p.ReorderLevel, p.MinStock);
                var suggestedOrderQty = Math.Max(0m, effectiveReorder - p.ClosingQty);
                // The checks run in order. Closing 0 gives Out of Stock. Closing 4 with min 15
                // gives Below Min. Closing 12 with min 0 and reorder 20 gives Reorder. Closing 25
                // gives OK.
                var status = p.ClosingQty <= 0m
                    ? "Out of Stock"
                    : p.MinStock > 0m && p.ClosingQty < p.MinStock
                        ? "Below Min"
                        : suggestedOrderQty > 0m
                            ? "Reorder"
                            : "OK";
                // A product with no known supplier gets empty name and mobile.
                var supplier = supplierByProduct.TryGetValue(p.Id, out var supp)
                    ? supp
                    : (Name: string.Empty, Mobile: string.Empty);
                rows.Add(new DailyItemSaleStockRow
                {
                    ProductId = p.Id,
                    ProductCode = p.Code,
                    ProductName = p.ItemName,
                    Pack = p.Pack ?? string.Empty,
                    CompanyName = p.CompanyDivisionId is { } divisionId &&
                                 divisions.TryGetValue(divisionId, out var divName)
                        ? divName
                        : string.Empty,
                    SaleQty = agg.Qty,
                    FreeQty = agg.Free,
                    SaleAmount = agg.Amount,
                    StockQty = p.ClosingQty,
                    MinStock = p.MinStock,
                    ReorderLevel = p.ReorderLevel,
                    SuggestedOrderQty = suggestedOrderQty,
                    Status = status,
                    LastSupplierName = supplier.Name ?? string.Empty,
                    LastSupplierMobile = supplier.Mobile ?? string.Empty
                });
            }

            return rows.OrderByDescending(r => r.SuggestedOrderQty)
                       .ThenByDescending(r => r.SaleQty)
                       .ThenBy(r => r.ProductName)
                       .ToList();
        }

        /// <summary>
        /// Supplier of each product's latest purchase in this year (latest bill date, then id),
        /// with the party's mobile. Products never bought this year are absent.
        /// </summary>
        private static async Task<Dictionary<int, (string Name, string Mobile)>> LoadLastSupplierByProductAsync(
            YearDbContext yearCtx, MasterDbContext masterCtx, List<int> productIds)
        {
            if (productIds.Count == 0)
                return new Dictionary<int, (string Name, string Mobile)>();

            // Loads every purchase line for these products together with its bill's party, date
            // and id. The latest bill is picked in memory.
            var purchases = await (from item in yearCtx.PurchaseInvoiceItems.AsNoTracking()
                                   join inv in yearCtx.PurchaseInvoices.AsNoTracking()
                                       on item.PurchaseInvoiceId equals inv.Id
                                   where productIds.Contains(item.ProductId)
                                   select new { item.ProductId, inv.PartyId, inv.InvoiceDate, inv.Id })
                .ToListAsync();
            // Ties on bill date go to the higher invoice id. For example, bills 40 and 42 on the
            // same date give bill 42's party.
            var lastPartyByProduct = purchases
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.InvoiceDate).ThenByDescending(x => x.Id).First().PartyId);

            var partyIds = lastPartyByProduct.Values.Distinct().ToList();
            // A null mobile becomes an empty string.
            var parties = await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => (p.Name, p.Mobile ?? string.Empty));

            // Products whose party is missing from master data are dropped, so the caller falls
            // back to empty strings.
            return lastPartyByProduct
                .Where(kv => parties.ContainsKey(kv.Value))
                .ToDictionary(kv => kv.Key, kv => parties[kv.Value]);
        }

        /// <summary>
        /// Totals net sales per salesman over the date range. Entries are ranked by invoice total,
        /// and optional pending delivery notes are added afterwards.
        /// </summary>
        public async Task<SalesmanSummaryReportData> GenerateSalesmanWiseSales(ReportFilter filter)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();
            // Invoices without a salesman are excluded in the query, which is what makes
            // SalesmanId!.Value safe below.
            var invoices = await ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking()
                    .Where(si => si.InvoiceDate >= filter.FromDate &&
                                 si.InvoiceDate <= filter.ToDate &&
                                 si.SalesmanId.HasValue),
                    SeriesDocumentChoice.From(filter))
                .ToListAsync();
            // The single-salesman filter is applied in memory after loading.
            if (filter.SalesmanId.HasValue)
                invoices = invoices.Where(i => i.SalesmanId == filter.SalesmanId.Value).ToList();

            var grouped = invoices.GroupBy(i => i.SalesmanId!.Value);
            var salesmanIds = grouped.Select(g => g.Key).ToList();
            var salesmen = await masterCtx.Salesmen.AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name);

            var result = new SalesmanSummaryReportData { FromDate = filter.FromDate, ToDate = filter.ToDate };
            // Entries are added highest net total first, and pending-only salesmen added later go
            // to the end of this order.
            foreach (var g in grouped.OrderByDescending(g => g.Sum(i => i.NetTotal)))
            {
                result.Entries.Add(new SalesmanSummaryEntry
                {
                    SalesmanId = g.Key,
                    SalesmanName = salesmen.GetValueOrDefault(g.Key, $"Salesman #{g.Key}"),
                    InvoiceCount = g.Count(),
                    PartyCount = g.Select(i => i.PartyId).Distinct().Count(),
                    TotalAmount = g.Sum(i => i.NetTotal)
                });
            }
            // The grand total is set from invoice entries here and recomputed below if pending
            // notes are added.
            result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);

            // Only the filter flag is checked here. Pending delivery notes are fetched for all
            // salesmen and are then narrowed by filter.SalesmanId when it is set.
            if (filter.IncludePendingChallan)
            {
                var pending = await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(
                    yearCtx,
                    filter.FromDate,
                    filter.ToDate,
                    null);
                foreach (var group in pending.Where(d => d.SalesmanId.HasValue &&
                                                         (!filter.SalesmanId.HasValue || d.SalesmanId == filter.SalesmanId.Value))
                             .GroupBy(d => d.SalesmanId!.Value))
                {
                    // For a salesman who already has an entry, pending notes raise the invoice
                    // count and amount while the party count stays as computed from invoices.
                    var amount = group.Sum(d => d.PendingNetTotal);
                    var existing = result.Entries.FirstOrDefault(e => e.SalesmanId == group.Key);
                    if (existing != null)
                    {
                        existing.InvoiceCount += group.Count();
                        existing.TotalAmount += amount;
                    }
                    else
                    {
                        // A salesman with only pending notes gets a new entry, with the same name
                        // fallback and party count taken from the notes.
                        result.Entries.Add(new SalesmanSummaryEntry
                        {
                            SalesmanId = group.Key,
                            SalesmanName = salesmen.GetValueOrDefault(group.Key, $"Salesman #{group.Key}"),
                            InvoiceCount = group.Count(),
                            PartyCount = group.Select(d => d.PartyId).Distinct().Count(),
                            TotalAmount = amount
                        });
                    }
                }
                // Recomputed so the grand total includes the pending amounts.
                result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);
            }

            return result;
        }
    }
}
