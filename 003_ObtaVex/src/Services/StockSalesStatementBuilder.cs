/*
 * Builds a stock and sales statement: for each product, or for each batch of a product, it works
 * out opening stock, movements in the period and closing stock, and returns display rows.
 * BuildAsync reads products and main companies from the master context and movement totals from
 * the active-year context. For each product or batch it makes a pair of rows through
 * BuildItemRows: a quantity line, then an amount line valued by BuildAmountRow. ApplyGrouping then
 * adds group headings, labels and totals. While the rows are built, the series choice stays in
 * SeriesGate.Value so KeepMovementSeries can filter movements, and it is cleared when the build
 * ends.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Stock sales statement.</summary>
public sealed partial class StockSalesStatementBuilder
{
    /// <summary>
    /// Source of both database contexts; each call to BuildAsync opens and disposes its own pair.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public StockSalesStatementBuilder(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Returns an empty list when an explicit division filter matches nothing or no product passes
    /// the filters; otherwise rows ordered by item name, then grouped.
    /// </summary>
    public async Task<List<ReportDisplayRow>> BuildAsync(ReportRunOptions options)
    {
        // A missing statement option set falls back to defaults, and legacy fields are normalized
        // before any option is read.
        var stmt = options.StockSalesStatement ?? new StockSalesStatementOptions();
        stmt.NormalizeLegacyFields();
        // The report-wide GST flag can only switch GST on here, never off.
        if (options.StockValueIncludeGst)
            stmt.WithGst = true;

        var from = options.Filter.FromDate.Date;
        var to = options.Filter.ToDate.Date;
        // A From date later than To is swapped, so the period is always from the earlier date to
        // the later one, with both ends as whole dates.
        if (to < from) (from, to) = (to, from);

        // The master context supplies products, divisions and main companies; the year context
        // supplies batches and movement totals.
        using var master = _databaseManager.GetMasterContext();
        using var year = _databaseManager.GetActiveYearContext();

        // Any division, main company or cycle-day setting counts as an explicit filter, so a
        // filter that resolves to no divisions yields no rows rather than every product.
        bool hasExplicitDivisionFilter =
            (stmt.CompanyDivisionIds.Count > 0 || stmt.MainCompanyIds.Count > 0 ||
             (stmt.MainCompanyId.HasValue && stmt.MainCompanyId.Value > 0) ||
             stmt.StatementCycleDay.HasValue);
        var divisionFilter = await ResolveDivisionFilterAsync(master, stmt);
        if (hasExplicitDivisionFilter && divisionFilter.Count == 0)
            return new List<ReportDisplayRow>();

        // Products without a division are dropped whenever an explicit filter is active, and an
        // empty ProductIds list means every product.
        var products = await master.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision)
            .Include(p => p.Tax)
            .Where(p => (!options.ActiveOnly || p.IsActive)
                && (!hasExplicitDivisionFilter || (p.CompanyDivisionId.HasValue && divisionFilter.Contains(p.CompanyDivisionId.Value)))
                && (options.ProductIds.Count == 0 || options.ProductIds.Contains(p.Id)))
            .ToListAsync();

        if (products.Count == 0)
            return new List<ReportDisplayRow>();

        var mainCompanies = await master.MainCompanies.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        var productIds = products.Select(p => p.Id).ToList();
        // Pending challans count if either the statement or the report options ask for them.
        var includeChallan = stmt.IncludePendingChallan || options.IncludePendingChallan;
        var choice = SeriesDocumentChoice.From(options);
        // Stock-only documents are counted unless the scope is Accounting; BuildItemRows takes
        // their share back out of purchases and sales when they are not counted.
        var includeStockOnly = choice.Scope != DocumentSeriesScope.Accounting;
        // Set before any movement query and reset in the finally block, so KeepMovementSeries sees
        // this choice for the whole build and no choice after it.
        SeriesGate.Value = choice;
        try
        {
        // Everything before the period, from the earliest date to the day before From, gives the
        // movement that turns stored opening stock into opening stock at the start of the period.
        var beforeAgg = await LoadMovementAggregatesAsync(year, productIds, DateTime.MinValue, from.AddDays(-1), includeChallan);
        var periodAgg = await LoadMovementAggregatesAsync(year, productIds, from, to, includeChallan);

        var flatRows = new List<ReportDisplayRow>();

        if (stmt.BatchWise)
        {
            // Only Primary stock batches give a batch its stored opening quantity and its rates.
            var batches = await year.StockBatches
                .AsNoTracking()
                .Where(b => productIds.Contains(b.ProductId) && b.StockType == "Primary")
                .ToListAsync();

            var beforeBatch = await LoadBatchMovementAggregatesAsync(year, productIds, DateTime.MinValue, from.AddDays(-1), includeChallan);
            var periodBatch = await LoadBatchMovementAggregatesAsync(year, productIds, from, to, includeChallan);

            foreach (var product in products.OrderBy(p => p.ItemName))
            {
                var productBatches = batches.Where(b => b.ProductId == product.Id).ToList();
                // A product's batch list joins its Primary batches with the batches that moved in
                // the period, compared without regard to case. A batch that moved only before the
                // period and has no Primary record gets no row.
                var batchKeys = productBatches.Select(b => NormalizeBatch(b.BatchNo))
                    .Union(periodBatch.Keys.Where(k => k.ProductId == product.Id).Select(k => k.BatchNo))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                foreach (var batchNo in batchKeys.OrderBy(b => b))
                {
                    // This is null when the batch number came only from period movements; opening
                    // then starts from zero and the rates fall back to the product's rates.
                    var batch = productBatches.FirstOrDefault(b =>
                        string.Equals(NormalizeBatch(b.BatchNo), batchNo, StringComparison.OrdinalIgnoreCase));
                    beforeBatch.TryGetValue(new BatchKey(product.Id, batchNo), out var beforeB);
                    periodBatch.TryGetValue(new BatchKey(product.Id, batchNo), out var periodB);
                    // A batch with no movement in a window counts as all-zero movement.
                    beforeB ??= new MovementAggregate();
                    periodB ??= new MovementAggregate();

                    // Example: stored opening 100, inward 30 and outward 50 before the period give
                    // opening 80; inward 20 and outward 45 in the period then give closing 55.
                    var openingPhysical = (batch?.OpeningQty ?? 0) + beforeB.InwardPhysical - beforeB.OutwardPhysical;
                    var openingFree = (batch?.OpeningFreeQty ?? 0) + beforeB.InwardFree - beforeB.OutwardFree;
                    var closingPhysical = openingPhysical + periodB.InwardPhysical - periodB.OutwardPhysical;
                    var closingFree = openingFree + periodB.InwardFree - periodB.OutwardFree;

                    if (!ShouldIncludeRow(stmt, openingPhysical, closingPhysical, periodB))
                        continue;

                    // The batch movement drives the quantities, while the product-level aggregates
                    // are passed alongside it.
                    flatRows.AddRange(BuildItemRows(product, mainCompanies, stmt, batchNo, batch,
                        openingPhysical, openingFree, closingPhysical, closingFree, periodB,
                        beforeAgg.GetValueOrDefault(product.Id), periodAgg.GetValueOrDefault(product.Id), includeStockOnly));
                }
            }
        }
        else
        {
            foreach (var product in products.OrderBy(p => p.ItemName))
            {
                beforeAgg.TryGetValue(product.Id, out var before);
                periodAgg.TryGetValue(product.Id, out var period);
                before ??= new MovementAggregate();
                period ??= new MovementAggregate();

                // Without batches, the product's own stored opening quantities are the starting
                // point, with the same arithmetic as the batch branch.
                var openingPhysical = product.OpeningQty + before.InwardPhysical - before.OutwardPhysical;
                var openingFree = product.OpeningFreeQty + before.InwardFree - before.OutwardFree;
                var closingPhysical = openingPhysical + period.InwardPhysical - period.OutwardPhysical;
                var closingFree = openingFree + period.InwardFree - period.OutwardFree;

                if (!ShouldIncludeRow(stmt, openingPhysical, closingPhysical, period))
                    continue;

                flatRows.AddRange(BuildItemRows(product, mainCompanies, stmt, null, null,
                    openingPhysical, openingFree, closingPhysical, closingFree, period, before, period, includeStockOnly));
            }
        }

        // Rows are grouped only after every product has been processed, because group and grand
        // totals read both the quantity line and the amount line.
        return ApplyGrouping(flatRows, stmt, options.GroupDisplay, options.GroupHierarchy);
        }
        finally
        {
            // Runs on every exit, including exceptions, so a later build without a series choice
            // keeps every movement.
            SeriesGate.Value = null;
        }
    }

    /// <summary>
    /// With no choice set, every series is kept; otherwise the choice decides for the series id and
    /// its restricted ids.
    /// </summary>
    private static bool KeepMovementSeries(int? seriesId, IEnumerable<int>? restrictedIds)
        => SeriesGate.Value is not { } choice || choice.Allows(seriesId, restrictedIds);

    private static bool ShouldIncludeRow(
        StockSalesStatementOptions stmt,
        decimal opening,
        decimal closing,
        MovementAggregate period)
    {
        // Only opening and closing are checked here. Opening 0, purchase 10 and sales 10 give
        // closing 0, so the row is dropped even though stock moved in the period.
        if (stmt.OmitZeroClosing && closing == 0 && opening == 0)
            return false;

        if (stmt.OmitNoTransaction)
        {
            // Free-quantity movements are not part of this test, so a row whose only movement is
            // free units counts as having no transaction.
            var hasMovement = opening != 0 || closing != 0
                || period.PurchasePhysical != 0 || period.PurchaseReturnPhysical != 0
                || period.SalesPhysical != 0 || period.SalesChallanPhysical != 0 || period.SalesReturnPhysical != 0
                || period.AdjustedAdd != 0 || period.AdjustedLess != 0;
            if (!hasMovement)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Opening and closing are already computed from all movements; this method only chooses the
    /// columns shown between them and values the rows.
    /// </summary>
    private IEnumerable<ReportDisplayRow> BuildItemRows(
        Product product,
        Dictionary<int, string> mainCompanies,
        StockSalesStatementOptions stmt,
        string? batchNo,
        StockBatch? batch,
        decimal openingPhysical,
        decimal openingFree,
        decimal closingPhysical,
        decimal closingFree,
        MovementAggregate period,
        MovementAggregate? before,
        MovementAggregate? periodProduct,
        bool includeStockOnly)
    {
        before ??= new MovementAggregate();
        periodProduct ??= period;

        var purchaseReturnPhysical = period.PurchaseReturnPhysical;
        var purchaseReturnFree = period.PurchaseReturnFree;
        var salesReturnPhysical = period.SalesReturnPhysical;
        var salesReturnFree = period.SalesReturnFree;
        var adjusted = period.AdjustedAdd - period.AdjustedLess;

        // When stock-only documents are excluded, their share is subtracted. Example: a purchase
        // of 50 with 20 stock-only shows 30.
        var purchasePhysical = includeStockOnly ? period.PurchasePhysical : period.PurchasePhysical - period.StockOnlyPurchasePhysical;
        var purchaseFree = includeStockOnly ? period.PurchaseFree : period.PurchaseFree - period.StockOnlyPurchaseFree;
        var salesPhysical = includeStockOnly ? period.SalesPhysical : period.SalesPhysical - period.StockOnlySalesPhysical;
        var salesFree = includeStockOnly ? period.SalesFree : period.SalesFree - period.StockOnlySalesFree;
        var salesAmount = includeStockOnly ? period.SalesAmount : period.SalesAmount - period.StockOnlySalesAmount;
        var salesDiscount = includeStockOnly ? period.SalesDiscount : period.SalesDiscount - period.StockOnlySalesDiscount;
        var salesTax = includeStockOnly ? period.SalesTax : period.SalesTax - period.StockOnlySalesTax;
        var salesPtrAmount = includeStockOnly ? period.SalesPtrAmount : period.SalesPtrAmount - period.StockOnlySalesPtrAmount;
        var salesFreeAmount = includeStockOnly ? period.SalesFreeAmount : period.SalesFreeAmount - period.StockOnlySalesFreeAmount;

        // The despatch money value comes from the billed sales amount, discount, tax and PTR
        // amount, in the form chosen by DespatchValueMode.
        var despatchAmount = ResolveDespatchAmountRaw(salesAmount, salesDiscount, salesTax, salesPtrAmount, stmt.DespatchValueMode);

        var netPurchase = purchasePhysical - purchaseReturnPhysical;
        var netPurchaseFree = purchaseFree - purchaseReturnFree;
        // With the default receipt mode, Received is purchase net of returns; other modes show
        // gross purchase. Example: purchase 40 and return 5 show 35 by default, 40 otherwise.
        var received = stmt.ReceiptMode == default(StockReceiptDisplayMode) ? netPurchase : purchasePhysical;
        var receivedFree = stmt.ReceiptMode == default(StockReceiptDisplayMode) ? netPurchaseFree : purchaseFree;
        var despatch = salesPhysical;
        var despatchFree = salesFree;
        // Special sales are left out of regular sales, and the result is floored at zero.
        var regularSales = Math.Max(0m, salesPhysical - period.SalesSpecialPhysical);
        // The suggested order covers regular sales times the multiplier, less closing stock, and
        // is never negative. Example: regular sales 30 at multiplier 1.5 with closing 20 suggests
        // 25.
        var orderQty = stmt.ShowOrderColumn
            ? Math.Max(0m, regularSales * stmt.OrderMultiplier - closingPhysical)
            : 0m;

        var division = product.CompanyDivision;
        // The company name prefers the division's main company when it is known, then the
        // division's name, then "Unclassified".
        var companyName = division?.MainCompanyId is int mainCompanyId && mainCompanies.TryGetValue(mainCompanyId, out var mainCompanyName)
            ? mainCompanyName
            : division?.Name ?? "Unclassified";

        // Batch rates fall back to product rates one by one, so a row without a batch carries only
        // product rates.
        var qtyRow = new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            StatementLineType = "Qty",
            ProductId = product.Id,
            ProductCode = product.Code,
            ProductName = product.ItemName,
            Pack = product.Pack,
            BatchNo = batchNo,
            ExpiryDate = batch?.ExpiryDate,
            BatchMrp = batch?.MRP ?? product.Mrp,
            BatchPts = batch?.PurchaseRate ?? product.PurchaseRate,
            BatchPtr = batch?.SaleRate ?? product.SaleRate1,
            BatchEpr = batch?.EPR ?? product.EffectivePurchaseRate,
            BatchNpr = batch?.NPR ?? product.NetPurchaseRate,
            CompanyName = companyName,
            CompanyDivisionId = division?.Id ?? 0,
            CompanyDivisionName = division?.Name,
            NPR = product.NetPurchaseRate,
            MRP = product.Mrp
        };

        // Each column is written through its own display mode. Received and Despatch take the
        // first saved config under their alternative names.
        ApplyColumnQty(qtyRow, stmt, "Opening", openingPhysical, openingFree, (r, q, f) =>
        {
            r.OpeningQty = q;
            r.OpeningFreeQty = f;
        });
        ApplyColumnQty(qtyRow, stmt, received, receivedFree, (r, q, f) =>
        {
            r.ReceivedQty = q;
            r.ReceivedFreeQty = f;
        }, new[] { "Received", "Purchase" });
        ApplyColumnQty(qtyRow, stmt, "Purchase", purchasePhysical, purchaseFree, (r, q, f) =>
        {
            r.PurchaseQty = q;
            r.PurchaseFreeQty = f;
        });
        ApplyColumnQty(qtyRow, stmt, "PurchaseReturn", purchaseReturnPhysical, purchaseReturnFree, (r, q, f) =>
        {
            r.PurchaseReturnQty = q;
            r.PurchaseReturnFreeQty = f;
        });
        ApplyColumnQty(qtyRow, stmt, despatch, despatchFree, (r, q, f) =>
        {
            r.DespatchQty = q;
            r.DespatchFreeQty = f;
        }, new[] { "Despatch", "Sales" });
        ApplyColumnQty(qtyRow, stmt, "Sales", salesPhysical, salesFree, (r, q, f) =>
        {
            r.SalesQty = q;
            r.SalesFreeQty = f;
        });
        ApplyColumnQty(qtyRow, stmt, "SalesReturn", salesReturnPhysical, salesReturnFree, (r, q, f) =>
        {
            r.SalesReturnQty = q;
            r.SalesReturnFreeQty = f;
        });
        // Adjusted is a net figure with no free part, so it shows the same value whatever its
        // display mode.
        ApplyColumnQty(qtyRow, stmt, "Adjusted", adjusted, 0m, (r, q, f) =>
        {
            r.AdjustedQty = q;
            r.AdjustedFreeQty = f;
        });
        ApplyColumnQty(qtyRow, stmt, "Closing", closingPhysical, closingFree, (r, q, f) =>
        {
            r.ClosingQty = q;
            r.ClosingFreeQty = f;
            // FreeQty mirrors the closing free figure as displayed, which is zero unless Closing
            // shows free separately.
            r.FreeQty = f;
        });
        ApplyColumnQty(qtyRow, stmt, "Order", orderQty, 0m, (r, q, f) =>
        {
            r.OrderQty = q;
        });

        // Qty and StockValue use the displayed closing quantity, so under QtyOnly the free units
        // are excluded. ClosingAmount also values the displayed free part at the free basis.
        // Example: 10 billed and 2 free at rate 5 give StockValue 50; with a free basis rate of 3,
        // ClosingAmount is 56.
        qtyRow.Qty = qtyRow.ClosingQty;
        var closingRate = ResolveProductRate(product, stmt.ClosingValueBasis, stmt);
        qtyRow.StockValue = qtyRow.ClosingQty * closingRate;
        qtyRow.ClosingAmount = AmountForColumn(stmt, "Closing", qtyRow.ClosingQty, qtyRow.ClosingFreeQty, product, stmt.ClosingValueBasis);
        qtyRow.DisplayRate = closingRate;
        qtyRow.SaleValue = salesPhysical;

        // Each product or batch always yields exactly this pair, in this order; ApplyGrouping
        // tells the two lines apart by StatementLineType.
        return new List<ReportDisplayRow>
        {
            qtyRow,
            BuildAmountRow(qtyRow, product, stmt, period, purchaseReturnPhysical, salesReturnPhysical, orderQty, despatchAmount, salesFreeAmount)
        };
    }

    /// <summary>
    /// The amount line reuses the quantity columns to hold money, valuing the displayed quantities
    /// of the quantity line rather than the raw movement figures.
    /// </summary>
    private static ReportDisplayRow BuildAmountRow(
        ReportDisplayRow qtyRow,
        Product product,
        StockSalesStatementOptions stmt,
        MovementAggregate period,
        decimal purchaseReturnPhysical,
        decimal salesReturnPhysical,
        decimal orderQty,
        decimal billedSaleValue,
        decimal billedSalesFreeAmount)
    {
        // Only key and grouping fields are copied, so the amount line lines up with its quantity
        // line in amtLookup and in the groups.
        var row = new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data,
            StatementLineType = "Amt",
            ProductId = qtyRow.ProductId,
            BatchNo = qtyRow.BatchNo,
            CompanyName = qtyRow.CompanyName,
            CompanyDivisionId = qtyRow.CompanyDivisionId,
            CompanyDivisionName = qtyRow.CompanyDivisionName
        };

        AssignAmountPair(stmt, "Opening", qtyRow.OpeningQty, qtyRow.OpeningFreeQty, product, stmt.OpeningValueBasis, (main, free) =>
        {
            row.OpeningAmount = main + free;
            row.OpeningQty = main;
            row.OpeningFreeQty = free;
        });
        AssignAmountPair(stmt, "Received", qtyRow.ReceivedQty, qtyRow.ReceivedFreeQty, product, stmt.ReceivedValueBasis, (main, free) =>
        {
            row.ReceivedAmount = main + free;
            row.ReceivedQty = main;
            row.ReceivedFreeQty = free;
        });
        // Purchase, and Purchase Return below, are valued at the Received value basis; neither has
        // a separate amount field.
        AssignAmountPair(stmt, "Purchase", qtyRow.PurchaseQty, qtyRow.PurchaseFreeQty, product, stmt.ReceivedValueBasis, (main, free) =>
        {
            row.PurchaseQty = main;
            row.PurchaseFreeQty = free;
        });
        // Purchase return money is filled in only when returns are shown as their own column.
        if (stmt.ReceiptMode == StockReceiptDisplayMode.PurchaseAndReturnSeparate)
        {
            AssignAmountPair(stmt, "PurchaseReturn", qtyRow.PurchaseReturnQty, qtyRow.PurchaseReturnFreeQty, product, stmt.ReceivedValueBasis, (main, free) =>
            {
                row.PurchaseReturnQty = main;
                row.PurchaseReturnFreeQty = free;
            });
        }

        AssignDespatchAmountPair(stmt, qtyRow, product, row, billedSaleValue, billedSalesFreeAmount);

        // In this mode Sales shows billed money, with free money only if Sales or Despatch shows
        // free separately. Sales Return takes its money straight from the period return amounts,
        // not from quantity times rate.
        if (stmt.DespatchMode == StockDespatchDisplayMode.SalesAndReturnSeparate)
        {
            row.SalesQty = billedSaleValue;
            row.SalesFreeQty = UsesQtyFreeSeparate(stmt, "Sales", "Despatch") ? billedSalesFreeAmount : 0m;
            if (UsesQtyFreeSeparate(stmt, "SalesReturn"))
            {
                row.SalesReturnQty = period.SalesReturnAmount;
                row.SalesReturnFreeQty = period.SalesReturnFreeAmount;
            }
            else
            {
                row.SalesReturnQty = period.SalesReturnAmount;
                row.SalesReturnFreeQty = 0m;
            }
        }

        AssignAmountPair(stmt, "Adjusted", qtyRow.AdjustedQty, qtyRow.AdjustedFreeQty, product, stmt.AdjustedValueBasis, (main, free) =>
        {
            row.AdjustedAmount = main + free;
            row.AdjustedQty = main;
            row.AdjustedFreeQty = free;
        });
        AssignAmountPair(stmt, "Closing", qtyRow.ClosingQty, qtyRow.ClosingFreeQty, product, stmt.ClosingValueBasis, (main, free) =>
        {
            row.ClosingAmount = main + free;
            row.ClosingQty = main;
            row.ClosingFreeQty = free;
        });
        // Suggested orders are always valued at purchase rate, with no free part.
        AssignAmountPair(stmt, "Order", orderQty, 0m, product, ReportValuationBasis.PurchaseRate, (main, free) =>
        {
            row.OrderAmount = main + free;
            row.OrderQty = main;
        });

        // On the amount line, StockValue equals the closing money total, and the rate is set to
        // zero.
        row.StockValue = row.ClosingAmount;
        row.DisplayRate = 0m;
        return row;
    }

    /// <summary>
    /// Decides how despatch money is split between the main column and the free column, and writes
    /// the result into the amount row.
    /// </summary>
    private static void AssignDespatchAmountPair(
        StockSalesStatementOptions stmt,
        ReportDisplayRow qtyRow,
        Product product,
        ReportDisplayRow amountRow,
        decimal billedSaleValue,
        decimal billedSalesFreeAmount)
    {
        var saleValue = billedSaleValue;
        var freeValue = billedSalesFreeAmount;
        // Free money is estimated only when billing recorded none. The quantity line holds a
        // nonzero free despatch figure only when the free part is shown separately.
        if (freeValue == 0 && qtyRow.DespatchFreeQty != 0)
        {
            var config = ResolveQtyFreeConfig(stmt, new[] { "Despatch", "Sales" });
            freeValue = qtyRow.DespatchFreeQty * ResolveProductRate(product, config.FreeAmountBasis, stmt);
        }

        var separateFree = UsesQtyFreeSeparate(stmt, "Despatch", "Sales");

        // In sales-and-return-separate mode, or when free is not separate, despatch shows one
        // combined figure. Otherwise it is split. Example: sales 1000 and free 80 give 1000 and 80
        // with a total of 1080; the combined form shows 1080.
        if (stmt.DespatchMode == StockDespatchDisplayMode.SalesAndReturnSeparate)
        {
            amountRow.DespatchAmount = saleValue + freeValue;
            amountRow.DespatchQty = saleValue + freeValue;
            amountRow.DespatchFreeQty = 0m;
            return;
        }

        if (!separateFree)
        {
            var total = saleValue + freeValue;
            amountRow.DespatchAmount = total;
            amountRow.DespatchQty = total;
            amountRow.DespatchFreeQty = 0m;
            return;
        }

        amountRow.DespatchAmount = saleValue + freeValue;
        amountRow.DespatchQty = saleValue;
        amountRow.DespatchFreeQty = freeValue;
    }

    /// <summary>
    /// Returns true as soon as any listed key shows free separately. ResolveQtyFreeConfig uses only
    /// the first saved config, so the two can differ when alternative names hold different modes.
    /// </summary>
    private static bool UsesQtyFreeSeparate(StockSalesStatementOptions stmt, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (stmt.GetColumnConfig(key).QtyMode == StockQtyDisplayMode.QtyAndFreeSeparate)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The column config shared by alternative column names: the first key with a saved config,
    /// else the default config of the first key.
    /// </summary>
    private static StockStatementColumnConfig ResolveQtyFreeConfig(StockSalesStatementOptions stmt, string[] keys)
    {
        foreach (var key in keys)
        {
            // Null entries are skipped, so a key saved as null falls through to the next name.
            if (stmt.ColumnConfigs != null && stmt.ColumnConfigs.TryGetValue(key, out var config) && config != null)
                return config;
        }

        // With no keys, the default config for the empty key is used.
        return stmt.GetColumnConfig(keys.Length > 0 ? keys[0] : string.Empty);
    }

    /// <summary>
    /// Shortcut for a column that has a single config name.
    /// </summary>
    private static void ApplyColumnQty(
        ReportDisplayRow row,
        StockSalesStatementOptions stmt,
        string key,
        decimal physical,
        decimal free,
        Action<ReportDisplayRow, decimal, decimal> assign)
        => ApplyColumnQty(row, stmt, physical, free, assign, new[] { key });

    /// <summary>
    /// Physical quantities include free units. QtyOnly shows the billed part alone, QtyPlusFree the
    /// whole physical quantity in one figure, and QtyAndFreeSeparate the billed part and the free
    /// part in their own columns. Example: 12 physical with 2 free shows 10, 12, or 10 + 2.
    /// </summary>
    private static void ApplyColumnQty(
        ReportDisplayRow row,
        StockSalesStatementOptions stmt,
        decimal physical,
        decimal free,
        Action<ReportDisplayRow, decimal, decimal> assign,
        string[] keys)
    {
        // Any mode other than QtyOnly and QtyAndFreeSeparate, QtyPlusFree included, shows the
        // whole physical figure.
        switch (ResolveQtyFreeConfig(stmt, keys).QtyMode)
        {
            case StockQtyDisplayMode.QtyOnly:
                assign(row, physical - free, 0m);
                break;
            case StockQtyDisplayMode.QtyAndFreeSeparate:
                assign(row, physical - free, free);
                break;
            default:
                assign(row, physical, 0m);
                break;
        }
    }

    /// <summary>
    /// Values a column: the main quantity at the column's value basis and the free quantity at the
    /// column's free amount basis.
    /// </summary>
    private static void AssignAmountPair(
        StockSalesStatementOptions stmt,
        string key,
        decimal qty,
        decimal freeQty,
        Product product,
        ReportValuationBasis basis,
        Action<decimal, decimal> assign)
    {
        // The free basis always comes from this exact key, even where the quantity display used an
        // alternative name.
        var config = stmt.GetColumnConfig(key);
        var main = qty * ResolveProductRate(product, basis, stmt);
        var free = freeQty * ResolveProductRate(product, config.FreeAmountBasis, stmt);
        assign(main, free);
    }

    private static decimal AmountForColumn(
        StockSalesStatementOptions stmt,
        string key,
        decimal qty,
        decimal freeQty,
        Product product,
        ReportValuationBasis basis)
    {
        decimal amount = 0m;
        // The callback writes into the local, so the returned total is the main value plus the
        // free value.
        AssignAmountPair(stmt, key, qty, freeQty, product, basis, (main, free) => amount = main + free);
        return amount;
    }

    /// <summary>
    /// On an amount row the quantity columns show money. A column whose quantity and free figures
    /// are both still empty takes its amount total.
    /// </summary>
    private static void CopyAmountValuesToDisplayQtyColumns(ReportDisplayRow row)
    {
        if (row.OpeningQty == 0m && row.OpeningFreeQty == 0m) row.OpeningQty = row.OpeningAmount;
        if (row.ReceivedQty == 0m && row.ReceivedFreeQty == 0m) row.ReceivedQty = row.ReceivedAmount;
        if (row.DespatchQty == 0m && row.DespatchFreeQty == 0m) row.DespatchQty = row.DespatchAmount;
        if (row.AdjustedQty == 0m && row.AdjustedFreeQty == 0m) row.AdjustedQty = row.AdjustedAmount;
        if (row.ClosingQty == 0m && row.ClosingFreeQty == 0m) row.ClosingQty = row.ClosingAmount;
        // Order has no free column, so only its main figure is checked.
        if (row.OrderQty == 0m) row.OrderQty = row.OrderAmount;
    }

    /// <summary>
    /// Groups the statement by company or division when the hierarchy asks for it (a heading row
    /// or an inline label per group, and a group total when division totals are on), then adds
    /// the grand total. Amount lines stay only when ShowAmountLines is set; totals still read them.
    /// </summary>
    private static List<ReportDisplayRow> ApplyGrouping(
        List<ReportDisplayRow> flatRows,
        StockSalesStatementOptions stmt,
        ReportGroupDisplay groupDisplay,
        List<ReportGroupLevel> groupHierarchy)
    {
        // Built from every row before amount lines are hidden, so totals can still read amounts. A
        // missing batch becomes the empty key, and a duplicate key keeps the first row found.
        var amtLookup = new Dictionary<(int productId, string batchKey, int divisionId), ReportDisplayRow>();
        foreach (var amountRow in flatRows.Where(r => r.StatementLineType == "Amt"))
            amtLookup.TryAdd((amountRow.ProductId, amountRow.BatchNo ?? string.Empty, amountRow.CompanyDivisionId), amountRow);

        var visibleRows = stmt.ShowAmountLines
            ? flatRows
            : flatRows.Where(r => r.StatementLineType != "Amt").ToList();
        var result = new List<ReportDisplayRow>();

        Func<ReportDisplayRow, string>? groupKey = null;
        // The first Company or Division level in the hierarchy decides the grouping, and any later
        // level is ignored. With neither level present, rows stay flat.
        foreach (var level in groupHierarchy)
        {
            if (level == ReportGroupLevel.Company)
            {
                groupKey = r => r.CompanyName ?? string.Empty;
                break;
            }

            if (level == ReportGroupLevel.Division)
            {
                groupKey = r => r.CompanyDivisionName ?? string.Empty;
                break;
            }
        }

        if (groupKey == null)
        {
            result.AddRange(visibleRows);
        }
        else
        {
            // Groups come out in the order their first row appears, which follows item names
            // rather than group names.
            foreach (var group in visibleRows.GroupBy(groupKey))
            {
                // A blank group key is labelled "(No Division)", even when grouping by company.
                var label = string.IsNullOrWhiteSpace(group.Key) ? "(No Division)" : group.Key;
                if (groupDisplay == ReportGroupDisplay.Heading)
                {
                    // The heading takes its division and company fields from the group's first
                    // row.
                    result.Add(new ReportDisplayRow
                    {
                        RowKind = ReportRowKind.DivisionHeading,
                        GroupLabel = label,
                        ProductName = label,
                        CompanyDivisionId = group.Select(r => r.CompanyDivisionId).FirstOrDefault(),
                        CompanyDivisionName = group.Select(r => r.CompanyDivisionName).FirstOrDefault(),
                        CompanyName = group.Select(r => r.CompanyName).FirstOrDefault()
                    });
                }
                else
                {
                    // In inline mode, every row in the group, amount lines included when shown,
                    // carries the label itself.
                    foreach (var row in group)
                        row.GroupLabel = label;
                }

                result.AddRange(group);
                if (stmt.ShowDivisionGrandTotalQty)
                    result.AddRange(SumRows(group, amtLookup, stmt, $"{label} Total", ReportRowKind.SubTotal));
            }
        }

        if (stmt.ShowGrandTotal)
            result.AddRange(SumRows(flatRows, amtLookup, stmt, "Grand Total", ReportRowKind.GrandTotal));
        return result;
    }
}
