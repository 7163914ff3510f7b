/*
 * Builds report row lists from the per-year database context and the shared master context:
 * pending scheme claims with their settlements, purchase rate comparisons for one product, stock
 * summaries, minimum stock alerts and product profit. Methods that query directly take contexts
 * from GetYearCtx and GetMasterCtx and read without change tracking. They load related lookups
 * such as invoice numbers, division names and party names in separate queries keyed by ids
 * collected from the first result, so data from the two contexts is joined in memory. Stock
 * movement, valuation, expired stock and non-moving stock delegate to builders, services or
 * overloads, and product profit reshapes rows from the profit report.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Returns one row for a claim with no settlements, or one row per settlement otherwise,
        /// with the claim-level fields repeated on each. Claims qualify when their ClaimDate lies
        /// inclusively between the filter dates and their status is not Full.
        /// </summary>
        public async Task<List<PendingSchemeClaimRow>> GeneratePendingSchemeClaims(
            ReportFilter filter)
        {
            var ctx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            var claims = await ctx.SchemeClaims.AsNoTracking()
                .Where(c => c.ClaimDate >= filter.FromDate
                         && c.ClaimDate <= filter.ToDate
                         && c.ClaimStatus != PurchaseReturnChallanClaimStatus.Full)
                .OrderBy(c => c.ClaimDate)
                .ThenBy(c => c.ClaimNo)
                .ToListAsync();

            var claimIds = claims.Select(c => c.Id).ToList();
            // When no claims matched, the query is skipped and an empty list is used. The
            // CreatedDate-then-Id ordering sets the order of the settlement rows within each
            // claim.
            var settlements = claimIds.Count == 0
                ? new List<SchemeClaimSettlement>()
                : await ctx.SchemeClaimSettlements.AsNoTracking()
                    .Where(s => claimIds.Contains(s.SchemeClaimId))
                    .OrderBy(s => s.CreatedDate)
                    .ThenBy(s => s.Id)
                    .ToListAsync();

            // Only settlements that carry an invoice id need a lookup. Distinct keeps each invoice
            // id once in the query list.
            var invoiceIds = settlements
                .Where(s => s.PurchaseInvoiceId.HasValue)
                .Select(s => s.PurchaseInvoiceId!.Value)
                .Distinct()
                .ToList();

            var invoiceNos = invoiceIds.Count == 0
                ? new Dictionary<int, string>()
                : await ctx.PurchaseInvoices.AsNoTracking()
                    .Where(p => invoiceIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, p => p.InvoiceNo);

            // Ids of zero or less are not looked up, so those claims get the fallback label, for
            // example "Division #0".
            var divisionIds = claims
                .Select(c => c.CompanyDivisionId)
                .Distinct()
                .Where(id => id > 0)
                .ToList();

            var divisionNames = divisionIds.Count == 0
                ? new Dictionary<int, string>()
                : await masterCtx.CompanyDivisions.AsNoTracking()
                    .Where(d => divisionIds.Contains(d.Id))
                    .ToDictionaryAsync(d => d.Id, d => d.Name);

            // GroupBy keeps the query's CreatedDate/Id order inside each claim's list.
            var settlementsByClaim = settlements
                .GroupBy(s => s.SchemeClaimId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var rows = new List<PendingSchemeClaimRow>();
            foreach (var claim in claims)
            {
                // Pending is the claim amount less the settled amount, rounded to two places and
                // floored at zero. Example: 1000.00 claimed and 1200.50 settled gives -200.50,
                // reported as 0. Math.Round uses banker's rounding by default, so 749.745 becomes
                // 749.74.
                var pending = Math.Max(0m, Math.Round(claim.ClaimAmount - claim.SettledAmount, 2));
                var divisionName = divisionNames.GetValueOrDefault(
                    claim.CompanyDivisionId,
                    $"Division #{claim.CompanyDivisionId}");

                // Claims without settlement records still appear, with no invoice number and no
                // allocated amount.
                if (!settlementsByClaim.TryGetValue(claim.Id, out var claimSettlements) || claimSettlements.Count == 0)
                {
                    rows.Add(new PendingSchemeClaimRow
                    {
                        ClaimNo = claim.ClaimNo,
                        ClaimDate = claim.ClaimDate,
                        DivisionName = divisionName,
                        FromDate = claim.FromDate,
                        ToDate = claim.ToDate,
                        RateBasis = SchemeClaimRateHelper.Label(claim.RateBasis),
                        ClaimAmount = claim.ClaimAmount,
                        SettledAmount = claim.SettledAmount,
                        PendingAmount = pending,
                        ClaimStatus = claim.ClaimStatusFlag,
                        Remarks = claim.Remarks
                    });
                    continue;
                }

                // Each settlement row repeats the claim's ClaimAmount, SettledAmount and
                // PendingAmount. Summing those columns over rows therefore counts a claim once per
                // settlement. AllocatedAmount is the per-settlement figure. The invoice number is
                // empty when the settlement has no invoice or the invoice id was not found.
                // Settlement remarks fall back to the claim's remarks when null.
                foreach (var s in claimSettlements)
                {
                    rows.Add(new PendingSchemeClaimRow
                    {
                        ClaimNo = claim.ClaimNo,
                        ClaimDate = claim.ClaimDate,
                        DivisionName = divisionName,
                        FromDate = claim.FromDate,
                        ToDate = claim.ToDate,
                        RateBasis = SchemeClaimRateHelper.Label(claim.RateBasis),
                        ClaimAmount = claim.ClaimAmount,
                        SettledAmount = claim.SettledAmount,
                        PendingAmount = pending,
                        ClaimStatus = claim.ClaimStatusFlag,
                        PurchaseInvoiceNo = s.PurchaseInvoiceId.HasValue
                            && invoiceNos.TryGetValue(s.PurchaseInvoiceId.Value, out var inv)
                                ? inv
                                : string.Empty,
                        AllocatedAmount = s.SettledAmount,
                        Remarks = s.Remarks ?? claim.Remarks
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Every purchase invoice item for the product is loaded first, and then only invoices
        /// dated inclusively within the range are fetched. Items whose invoice falls outside the
        /// range are dropped in the loop below. A missing product falls back to the name "Product
        /// #id".
        /// </summary>
        public async Task<RateComparisonReportData> GenerateRateComparison(
            int productId, DateTime fromDate, DateTime toDate)
        {
            var ctx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            var product = await masterCtx.Products
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == productId);

            var invoiceItems = await ctx.PurchaseInvoiceItems
                .AsNoTracking()
                .Where(i => i.ProductId == productId)
                .ToListAsync();

            var invoiceIds = invoiceItems.Select(i => i.PurchaseInvoiceId).Distinct().ToList();

            var invoices = await ctx.PurchaseInvoices
                .AsNoTracking()
                .Where(pi => invoiceIds.Contains(pi.Id)
                          && pi.InvoiceDate >= fromDate
                          && pi.InvoiceDate <= toDate)
                .ToDictionaryAsync(pi => pi.Id, pi => new { pi.InvoiceDate, pi.InvoiceNo, pi.PartyId });

            // Party names come from the master context. A party id with no match gets the "Party
            // #id" label further down.
            var partyIds = invoices.Values.Select(i => i.PartyId).Distinct().ToList();
            var partyNames = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            var data = new RateComparisonReportData
            {
                ProductId = productId,
                ProductName = product?.ItemName ?? $"Product #{productId}"
            };

            foreach (var item in invoiceItems.Where(i => invoices.ContainsKey(i.PurchaseInvoiceId)))
            {
                var inv = invoices[item.PurchaseInvoiceId];

                // Discounts compound in sequence, and any discount of zero or below is skipped.
                // Example: a rate of 100 with Discount1 10 and Discount2 5 gives 100 × 0.90 = 90,
                // then 90 × 0.95 = 85.5. DecimalPrecision.Rate is applied only to the final value.
                decimal effRate = item.Rate;
                if (item.Discount1 > 0) effRate = effRate * (1 - item.Discount1 / 100);
                if (item.Discount2 > 0) effRate = effRate * (1 - item.Discount2 / 100);
                if (item.Discount3 > 0) effRate = effRate * (1 - item.Discount3 / 100);

                data.Entries.Add(new RateComparisonEntry
                {
                    InvoiceDate = inv.InvoiceDate,
                    InvoiceNo = inv.InvoiceNo,
                    PartyName = partyNames.GetValueOrDefault(inv.PartyId, $"Party #{inv.PartyId}"),
                    Qty = item.Qty,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    EffectiveRate = DecimalPrecision.Rate(effRate)
                });
            }

            // Entries are sorted by invoice date after they are built. OrderBy is stable, so
            // entries with the same date keep the order in which their items were loaded.
            data.Entries = data.Entries.OrderBy(e => e.InvoiceDate).ToList();
            return data;
        }

        /// <summary>
        /// Lists active products with closing stock valued at both purchase rate and MRP. Example:
        /// ClosingQty 12 at NetPurchaseRate 45.50 gives an NPRValue of 546.00. CompanyName is
        /// always left null here.
        /// </summary>
        public async Task<List<StockSummaryRow>> GenerateStockSummary()
        {
            var masterCtx = GetMasterCtx();

            var products = await masterCtx.Products.AsNoTracking()
                .Where(p => p.IsActive)
                .ToListAsync();

            return products.Select(p => new StockSummaryRow
            {
                ProductId    = p.Id,
                ProductCode  = p.Code,
                ProductName  = p.ItemName,
                Pack         = p.Pack,
                CompanyName  = null,
                ClosingQty   = p.ClosingQty,
                NPR          = p.NetPurchaseRate,
                MRP          = p.Mrp,
                NPRValue     = p.ClosingQty * p.NetPurchaseRate,
                MRPValue     = p.ClosingQty * p.Mrp,
                MinStock     = p.MinStock,
                MaxStock     = p.MaxStock
            }).ToList();
        }

        /// <summary>
        /// The date StockReportRules.EndOfMonth returns for today is passed to the overload as the
        /// cutoff.
        /// </summary>
        public Task<List<ExpiryStockRow>> GenerateExpiredStockReport() =>
            GenerateExpiredStockReport(StockReportRules.EndOfMonth(DateTime.Today));

        /// <summary>
        /// The comparison is at-or-below, so a product with ClosingQty 5 and MinStock 5 is
        /// included. So is a product with zero stock and a zero minimum.
        /// </summary>
        public async Task<List<MinStockAlertRow>> GenerateMinStockAlert()
        {
            var masterCtx = GetMasterCtx();
            var products  = await masterCtx.Products.AsNoTracking()
                .Where(p => p.IsActive && p.ClosingQty <= p.MinStock)
                .ToListAsync();

            return products.Select(p => new MinStockAlertRow
            {
                ProductId   = p.Id,
                ProductCode = p.Code,
                ProductName = p.ItemName,
                Rack        = p.Rack,
                Pack        = p.Pack,
                ClosingQty  = p.ClosingQty,
                MinStock    = p.MinStock,
                MaxStock    = p.MaxStock
            }).ToList();
        }

        /// <summary>
        /// The financial year resolved from _databaseManager sets the movement query scope. The
        /// builder receives both contexts plus the product and date range.
        /// </summary>
        public async Task<List<StockMovementRow>> GenerateStockMovement(
            int productId, DateTime from, DateTime to)
        {
            var financialYear = FinancialYearReportScope.Resolve(_databaseManager);
            var scope = StockMovementReportBuilder.MovementQueryScope.From(financialYear);

            return await StockMovementReportBuilder.BuildAsync(
                GetMasterCtx(), GetYearCtx(), productId, from, to, scope);
        }

        /// <summary>
        /// Forwards the day count, which defaults to 60, to GetNonMovingStockAsync.
        /// </summary>
        public async Task<List<NonMovingStockRow>> GenerateNonMovingStock(int days = 60)
        {
            return await GetNonMovingStockAsync(days);
        }

        /// <summary>
        /// The second date of the financial year's default range is used as both the from and to
        /// dates. Valuation is at NPR with no product or company restriction.
        /// </summary>
        public async Task<List<StockValuationRow>> GenerateStockValuation()
        {
            var fy = FinancialYearReportScope.Resolve(_databaseManager);
            var (_, asOf) = fy.GetDefaultDateRange();
            return await GenerateStockValuation(new ReportRunOptions
            {
                ReportKey = "StockValuation",
                Filter = new ReportFilter { FromDate = asOf, ToDate = asOf },
                StockValueBasis = ReportValuationBasis.Npr
            });
        }

        /// <summary>
        /// Only Filter.ToDate is used as the valuation date, and FromDate is ignored. The basis,
        /// the product and company id lists and the GST flag pass through unchanged.
        /// </summary>
        public Task<List<StockValuationRow>> GenerateStockValuation(ReportRunOptions options) =>
            new ClosingStockValuationService(_databaseManager).GetRowsAsync(
                options.Filter.ToDate,
                options.StockValueBasis,
                options.ProductIds,
                options.CompanyIds,
                options.StockValueIncludeGst);

        /// <summary>
        /// Runs the profit report in summary mode with no grouping levels and keeps only rows of
        /// kind Data. Cost comes from NPRValue, and null codes or names become empty strings.
        /// Results are sorted by gross profit, highest first.
        /// </summary>
        public async Task<List<ProductProfitRow>> GenerateProductProfit(
            DateTime from, DateTime to)
        {
            var options = new ReportRunOptions
            {
                ReportKey = "ProductProfit",
                Filter = new ReportFilter { FromDate = from, ToDate = to },
                DetailMode = ReportDetailMode.Summary,
                GroupHierarchy = []
            };

            var profitRows = await GenerateProfitReport(options);

            return profitRows
                .Where(r => r.RowKind == ReportRowKind.Data)
                .Select(r => new ProductProfitRow
                {
                    ProductId = r.ProductId,
                    ProductCode = r.ProductCode ?? string.Empty,
                    ProductName = r.ProductName ?? string.Empty,
                    TotalSalesQty = r.Qty,
                    TotalSalesAmount = r.SaleValue,
                    TotalCostAmount = r.NPRValue,
                    GrossProfit = r.GrossProfit,
                    ProfitPercent = r.ProfitPercent
                })
                .OrderByDescending(r => r.GrossProfit)
                .ToList();
        }
    }
}
