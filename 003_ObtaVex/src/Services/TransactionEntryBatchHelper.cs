/*
 * Finds, validates and creates stock batches (lots) for transaction entry lines, and copies a
 * chosen batch's values onto purchase and sales line view models. In single batch mode a product
 * uses one Primary batch named "GENERAL", which EnsureSystemBatch creates on demand. Otherwise a
 * line's batch number must match an existing Primary batch for its product, compared
 * case-insensitively after trimming. FindStockBatch is the shared lookup, and each database call
 * opens its own short-lived context on the active year.
 */
using System.Windows;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>F1 batch lookup and single batch mode.</summary>
public static class TransactionEntryBatchHelper
{
    /// <summary>
    /// Returns null for a non-positive product, when negative billing is off, or when the dialog is
    /// cancelled. In single batch mode it skips the dialog and returns the GENERAL batch.
    /// </summary>
    public static StockBatch? CreateMissingSalesBatch(IDatabaseManager databaseManager, int productId, string batchNo, FrameworkElement owner)
    {
        if (productId <= 0)
            return null;

        if (InventoryLabelSettings.UseSingleBatchMode)
            return EnsureSystemBatch(databaseManager, productId);

        if (!StockBillingSettings.AllowNegativeBillingQty)
            return null;

        if (!string.IsNullOrWhiteSpace(batchNo))
        {
            // A typed batch number that already exists is returned without opening the edit
            // dialog.
            var existing = FindStockBatch(databaseManager, productId, batchNo);
            if (existing != null)
                return existing;
        }

        var dlg = new StockBatchEditWindow(productId, batchNo);
        // The dialog's owner is the active, loaded, visible MasterSelectionWindow if there is one,
        // else the window that hosts owner; if neither is loaded, the dialog opens with no owner.
        Window? mainWindow = Application.Current?.Windows
            .OfType<MasterSelectionWindow>()
            .FirstOrDefault(w => w.IsLoaded && w.IsVisible && w.IsActive);
        mainWindow ??= Window.GetWindow(owner);
        if (mainWindow != null && mainWindow.IsLoaded)
            dlg.Owner = mainWindow;
        if (dlg.ShowDialog() != true)
            return null;

        return dlg.SavedBatch;
    }

