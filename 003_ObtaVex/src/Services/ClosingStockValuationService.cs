/*
 * Builds per-batch closing stock valuation rows as of a given date, each with quantity, chosen
 * rate and stock, cost, sale and MRP values. GetRowsAsync first clamps the date to the financial
 * year. A date before the year start is answered by GetOpeningRowsAsync from batch opening
 * quantities. Otherwise closing quantities come from StockSalesStatementBuilder, and
 * GetRatesAsOfAsync picks the latest purchase invoice, challan or opening rate per product and
 * normalized batch up to that date. ToValuationRow prefers that rate over the row's own batch
 * rates. With GST requested, every rate and value is scaled by the product's tax factor, and
 * results are sorted by company, product name and code.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Single-sourced Closing Stock preparation for standard reports.
/// It reuses the Stock & Sales row builder, then enriches each row with master date/rate context.
/// </summary>
internal sealed class ClosingStockValuationService
{
    /// <summary>
    /// Supplies the master and active-year contexts. Its concrete type also decides whether
    /// inactive products are excluded from the statement.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public ClosingStockValuationService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    public async Task<List<StockValuationRow>> GetRowsAsync(
        DateTime asOfDate,
        ReportValuationBasis basis,
        IReadOnlyCollection<int>? productIds = null,
        IReadOnlyCollection<int>? companyDivisionIds = null,
        bool includeGst = false)
    {
        // Resolved on every call, so the year bounds always follow the manager passed in.
        var scope = FinancialYearReportScope.Resolve(_databaseManager);
        // Only the date part is used. A date after the year end is pulled back to the year end, so
        // the statement never runs past the year.
        var asOf = asOfDate.Date;
        if (asOf > scope.FyEndDate)
            asOf = scope.FyEndDate;
        // A date before the year start has no in-year movements to replay, so the rows fall back
        // to opening quantities.
        if (asOf < scope.FyStartDate)
        {
            return await GetOpeningRowsAsync(basis, productIds, companyDivisionIds, includeGst);
        }

        // The statement runs from the year start to the clamped date. Product and division ids are
        // reduced to distinct positive values, and an empty list stands for no filter.
        var options = new ReportRunOptions
        {
            ReportKey = "StockValuation",
            // Active year: respect product master.
            // Closed-year preview: ScopedFinancialYearDatabaseManager.GetMasterContext() already returns
            // a snapshot clone, so historical products are included without unarchiving current masters.
            ActiveOnly = _databaseManager is not ScopedFinancialYearDatabaseManager,
            Filter = new ReportFilter
            {
                FromDate = scope.FyStartDate,
                ToDate = asOf
            },
            ProductIds = productIds?.Where(id => id > 0).Distinct().ToList() ?? [],
            CompanyIds = companyDivisionIds?.Where(id => id > 0).Distinct().ToList() ?? [],
            StockValueBasis = basis,
            StockValueIncludeGst = includeGst,
            GroupDisplay = ReportGroupDisplay.Inline,
            StockSalesStatement = CreateStatementOptions(basis, companyDivisionIds)
        };
        // Set here because CreateStatementOptions takes no GST flag.
        options.StockSalesStatement.WithGst = includeGst;

        // The builder returns display rows that also include non-data rows and amount lines, which
        // is why the filter below is needed.
        var displayRows = await new StockSalesStatementBuilder(_databaseManager).BuildAsync(options);
        // Keeps only data rows of the "Qty" line type, compared case-insensitively, that have a
        // real product and a nonzero closing quantity. Negative closing stock is kept.
        // Zero-closing rows are dropped here even though the statement options do not omit them.
        var productRows = displayRows
            .Where(r => r.RowKind == ReportRowKind.Data
                        && string.Equals(r.StatementLineType, "Qty", StringComparison.OrdinalIgnoreCase)
                        && r.ProductId > 0
                        && r.ClosingQty != 0)
            .ToList();

        // Rates are looked up only for products that still have closing stock.
        var rateMap = await GetRatesAsOfAsync(asOf, productRows.Select(r => r.ProductId));
        // Without GST the map is empty, and the lookup below defaults each product's factor to 1.
        var taxFactorByProduct = includeGst
            ? await LoadTaxFactorsAsync(productRows.Select(r => r.ProductId))
            : new Dictionary<int, decimal>();

        // The rate key is the batch number trimmed and upper-cased, with a null batch treated as
        // empty. This matches the grouping in GetRatesAsOfAsync, so " ab1 " and "AB1" find the
        // same snapshot. A missing snapshot passes null, and the row then falls back to its own
        // batch rates.
        return productRows
            .Select(r => ToValuationRow(r, basis,
                rateMap.GetValueOrDefault(new(r.ProductId, (r.BatchNo ?? string.Empty).Trim().ToUpperInvariant())),
                taxFactorByProduct.GetValueOrDefault(r.ProductId, 1m),
                includeGst))
            .OrderBy(r => r.CompanyName)
            .ThenBy(r => r.ProductName)
            .ThenBy(r => r.ProductCode)
            .ToList();
    }

    /// <summary>
    /// Any basis without its own arm, including NPR, gets the NPR label. PTR and sale rate are
    /// separate labels, but both read the same sale rate field.
    /// </summary>
    public static string GetBasisLabel(ReportValuationBasis basis) => basis switch
    {
        ReportValuationBasis.Mrp => "MRP",
        ReportValuationBasis.PurchaseRate => "Purchase Rate",
        ReportValuationBasis.Epr => "Effective Purchase Rate (EPR)",
        ReportValuationBasis.Ptr => "PTR / Sale Rate",
        ReportValuationBasis.SaleRate => "Sale Rate",
        _ => "Net Purchase Rate (NPR)"
    };

    /// <summary>
    /// Batch-wise rows are required so each row can be matched to a product-and-batch rate. The
    /// closing value basis follows the requested valuation basis.
    /// </summary>
    private static StockSalesStatementOptions CreateStatementOptions(ReportValuationBasis basis,
        IReadOnlyCollection<int>? companyDivisionIds) =>
        new()
        {
            CompanyDivisionIds = companyDivisionIds?.Where(id => id > 0).Distinct().ToList() ?? [],
            ShowOpening = true,
            ShowReceived = true,
            ShowDespatch = true,
            ShowAdjusted = true,
            ShowClosing = true,
            ShowAmountLines = true,
            ShowGrandTotal = false,
            BatchWise = true,
            OmitZeroClosing = false,
            OmitNoTransaction = false,
            ClosingValueBasis = basis
        };

    /// <summary>
    /// Reads opening quantities directly from stock batches rather than replaying movements. Each
    /// batch is valued at the rates stored on the batch itself, not the purchase history.
    /// </summary>
    private async Task<List<StockValuationRow>> GetOpeningRowsAsync(
        ReportValuationBasis basis, IReadOnlyCollection<int>? productIds,
        IReadOnlyCollection<int>? companyDivisionIds, bool includeGst)
    {
        using var batchScope = _databaseManager.GetActiveYearContext();
        // Only "Primary" stock batches with a nonzero opening quantity are read, so negative
        // openings are included.
        var batchQuery = batchScope.StockBatches
            .AsNoTracking()
            .Where(b => b.StockType == "Primary" && b.OpeningQty != 0);
        // The product filter is applied to batches here and again on products below. The division
        // filter exists only on the product side.
        if (productIds?.Count > 0)
            batchQuery = batchQuery.Where(b => productIds.Contains(b.ProductId));
        var batches = await batchQuery.ToListAsync();

        var batchProductIds = batches.Select(b => b.ProductId).Distinct().ToList();
        using var masterScope = _databaseManager.GetMasterContext();
        // Unlike the statement path, inactive products are always left out here, whatever the
        // manager type.
        var productQuery = masterScope.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision).ThenInclude(d => d!.MainCompany)
            .Include(p => p.Tax)
            .Where(p => p.IsActive && batchProductIds.Contains(p.Id));
        if (productIds?.Count > 0)
            productQuery = productQuery.Where(p => productIds.Contains(p.Id));
        if (companyDivisionIds?.Count > 0)
            productQuery = productQuery.Where(p => p.CompanyDivisionId.HasValue && companyDivisionIds.Contains(p.CompanyDivisionId.Value));
        var products = await productQuery.ToListAsync();
        var productLookup = products.ToDictionary(p => p.Id);

        // Batches whose product was filtered out or is inactive have no lookup entry and are
        // skipped.
        return batches
            .Where(b => productLookup.ContainsKey(b.ProductId))
            .Select(b =>
            {
                var p = productLookup[b.ProductId];
                // A product with no tax or a zero rate gets a factor of 1, so its values are left
                // unchanged.
                var taxFactor = includeGst ? GstFactor(p.Tax?.Rate ?? 0) : 1m;
                var rate = ResolveBatchRate(b, basis) * taxFactor;
                return new StockValuationRow
                {
                    ProductId = p.Id,
                    ProductCode = p.Code,
                    ProductName = p.ItemName,
                    CompanyName = p.CompanyDivision?.MainCompany?.Name ?? p.CompanyDivision?.Name,
                    CompanyDivisionId = p.CompanyDivisionId ?? 0,
                    CompanyDivisionName = p.CompanyDivision?.Name,
                    BatchNo = b.BatchNo,
                    ExpiryDate = b.ExpiryDate,
                    ClosingQty = b.OpeningQty,
                    ValuationBasis = FormatBasisLabel(basis, includeGst),
                    Rate = rate,
                    StockValue = b.OpeningQty * rate,
                    CostValue = b.OpeningQty * b.NPR * taxFactor,
                    SaleValue = b.OpeningQty * b.SaleRate * taxFactor,
                    MRPValue = b.OpeningQty * b.MRP * taxFactor
                };
            })
            .OrderBy(r => r.CompanyName).ThenBy(r => r.ProductName).ThenBy(r => r.ProductCode)
            .ToList();
    }

    /// <summary>
    /// A snapshot rate takes priority over the display row's batch rate. For example, a snapshot
    /// NPR of 80 with 12% GST gives 80 × 1.12 = 89.6, and a closing quantity of 10 yields a stock
    /// value of 896.
    /// </summary>
    private static StockValuationRow ToValuationRow(ReportDisplayRow row, ReportValuationBasis basis,
        ValuationRateSnapshot? historicalRate, decimal taxFactor, bool includeGst)
    {
        var rate = (historicalRate?.Resolve(basis) ?? ResolveDisplayRate(row, basis)) * taxFactor;
        return new StockValuationRow
        {
            ProductId = row.ProductId,
            ProductCode = row.ProductCode ?? string.Empty,
            ProductName = row.ProductName ?? string.Empty,
            CompanyName = row.CompanyName,
            CompanyDivisionId = row.CompanyDivisionId,
            CompanyDivisionName = row.CompanyDivisionName,
            BatchNo = row.BatchNo,
            ExpiryDate = row.ExpiryDate,
            ClosingQty = row.ClosingQty,
            ValuationBasis = FormatBasisLabel(basis, includeGst),
            Rate = rate,
            StockValue = row.ClosingQty * rate,
            CostValue = row.ClosingQty * (historicalRate?.Npr ?? row.BatchNpr) * taxFactor,
            SaleValue = row.ClosingQty * (historicalRate?.SaleRate1 ?? row.BatchPtr) * taxFactor,
            MRPValue = row.ClosingQty * (historicalRate?.Mrp ?? row.BatchMrp) * taxFactor
        };
    }
    private static string FormatBasisLabel(ReportValuationBasis basis, bool includeGst)
        => includeGst ? GetBasisLabel(basis) + " + GST" : GetBasisLabel(basis);

    /// <summary>
    /// Converts a percentage to a multiplier, so 12 gives 1.12. Zero or negative percentages give
    /// 1.
    /// </summary>
    private static decimal GstFactor(decimal taxPercent)
        => taxPercent > 0 ? 1m + taxPercent / 100m : 1m;

    private async Task<Dictionary<int, decimal>> LoadTaxFactorsAsync(IEnumerable<int> productIds)
    {
        // Ids are reduced to distinct positive values. An empty set skips the database entirely.
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return new();
        using var ctx = _databaseManager.GetMasterContext();
        var rows = await ctx.Products
            .AsNoTracking()
            .Include(p => p.Tax)
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, Rate = p.Tax != null ? p.Tax.Rate : 0m })
            .ToListAsync();
        // Products with no tax record were mapped to a rate of 0, so their factor is 1.
        return rows.ToDictionary(r => r.Id, r => GstFactor(r.Rate));
    }

    private async Task<Dictionary<(int ProductId, string BatchKey), ValuationRateSnapshot>> GetRatesAsOfAsync(
        DateTime asOf,
        IEnumerable<int> productIds)
    {
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        var historicalRates = new Dictionary<(int ProductId, string BatchKey), ValuationRateSnapshot>();
        if (ids.Count == 0)
            return historicalRates;

        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        // Documents are compared with "less than the next day", so any time on the as-of date
        // still counts.
        var endExclusive = asOf.Date.AddDays(1);
        using var yearDb = _databaseManager.GetActiveYearContext();

        // Ids of purchase invoice series marked as having no stock effect. Invoices in these
        // series are removed below.
        var nonStockInvoiceSeriesIds = await yearDb.DocumentSeries
            .AsNoTracking()
            .Where(s => s.DocumentType == DocumentType.PurchaseInvoice && !s.StockEffect)
            .Select(s => s.Id)
            .ToListAsync();

        // Invoice lines without a batch are ignored. Lines linked to a source challan are also
        // left out, since the challan's own lines are read separately below.
        var invoiceRates = await yearDb.PurchaseInvoiceItems
            .AsNoTracking()
            .Where(i => ids.Contains(i.ProductId)
                        && i.BatchNo != null
                        && i.SourceChallanNo == null)
            .Join(yearDb.PurchaseInvoices.AsNoTracking().Where(i => i.InvoiceDate < endExclusive),
                item => item.PurchaseInvoiceId,
                invoice => invoice.Id,
                (item, invoice) => new ValuationRateSnapshot
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo!,
                    DocumentDate = invoice.InvoiceDate,
                    CreatedDate = invoice.CreatedDate,
                    DocumentId = invoice.Id,
                    ItemId = item.Id,
                    IsOpening = false,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    SourceRate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    Epr = item.EffectivePurchaseRate,
                    Npr = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1
                })
            .ToListAsync();
        // Maps each invoice up to the date to its series. Invoices with no series are absent from
        // the map and are therefore kept.
        var invoiceSeriesById = await yearDb.PurchaseInvoices
            .AsNoTracking()
            .Where(i => i.InvoiceDate < endExclusive && i.DocumentSeriesId != null)
            .Select(i => new { i.Id, i.DocumentSeriesId })
            .ToDictionaryAsync(x => x.Id, x => x.DocumentSeriesId);
        // Drops invoice-line snapshots whose invoice belongs to a series without stock effect.
        invoiceRates.RemoveAll(r => invoiceSeriesById.TryGetValue(r.DocumentId, out var seriesId)
                                   && seriesId is { } id
                                   && nonStockInvoiceSeriesIds.Contains(id));

        var challanRates = await yearDb.PurchaseChallanItems
            .AsNoTracking()
            .Where(i => ids.Contains(i.ProductId) && i.BatchNo != null)
            .Join(yearDb.PurchaseChallans.AsNoTracking().Where(c => c.ChallanDate < endExclusive),
                item => item.PurchaseChallanId,
                challan => challan.Id,
                (item, challan) => new ValuationRateSnapshot
                {
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo!,
                    DocumentDate = challan.ChallanDate,
                    CreatedDate = challan.CreatedDate,
                    DocumentId = challan.Id,
                    ItemId = item.Id,
                    IsOpening = false,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    SourceRate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Mrp = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    Epr = item.EffectivePurchaseRate,
                    Npr = item.NetPurchaseRate,
                    SaleRate1 = item.SaleRate1
                })
            .ToListAsync();

        // Opening batch rates for the current financial year are dated at the year start.
        // CreatedDate is set to the minimum value, so within ties they sort after any document
        // rows.
        var openingRates = await yearDb.ProductOpeningBatches
            .AsNoTracking()
            .Join(yearDb.ProductOpeningStocks
                    .AsNoTracking()
                    .Where(s => s.FinancialYearId == fy.FinancialYearId
                                && ids.Contains(s.ProductId)),
                batch => batch.ProductOpeningStockId,
                stock => stock.Id,
                (batch, stock) => new ValuationRateSnapshot
                {
                    ProductId = stock.ProductId,
                    BatchNo = batch.BatchNo,
                    DocumentDate = fy.FyStartDate,
                    CreatedDate = DateTime.MinValue,
                    IsOpening = true,
                    Mrp = batch.MRP,
                    PurchaseRate = batch.PurchaseRate,
                    Epr = batch.EffectivePurchaseRate,
                    Npr = batch.NetPurchaseRate,
                    SaleRate1 = batch.SaleRate1
                })
            .ToListAsync();

        var allRates = openingRates
            .Concat(invoiceRates)
            .Concat(challanRates)
            .ToList();
        // Must run before grouping. Otherwise missing purchase, effective and net rates on
        // document lines would read as zero when chosen.
        foreach (var rate in allRates)
            rate.CompleteCalculatedRates();

        // Grouping uses the same trimmed, upper-cased batch key as the lookup in GetRowsAsync.
        foreach (var group in allRates.GroupBy(r => (r.ProductId, r.BatchNo.Trim().ToUpperInvariant())))
        {
            // Picks the most recent document date. On the same date a purchase document beats the
            // opening batch, because the descending 1/0 sort places non-opening rows first.
            // Remaining ties go to the latest creation time, then the highest document id, then
            // the highest item id.
            historicalRates[group.Key] = group
                .OrderByDescending(r => r.DocumentDate.Date)
                .ThenByDescending(r => r.IsOpening ? 0 : 1)
                .ThenByDescending(r => r.CreatedDate)
                .ThenByDescending(r => r.DocumentId)
                .ThenByDescending(r => r.ItemId)
                .First();
        }

        return historicalRates;
    }

    /// <summary>
    /// One candidate rate per document line or opening batch. PurchaseRate, Epr and Npr are
    /// settable so CompleteCalculatedRates can fill them in after loading.
    /// </summary>
    private sealed class ValuationRateSnapshot
    {
        public int ProductId { get; init; }
        public string BatchNo { get; init; } = string.Empty;
        public DateTime DocumentDate { get; init; }
        public DateTime CreatedDate { get; init; }
        public int DocumentId { get; init; }
        public int ItemId { get; init; }
        public bool IsOpening { get; init; }
        public decimal Qty { get; init; }
        public decimal FreeQty { get; init; }
        public decimal SourceRate { get; init; }
        public decimal Discount1 { get; init; }
        public decimal Discount2 { get; init; }
        public decimal Discount3 { get; init; }
        public decimal Mrp { get; init; }
        public decimal PurchaseRate { get; set; }
        public decimal Epr { get; set; }
        public decimal Npr { get; set; }
        public decimal SaleRate1 { get; init; }

        /// <summary>
        /// PTR and sale rate both read SaleRate1. Any other basis reads the net purchase rate.
        /// </summary>
        public decimal Resolve(ReportValuationBasis basis) => basis switch
        {
            ReportValuationBasis.Mrp => Mrp,
            ReportValuationBasis.PurchaseRate => PurchaseRate,
            ReportValuationBasis.Epr => Epr,
            ReportValuationBasis.Ptr => SaleRate1,
            ReportValuationBasis.SaleRate => SaleRate1,
            _ => Npr
        };

        public void CompleteCalculatedRates()
        {
            // Opening snapshots carry no quantity, source rate or discounts, so their stored rates
            // are used as they are.
            if (IsOpening)
                return;

            // Only zero or negative stored rates are replaced. Npr is derived after Epr so it can
            // use an Epr filled in just above.
            if (PurchaseRate <= 0)
                PurchaseRate = SourceRate;
            if (Epr <= 0)
                Epr = TransactionDiscountService.CalculateEpr(Qty, SourceRate, Discount3, Discount1, Discount2);
            if (Npr <= 0)
                Npr = new RateCalculationService().CalculateNPR(Epr, SourceRate, Qty, FreeQty);
        }
    }

    private static decimal ResolveProductRate(Product product, ReportValuationBasis basis) => basis switch
    {
        ReportValuationBasis.Mrp => product.Mrp,
        ReportValuationBasis.PurchaseRate => product.PurchaseRate,
        ReportValuationBasis.Epr => product.EffectivePurchaseRate,
        ReportValuationBasis.Ptr => product.SaleRate1,
        ReportValuationBasis.SaleRate => product.SaleRate1,
        _ => product.NetPurchaseRate
    };

    /// <summary>
    /// Fallback rates from the statement row's batch columns. The purchase rate basis reads the
    /// batch PTS, and both PTR and sale rate read the batch PTR.
    /// </summary>
    private static decimal ResolveDisplayRate(ReportDisplayRow row, ReportValuationBasis basis) => basis switch
    {
        ReportValuationBasis.Mrp => row.BatchMrp,
        ReportValuationBasis.PurchaseRate => row.BatchPts,
        ReportValuationBasis.Epr => row.BatchEpr,
        ReportValuationBasis.Ptr => row.BatchPtr,
        ReportValuationBasis.SaleRate => row.BatchPtr,
        _ => row.BatchNpr
    };

    /// <summary>
    /// Rates for the opening path. Both PTR and sale rate read the batch's single sale rate.
    /// </summary>
    private static decimal ResolveBatchRate(StockBatch batch, ReportValuationBasis basis) => basis switch
    {
        ReportValuationBasis.Mrp => batch.MRP,
        ReportValuationBasis.PurchaseRate => batch.PurchaseRate,
        ReportValuationBasis.Epr => batch.EPR,
        ReportValuationBasis.Ptr => batch.SaleRate,
        ReportValuationBasis.SaleRate => batch.SaleRate,
        _ => batch.NPR
    };
}
