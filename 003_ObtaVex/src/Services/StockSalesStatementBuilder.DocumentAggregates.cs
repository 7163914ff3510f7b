/*
 * Adds up one period's stock and money movements per product and batch, one method per document
 * type. Each method runs one query for lines dated from 'from' up to but not including 'to' whose
 * product is in productIds, then adds each line's figures into the MovementAggregate that
 * GetOrCreate returns for its product and batch number. The methods share only the two maps, so
 * calling several builds one combined aggregate, and calling one twice counts its lines twice. The
 * sales-side queries also apply SeriesGate.Value; the purchase, adjustment, expiry and transfer
 * queries do not.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Reports;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed partial class StockSalesStatementBuilder
{
    private static async Task AddPurchaseAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        // Half-open range: a purchase dated exactly 'to' falls in the next period.
        var items = await year.PurchaseItems.AsNoTracking()
            .Where(x => x.Purchase!.PurchaseDate >= from && x.Purchase.PurchaseDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.PurchasePhysical += item.PhysicalQty;
            entry.PurchaseFree += item.FreeQty;
            entry.PurchaseAmount += item.TotalAmount;
            // DrCr takes the line's Packing text; with several lines the last non-blank one read
            // wins, and the query sets no order.
            if (!string.IsNullOrWhiteSpace(item.Packing))
            {
                entry.DrCr = item.Packing;
            }

            // Packing changes only when the Product navigation is populated and its Packages is
            // non-empty.
            if (item.Product?.Packages is { Length: > 0 })
            {
                entry.Packing = item.Product.Packages!;
            }
        }
    }

    private static async Task AddPurchaseReturnAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseReturnItems.AsNoTracking()
            .Where(x => x.PurchaseReturn!.ReturnDate >= from && x.PurchaseReturn.ReturnDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // Returns record quantity and amount only; FreeQty is not read.
            entry.PurchaseReturnPhysical += item.PhysicalQty;
            entry.PurchaseReturnAmount += item.TotalAmount;
        }
    }

    private static async Task AddPurchaseChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseChallanItems.AsNoTracking()
            .Where(x => x.PurchaseChallan!.ChallanDate >= from && x.PurchaseChallan.ChallanDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // Challan quantities keep their own fields, but the amount joins PurchaseAmount, so
            // that total covers invoices and challans together.
            entry.PurchaseChallanPhysical += item.PhysicalQty;
            entry.PurchaseChallanFree += item.FreeQty;
            entry.PurchaseAmount += item.TotalAmount;
            if (!string.IsNullOrWhiteSpace(item.Packing))
            {
                entry.DrCr = item.Packing;
            }

            if (item.Product?.Packages is { Length: > 0 })
            {
                entry.Packing = item.Product.Packages!;
            }
        }
    }

    private static async Task AddPurchaseReturnChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseReturnChallanItems.AsNoTracking()
            .Where(x => x.PurchaseReturnChallan!.ChallanDate >= from && x.PurchaseReturnChallan.ChallanDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.PurchaseReturnChallanPhysical += item.PhysicalQty;
            // Own quantity field, with the amount pooled into PurchaseReturnAmount.
            entry.PurchaseReturnAmount += item.TotalAmount;
        }
    }

    private static async Task AddSalesAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        // A null gate counts every document series; otherwise only sales of that DocumentSeriesId
        // are counted.
        var gate = SeriesGate.Value;
        var items = await year.SaleItems.AsNoTracking()
            .Where(x => x.Sale!.SaleDate >= from && x.Sale.SaleDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.Sale!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SalesPhysical += item.PhysicalQty;
            entry.SalesFree += item.FreeQty;
            entry.SalesAmount += item.TotalAmount;
            entry.SalesDiscount += item.DiscAmount;
            entry.SalesTax += item.TaxAmount;
            entry.SalesPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddSalesReturnAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        // Same series gate as the sales query.
        var gate = SeriesGate.Value;
        var items = await year.SalesReturnItems.AsNoTracking()
            .Where(x => x.SalesReturn!.ReturnDate >= from && x.SalesReturn.ReturnDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.SalesReturn!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SalesReturnPhysical += item.PhysicalQty;
            entry.SalesReturnFree += item.FreeQty;
            entry.SalesReturnAmount += item.TotalAmount;
            entry.SalesReturnPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddSalesChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var gate = SeriesGate.Value;
        var items = await year.SalesChallanItems.AsNoTracking()
            .Where(x => x.SalesChallan!.ChallanDate >= from && x.SalesChallan.ChallanDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.SalesChallan!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // Challan lines fill their own fields and also add to the sales totals. Example: an
            // invoice line of 100 and a challan line of 40 give SalesAmount 140 and
            // SalesChallanAmount 40, while SalesPhysical holds only the invoice quantity.
            entry.SalesChallanPhysical += item.PhysicalQty;
            entry.SalesChallanFree += item.FreeQty;
            entry.SalesChallanAmount += item.TotalAmount;
            entry.SalesAmount += item.TotalAmount;
            entry.SalesDiscount += item.DiscAmount;
            entry.SalesTax += item.TaxAmount;
            entry.SalesPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddSalesReturnChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var gate = SeriesGate.Value;
        var items = await year.SalesReturnChallanItems.AsNoTracking()
            .Where(x => x.SalesReturnChallan!.ChallanDate >= from && x.SalesReturnChallan.ChallanDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.SalesReturnChallan!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // Physical quantity stays only in the challan field, while free quantity, amount and
            // PtrAmount are also added to the sales return totals.
            entry.SalesReturnChallanPhysical += item.PhysicalQty;
            entry.SalesReturnChallanFree += item.FreeQty;
            entry.SalesReturnChallanAmount += item.TotalAmount;
            entry.SalesReturnFree += item.FreeQty;
            entry.SalesReturnAmount += item.TotalAmount;
            entry.SalesReturnPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddStockAdjustmentsAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.StockAdjustmentItems.AsNoTracking()
            .Where(x => x.StockAdjustment!.AdjustmentDate >= from
                && x.StockAdjustment.AdjustmentDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // StockCorrectionReportHelper.IsReductionLine picks the side; PhysicalQty is added as
            // stored to either AdjustedLess or AdjustedAdd.
            if (StockCorrectionReportHelper.IsReductionLine(item))
            {
                entry.AdjustedLess += item.PhysicalQty;
            }
            else
            {
                entry.AdjustedAdd += item.PhysicalQty;
            }
        }
    }

    private static async Task AddSelfExpiryAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        // Expiry returns come from the same table as AddSalesReturnAsync, which has no description
        // filter, so such a line also counts there when it passes that method's series gate; this
        // query has no gate.
        const int expiryDesc = (int)SalesReturnDescription.Expiry;
        var items = await year.SalesReturnItems.AsNoTracking()
            .Where(x => x.SalesReturn!.ReturnDate >= from && x.SalesReturn.ReturnDate < to
                && productIds.Contains(x.ProductId)
                && x.DescriptionType == expiryDesc)
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SelfExpiryPhysical += item.PhysicalQty;
            entry.SelfExpiryFree += item.FreeQty;
            entry.SelfExpiryAmount += item.TotalAmount;
        }
    }

    private static async Task AddStockTransfersAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.StockTransferItems.AsNoTracking()
            .Where(x => x.StockTransfer!.TransferDate >= from && x.StockTransfer.TransferDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // Transfers add quantities only; no amount field changes.
            entry.TransferPhysical += item.PhysicalQty;
            entry.TransferFree += item.FreeQty;
        }
    }
}