    public static StockBatch? FindStockBatch(IDatabaseManager databaseManager, int productId, string batchNo)
    {
        if (productId <= 0 || string.IsNullOrWhiteSpace(batchNo))
            return null;

        // Only the input is trimmed, so " abc " matches a stored "ABC" but not a stored "ABC ".
        var normalized = batchNo.Trim();
        using var context = databaseManager.GetActiveYearContext();
        // Product and Primary filtering runs in the database, and the case-insensitive BatchNo
        // match runs in memory after AsEnumerable.
        return context.StockBatches
            .AsNoTracking()
            .Where(sb => sb.ProductId == productId && sb.StockType == "Primary")
            .AsEnumerable()
            .FirstOrDefault(sb => string.Equals(sb.BatchNo, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Validates manual batch entry before save (multi-batch). Also creates lots in single-batch mode.</summary>
    public static string? GetFirstMissingOrUnknownBatchError(
        IDatabaseManager databaseManager,
        IEnumerable<(string ProductName, int ProductId, string BatchNo)> lines)
    {
        var list = lines.ToList();
        if (list.Count == 0)
            return null;

        // Each distinct positive product gets a GENERAL batch, and no error is reported, whatever
        // batch numbers the lines hold.
        if (InventoryLabelSettings.UseSingleBatchMode)
        {
            foreach (var productId in list.Where(l => l.ProductId > 0).Select(l => l.ProductId).Distinct())
                EnsureSystemBatch(databaseManager, productId);
            return null;
        }

        // Only products that have a non-blank batch are queried, because blank batches fail below
        // without a lookup.
        var productIds = list
            .Where(l => l.ProductId > 0 && !string.IsNullOrWhiteSpace(l.BatchNo))
            .Select(l => l.ProductId)
            .Distinct()
            .ToArray();

        // Maps each product id to its Primary batch numbers in case-insensitive sets, all loaded
        // by one query.
        var stocksByProduct = new Dictionary<int, HashSet<string>>();
        if (productIds.Length > 0)
        {
            using var context = databaseManager.GetActiveYearContext();
            var rows = context.StockBatches
                .AsNoTracking()
                .Where(b => productIds.Contains(b.ProductId) && b.StockType == "Primary")
                .Select(b => new { b.ProductId, b.BatchNo })
                .ToList();

            foreach (var g in rows.GroupBy(x => x.ProductId))
            {
                var set = new HashSet<string>(
                    g.Select(x => x.BatchNo),
                    StringComparer.OrdinalIgnoreCase);
                stocksByProduct[g.Key] = set;
            }
        }

        // Lines are checked in order and only the first error is returned. A line with a
        // non-positive product id and a typed batch has no set, so it fails as unknown.
        foreach (var line in list)
        {
            if (string.IsNullOrWhiteSpace(line.BatchNo))
                return $"Batch is required for '{line.ProductName}'. Press F1 on Batch to pick a lot.";

            if (!stocksByProduct.TryGetValue(line.ProductId, out var validBatches)
                || !validBatches.Contains(line.BatchNo.Trim()))
            {
                return $"Batch '{line.BatchNo.Trim()}' does not exist for product '{line.ProductName}'.\n"
                    + "Press F1 on that line's Batch column and pick a valid lot.";
            }
        }

        return null;
    }

    public static string? ApplySingleBatchIfNeeded(IDatabaseManager databaseManager, int productId, string? batchNo)
    {
        // Outside single batch mode, or for a non-positive product, it returns the trimmed batch,
        // or an empty string for null.
        if (productId <= 0 || !InventoryLabelSettings.UseSingleBatchMode)
            return batchNo?.Trim() ?? string.Empty;

        // In single batch mode a typed batch is kept as trimmed. Only a blank one becomes GENERAL,
        // after that batch is ensured.
        if (!string.IsNullOrWhiteSpace(batchNo))
            return batchNo.Trim();

        EnsureSystemBatch(databaseManager, productId);
        return "GENERAL";
    }

    public static StockBatch EnsureSystemBatch(IDatabaseManager databaseManager, int productId)
    {
        if (productId <= 0)
            throw new ArgumentOutOfRangeException(nameof(productId));

        // The no-tracking lookup is tried first, and the tracked exact-match query is checked
        // again before a zeroed Primary GENERAL row is inserted and saved at once.
        var existing = FindStockBatch(databaseManager, productId, "GENERAL");
        if (existing != null)
            return existing;

        using var context = databaseManager.GetActiveYearContext();
        var row = context.StockBatches.FirstOrDefault(sb =>
            sb.ProductId == productId && sb.BatchNo == "GENERAL" && sb.StockType == "Primary");
        if (row != null)
            return row;

        row = new StockBatch
        {
            ProductId = productId,
            BatchNo = "GENERAL",
            StockType = "Primary",
            OpeningQty = 0,
            ReceivedQty = 0,
            DespatchedQty = 0,
            ClosingQty = 0,
            OpeningFreeQty = 0,
            ReceivedFreeQty = 0,
            DespatchedFreeQty = 0,
            ClosingFreeQty = 0,
            CreatedDate = DateTime.Now
        };
        context.StockBatches.Add(row);
        context.SaveChanges();
        return row;
    }

    /// <summary>
    /// Always sets BatchNo, but copies expiry, rates and MRP only where the batch has them
    /// (non-null or above zero), so the line keeps its own values otherwise.
    /// </summary>
    public static void ApplyStockBatchToPurchaseLine(PurchaseInvoiceItemViewModel item, StockBatch batch)
    {
        item.BatchNo = batch.BatchNo;
        if (batch.ExpiryDate.HasValue)
            item.ExpiryDate = batch.ExpiryDate;
        if (batch.PurchaseRate > 0)
            item.Rate = batch.PurchaseRate;
        if (batch.MRP > 0)
            item.Mrp = batch.MRP;

        // When the batch has no sale rate, SaleRate1 falls back to ResolvePurchaseSaleRate, which
        // is given the batch MRP.
        var saleRate = batch.SaleRate > 0
            ? batch.SaleRate
            : ClientBusinessProfileService.ResolvePurchaseSaleRate(batch.MRP, batch.SaleRate);
        if (saleRate > 0)
            item.SaleRate1 = saleRate;
        if (batch.SaleRate2 > 0)
            item.SaleRate2 = batch.SaleRate2;
        if (batch.SaleRate3 > 0)
            item.SaleRate3 = batch.SaleRate3;
        if (batch.SaleRate4 > 0)
            item.SaleRate4 = batch.SaleRate4;
    }

    /// <summary>
    /// Same mapping as the invoice overload, applied to challan lines.
    /// </summary>
    public static void ApplyStockBatchToPurchaseLine(PurchaseChallanItemViewModel item, StockBatch batch)
    {
        item.BatchNo = batch.BatchNo;
        if (batch.ExpiryDate.HasValue)
            item.ExpiryDate = batch.ExpiryDate;
        if (batch.PurchaseRate > 0)
            item.Rate = batch.PurchaseRate;
        if (batch.MRP > 0)
            item.Mrp = batch.MRP;

        var saleRate = batch.SaleRate > 0
            ? batch.SaleRate
            : ClientBusinessProfileService.ResolvePurchaseSaleRate(batch.MRP, batch.SaleRate);
        if (saleRate > 0)
            item.SaleRate1 = saleRate;
        if (batch.SaleRate2 > 0)
            item.SaleRate2 = batch.SaleRate2;
        if (batch.SaleRate3 > 0)
            item.SaleRate3 = batch.SaleRate3;
        if (batch.SaleRate4 > 0)
            item.SaleRate4 = batch.SaleRate4;
    }

    public static void ApplyStockBatchToSalesLine(
        SalesInvoiceItemViewModel item,
        StockBatch batch,
        RateType rateType = RateType.SaleRate1,
        decimal lastPartyItemRate = 0m,
        decimal partyProductPrimaryRate = 0m,
        bool wholesale = false)
    {
        // Unlike the purchase helpers, the batch number and expiry always overwrite the line, even
        // when the expiry is null.
        item.BatchNo = batch.BatchNo;
        item.ExpiryDate = batch.ExpiryDate;

        // MRP is copied as is when rates include tax. Otherwise it goes through ConvertRate with
        // the line's conversion factor.
        item.Mrp = item.RatesIncludeTax
            ? batch.MRP
            : ProductUnitConversionService.ConvertRate(batch.MRP, 1m, item.ConversionFactor);

        // Rate precedence is wholesale resolution first, then the party's last rate for the item,
        // then the batch rate for rateType. Only the last party rate is applied without
        // conversion.
        if (wholesale)
        {
            var resolved = PartySalesRateResolver.ResolveWholesaleLine(
                partyProductPrimaryRate,
                rateType,
                item.ProductSnapshot,
                batch,
                item.ConversionFactor);
            // A zero billed rate leaves Rate unchanged, but the standard rate is still applied and
            // AcceptSystemRate still runs.
            if (resolved.BilledRate > 0)
                item.Rate = resolved.BilledRate;
            item.SaleRate1 = resolved.StandardPtr;
            item.SetStandardPtr(resolved.StandardPtr);
            item.AcceptSystemRate();
        }
        else if (lastPartyItemRate > 0)
        {
            item.Rate = lastPartyItemRate;
            item.SaleRate1 = lastPartyItemRate;
        }
        else
        {
            var rate = PartySalesRateResolver.FromBatch(rateType, batch);
            // A zero batch rate leaves both Rate and SaleRate1 untouched.
            if (rate > 0)
            {
                var converted = ProductUnitConversionService.ConvertRate(
                    rate,
                    1m,
                    item.ConversionFactor);
                item.Rate = converted;
                item.SaleRate1 = converted;
            }
        }

        // NPR is used when it is above zero, else EPR. The result is converted by the same
        // conversion factor as the rates.
        var npr = batch.NPR > 0 ? batch.NPR : batch.EPR;
        item.NetPurchaseRate = ProductUnitConversionService.ConvertRate(npr, 1m, item.ConversionFactor);
    }
}
