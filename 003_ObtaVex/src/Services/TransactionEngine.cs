/*
 * Saves, updates and deletes sales and purchase challans in the active financial year, and keeps
 * batch stock in line with each document. Sales challans take regular, free and scheme-despatch
 * free quantities out of stock. Purchase challans bring stock in and then refresh the latest
 * purchase rates of the products involved. Each operation first checks permission, then validates
 * the DTO, persists the entity through its own active-year context, and applies stock changes
 * through the stock engine after the document is saved. Edits and deletes are refused once any
 * line has a converted quantity, and deletes re-sync the number counter of the document's series.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>
/// Transaction Engine - Automates invoice calculations and stock updates
/// </summary>
public partial class TransactionEngine : ITransactionEngine
{
    /// <summary>
    /// Every batch-level stock change in this class goes through this engine, always with
    /// quantities already converted to the primary unit.
    /// </summary>
    private readonly IStockEngine _stockEngine;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IGSTEngine _gstEngine;
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Allocates challan numbers on save, and re-syncs a series counter after a challan row is
    /// deleted.
    /// </summary>
    private readonly DocumentNumberService _documentNumberService;
    private readonly InventoryPostingCoordinator _postingCoordinator;
    private readonly TransactionFooterCalculator _footerCalculator;
    private readonly IFirmContextService _firmContext;
    private readonly IDocumentConversionService _documentConversionService;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Stock is checked before the challan is saved and reduced after it. If any reduction fails,
    /// the reductions already made are reversed and the saved challan is deleted, so no
    /// half-applied challan is kept.
    /// </summary>
    public async Task<SalesChallan> SaveSalesChallan(SalesChallanDto dto)
    {
        EnsureCanCreate("sales challans");
        ValidateChallanDto(dto, dto.Items, DocumentType.SalesChallan);

        var isInterState = DetermineInterState(dto.PartyId);
        var currentYear = GetCurrentFinancialYear();
        // The challan date must fall inside the current financial year, and the new challan is
        // stored under that year's Id.
        EnsureChallanDateInYear(dto.ChallanDate, currentYear, "Challan Date");

        ApplySingleBatchMode(dto.Items);
        // Expiry is judged against the challan date, not today's date.
        EnsureNoExpiredSalesBillingItems(dto.Items.Select(i => (i.ProductId, i.BatchNo, i.ExpiryDate)), dto.ChallanDate);

        foreach (var item in dto.Items)
        {
            // Stock is held per batch, so a line without a batch has nowhere to be taken from.
            if (string.IsNullOrWhiteSpace(item.BatchNo))
                throw new InvalidOperationException($"Batch is required for product {item.ProductId}.");
            // Only the regular and free quantities are checked here. Scheme-despatch free
            // quantities are not, so a shortfall there shows up only during reduction and is
            // handled by the rollback below.
            if (!_stockEngine.ValidateStockAvailability(
                    item.ProductId, item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor)))
                throw new InvalidOperationException($"Insufficient stock for product {item.ProductId}, batch {item.BatchNo}.");
        }

        var challan = BuildSalesChallanEntity(dto, isInterState, currentYear.Id);
        challan.ChallanNo = _documentNumberService.AllocateNumber(DocumentType.SalesChallan, dto.DocumentSeriesId, dto.ChallanNo, true);
        challan.CreatedDate = DateTime.Now;

        // The challan is saved before any stock moves, so it has an Id that the rollback can use
        // to find and delete it.
        using var context = _databaseManager.GetActiveYearContext();
        context.SalesChallans.Add(challan);
        await context.SaveChangesAsync();

        // Records each stock movement that succeeded, so that a failure part-way through undoes
        // exactly what was done.
        var applied = new List<(int ProductId, string BatchNo, decimal Primary, decimal FreePrimary, decimal SchemePrimary)>();
        try
        {
            foreach (var item in dto.Items)
            {
                var qty = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                var freeQty = ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor);
                await _stockEngine.ReduceStockAsync(item.ProductId, item.BatchNo, qty, freeQty);
                // The scheme field is 0 on this row, so rollback calls only the regular restore
                // for it.
                applied.Add((item.ProductId, item.BatchNo, qty, freeQty, 0));
            }
            foreach (var item in dto.Items.Where(i => i.SchemeDespatchFreeQty > 0))
            {
                var schemeQty = ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor);
                await _stockEngine.ReduceFreeStockOnlyAsync(item.ProductId, item.BatchNo, schemeQty);
                // Scheme quantities get their own row with the regular fields set to 0, so
                // rollback restores only the free stock for it.
                applied.Add((item.ProductId, item.BatchNo, 0, 0, schemeQty));
            }

            return challan;
        }
        catch (Exception stockEx)
        {
            // Undoes the movements in reverse order. For example, after rows A, B and then
            // scheme-A, it restores scheme-A first and A last.
            foreach (var row in applied.AsEnumerable().Reverse())
            {
                // Errors from a single restore are swallowed so that the remaining rows are still
                // restored.
                try
                {
                    if (row.SchemePrimary > 0)
                        await _stockEngine.RestoreFreeStockOnlyAsync(row.ProductId, row.BatchNo, row.SchemePrimary);
                    if (row.Primary > 0 || row.FreePrimary > 0)
                        await _stockEngine.RestoreStockFromSaleAsync(row.ProductId, row.BatchNo, row.Primary, row.FreePrimary);
                }
                catch { }
            }
            try
            {
                // Uses a fresh context instead of the one that added the challan, and reloads the
                // challan with its items so they can be removed explicitly.
                using var discardContext = _databaseManager.GetActiveYearContext();
                var challanToDiscard = await discardContext.SalesChallans
                    .Include(c => c.Items)
                    .FirstOrDefaultAsync(c => c.Id == challan.Id);
                if (challanToDiscard is not null)
                {
                    var seriesId = challanToDiscard.DocumentSeriesId;
                    discardContext.SalesChallanItems.RemoveRange(challanToDiscard.Items);
                    discardContext.SalesChallans.Remove(challanToDiscard);
                    await discardContext.SaveChangesAsync();
                    // Re-syncs the counter after the delete, so the series can reflect that the
                    // number taken by the discarded challan is no longer in use.
                    await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesChallan, seriesId);
                }
            }
            catch (Exception cleanupEx)
            {
                // Reports both failures and keeps the stock error as the inner exception.
                throw new InvalidOperationException($"Sales challan save failed ({stockEx.Message}) and automatic rollback also failed ({cleanupEx.Message}).", stockEx);
            }

            // If cleanup succeeds, the original stock exception is rethrown with its stack trace
            // intact.
            throw;
        }
    }

    /// <summary>
    /// Only a challan with nothing converted can be edited. Old stock is restored first, the new
    /// lines are validated against that restored stock, the lines are replaced, and then the new
    /// quantities are taken out.
    /// </summary>
    public async Task<SalesChallan> UpdateSalesChallan(SalesChallanDto dto)
    {
        EnsureCanEdit("sales challans");
        // The pattern is true when Id is null, zero or negative.
        if (dto.Id is not > 0) throw new InvalidOperationException("Challan Id is required for update.");

        ValidateChallanDto(dto, dto.Items, DocumentType.SalesChallan);
        ApplySingleBatchMode(dto.Items);

        using var context = _databaseManager.GetActiveYearContext();
        var existing = await context.SalesChallans
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.Id == dto.Id!.Value)
            ?? throw new InvalidOperationException($"Sales challan {dto.Id} not found.");

        // The status check and the per-line ConvertedQty check both apply, so a challan with any
        // partial conversion is also refused.
        if (existing.Status == ChallanStatus.Converted)
            throw new InvalidOperationException("Fully converted challan cannot be edited.");
        if (existing.Items.Any(i => i.ConvertedQty > 0))
            throw new InvalidOperationException("Challan with converted quantities cannot be edited. Only fully pending challans can be changed.");

        EnsureNoExpiredSalesBillingItems(dto.Items.Select(i => (i.ProductId, i.BatchNo, i.ExpiryDate)), dto.ChallanDate);

        // The old quantities go back into stock before validation, so the check counts what this
        // challan already holds. For example, a batch with 5 left whose challan took 10 can be
        // edited to 12, because 5 + 10 = 15 is available.
        foreach (var oldItem in existing.Items)
        {
            // Lines without a batch took no stock, so there is nothing to restore for them.
            if (string.IsNullOrEmpty(oldItem.BatchNo)) continue;
            await _stockEngine.RestoreStockFromSaleAsync(
                oldItem.ProductId,
                oldItem.BatchNo,
                ProductUnitConversionService.ToPrimary(oldItem.Qty, oldItem.ConversionFactor),
                ProductUnitConversionService.ToPrimary(oldItem.FreeQty, oldItem.ConversionFactor));
            if (oldItem.SchemeDespatchFreeQty > 0)
                await _stockEngine.RestoreFreeStockOnlyAsync(
                    oldItem.ProductId,
                    oldItem.BatchNo,
                    ProductUnitConversionService.ToPrimary(oldItem.SchemeDespatchFreeQty, oldItem.ConversionFactor));
        }

        foreach (var item in dto.Items)
        {
            // Validation covers regular and free quantities only. If it fails, the restore above
            // has to be reversed before throwing.
            if (!_stockEngine.ValidateStockAvailability(
                    item.ProductId, item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor)))
            {
                // The edit is rejected, so the old quantities are taken out of stock again.
                foreach (var oldItem in existing.Items)
                {
                    if (string.IsNullOrEmpty(oldItem.BatchNo)) continue;
                    await _stockEngine.ReduceStockAsync(
                        oldItem.ProductId,
                        oldItem.BatchNo,
                        ProductUnitConversionService.ToPrimary(oldItem.Qty, oldItem.ConversionFactor),
                        ProductUnitConversionService.ToPrimary(oldItem.FreeQty, oldItem.ConversionFactor));
                    if (oldItem.SchemeDespatchFreeQty > 0)
                        await _stockEngine.ReduceFreeStockOnlyAsync(
                            oldItem.ProductId,
                            oldItem.BatchNo,
                            ProductUnitConversionService.ToPrimary(oldItem.SchemeDespatchFreeQty, oldItem.ConversionFactor));
                }
                throw new InvalidOperationException($"Insufficient stock for product {item.ProductId}, batch {item.BatchNo}.");
            }
        }

        var isInterState = DetermineInterState(dto.PartyId);
        // The entity is rebuilt from the DTO but keeps its original financial year, number,
        // creation date and status, so an edit never renumbers the challan or moves it to another
        // year.
        var updated = BuildSalesChallanEntity(dto, isInterState, existing.FinancialYearId);
        updated.Id = existing.Id;
        updated.ChallanNo = existing.ChallanNo;
        updated.CreatedDate = existing.CreatedDate;
        updated.Status = existing.Status;

        // The items are replaced wholesale: the old rows are removed from the context and the
        // tracked collection is refilled with the rebuilt ones.
        context.SalesChallanItems.RemoveRange(existing.Items);
        existing.Items.Clear();
        foreach (var item in updated.Items)
            existing.Items.Add(item);

        // Copies header fields onto the tracked entity, because `updated` itself is never attached
        // to the context.
        MapSalesChallanHeader(existing, updated);
        await context.SaveChangesAsync();

        // New quantities are reduced only after the document change is saved.
        foreach (var item in dto.Items)
        {
            await _stockEngine.ReduceStockAsync(
                item.ProductId, item.BatchNo,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
        }
        foreach (var item in dto.Items.Where(i => i.SchemeDespatchFreeQty > 0))
            await _stockEngine.ReduceFreeStockOnlyAsync(
                item.ProductId,
                item.BatchNo,
                ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));

        return existing;
    }

    /// <summary>
    /// Refused if any line is converted. Otherwise the stock of every batched line is restored, the
    /// challan and its items are deleted, and the series counter is re-synced.
    /// </summary>
    public async Task DeleteSalesChallan(int challanId)
    {
        EnsureCanDelete("sales challans");
        using var context = _databaseManager.GetActiveYearContext();
        var challan = await context.SalesChallans
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.Id == challanId)
            ?? throw new InvalidOperationException($"Sales challan {challanId} not found.");

        if (challan.Items.Any(i => i.ConvertedQty > 0))
            throw new InvalidOperationException("Cannot delete challan with converted quantities.");

        foreach (var item in challan.Items)
        {
            if (string.IsNullOrEmpty(item.BatchNo)) continue;
            await _stockEngine.RestoreStockFromSaleAsync(
                item.ProductId,
                item.BatchNo,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
            // Scheme-despatch free stock is restored separately, matching the separate reduction
            // made on save.
            if (item.SchemeDespatchFreeQty > 0)
                await _stockEngine.RestoreFreeStockOnlyAsync(
                    item.ProductId,
                    item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
        }

        // The series Id is read before removal, because it is needed for the counter sync after
        // the save.
        var seriesId = challan.DocumentSeriesId;
        context.SalesChallanItems.RemoveRange(challan.Items);
        context.SalesChallans.Remove(challan);
        await context.SaveChangesAsync();
        await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesChallan, seriesId);
    }

    /// <summary>
    /// Unlike the sales flow, purchase lines add stock, so there is no availability check and no
    /// rollback. The challan is saved first, then each line is taken in.
    /// </summary>
    public async Task<PurchaseChallan> SavePurchaseChallan(PurchaseChallanDto dto)
    {
        EnsureCanCreate("purchase challans");
        ValidateChallanDto(dto, dto.Items, DocumentType.PurchaseChallan);

        var isInterState = DetermineInterState(dto.PartyId);
        var currentYear = GetCurrentFinancialYear();
        EnsureChallanDateInYear(dto.ChallanDate, currentYear, "Challan Date");

        ApplySingleBatchMode(dto.Items);
        // Each inward quantity is stored against a batch, so a batch is required on every line.
        foreach (var item in dto.Items)
        {
            if (string.IsNullOrWhiteSpace(item.BatchNo))
                throw new InvalidOperationException($"Batch is required for product {item.ProductId}.");
        }

        var challan = BuildPurchaseChallanEntity(dto, isInterState, currentYear.Id);
        challan.ChallanNo = _documentNumberService.AllocateNumber(DocumentType.PurchaseChallan, dto.DocumentSeriesId, dto.ChallanNo, true);
        challan.CreatedDate = DateTime.Now;

        using var context = _databaseManager.GetActiveYearContext();
        context.PurchaseChallans.Add(challan);
        await context.SaveChangesAsync();

        foreach (var item in dto.Items)
        {
            // Along with the quantities, each line passes its rate, four discounts, MRP and four
            // sale rates to the batch inward.
            await _stockEngine.ProcessPurchaseInwardAsync(
                item.ProductId, item.BatchNo, item.ExpiryDate,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor),
                item.Rate, item.Discount1, item.Discount2, item.Discount3, item.Discount4,
                item.Mrp, item.SaleRate1, item.SaleRate2, item.SaleRate3, item.SaleRate4);
        }

        // Recomputes the latest purchase rate for every product on the challan once all lines have
        // been taken in.
        await _stockEngine.RefreshLatestPurchaseRatesAsync(dto.Items.Select(i => i.ProductId));

        return challan;
    }

    /// <summary>
    /// Follows the same restore-replace-reapply order as the sales update, but purchase stock is
    /// removed and re-added without any availability check.
    /// </summary>
    public async Task<PurchaseChallan> UpdatePurchaseChallan(PurchaseChallanDto dto)
    {
        EnsureCanEdit("purchase challans");
        if (dto.Id is not > 0) throw new InvalidOperationException("Challan Id is required for update.");

        ValidateChallanDto(dto, dto.Items, DocumentType.PurchaseChallan);

        ApplySingleBatchMode(dto.Items);
        using var context = _databaseManager.GetActiveYearContext();
        var existing = await context.PurchaseChallans
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.Id == dto.Id!.Value)
            ?? throw new InvalidOperationException($"Purchase challan {dto.Id} not found.");

        if (existing.Status == ChallanStatus.Converted)
            throw new InvalidOperationException("Fully converted challan cannot be edited.");
        if (existing.Items.Any(i => i.ConvertedQty > 0))
            throw new InvalidOperationException("Challan with converted quantities cannot be edited. Only fully pending challans can be changed.");

        // Takes the union of old and new product Ids, so a product dropped from the challan also
        // gets its latest rate recomputed.
        var affectedRateProductIds = existing.Items
            .Select(i => i.ProductId)
            .Concat(dto.Items.Select(i => i.ProductId))
            .Distinct()
            .ToList();

        // Takes back the stock this challan previously brought in, before the new lines are taken
        // in.
        foreach (var oldItem in existing.Items)
        {
            if (string.IsNullOrEmpty(oldItem.BatchNo)) continue;
            await _stockEngine.RestoreStockFromPurchaseAsync(
                oldItem.ProductId,
                oldItem.BatchNo,
                ProductUnitConversionService.ToPrimary(oldItem.Qty, oldItem.ConversionFactor),
                ProductUnitConversionService.ToPrimary(oldItem.FreeQty, oldItem.ConversionFactor));
        }

        var isInterState = DetermineInterState(dto.PartyId);
        var updated = BuildPurchaseChallanEntity(dto, isInterState, existing.FinancialYearId);
        updated.Id = existing.Id;
        updated.ChallanNo = existing.ChallanNo;
        updated.CreatedDate = existing.CreatedDate;
        updated.Status = existing.Status;

        context.PurchaseChallanItems.RemoveRange(existing.Items);
        existing.Items.Clear();
        foreach (var item in updated.Items)
            existing.Items.Add(item);

        MapPurchaseChallanHeader(existing, updated);
        await context.SaveChangesAsync();

        // New inward quantities are applied only after the replaced items are saved.
        foreach (var item in dto.Items)
        {
            await _stockEngine.ProcessPurchaseInwardAsync(
                item.ProductId, item.BatchNo, item.ExpiryDate,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor),
                item.Rate, item.Discount1, item.Discount2, item.Discount3, item.Discount4,
                item.Mrp, item.SaleRate1, item.SaleRate2, item.SaleRate3, item.SaleRate4);
        }

        await _stockEngine.RefreshLatestPurchaseRatesAsync(affectedRateProductIds);

        return existing;
    }

    /// <summary>
    /// Refused if any line is converted. Otherwise the inward stock is removed, the rows are
    /// deleted, the counter is re-synced and the purchase rates are refreshed.
    /// </summary>
    public async Task DeletePurchaseChallan(int challanId)
    {
        EnsureCanDelete("purchase challans");
        using var context = _databaseManager.GetActiveYearContext();
        var challan = await context.PurchaseChallans
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.Id == challanId)
            ?? throw new InvalidOperationException($"Purchase challan {challanId} not found.");

        if (challan.Items.Any(i => i.ConvertedQty > 0))
            throw new InvalidOperationException("Cannot delete challan with converted quantities.");

        // Product Ids are captured before the items are removed from the context.
        var affectedRateProductIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();

        foreach (var item in challan.Items)
        {
            if (string.IsNullOrEmpty(item.BatchNo)) continue;
            await _stockEngine.RestoreStockFromPurchaseAsync(
                item.ProductId,
                item.BatchNo,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
        }

        var seriesId = challan.DocumentSeriesId;
        context.PurchaseChallanItems.RemoveRange(challan.Items);
        context.PurchaseChallans.Remove(challan);
        await context.SaveChangesAsync();
        await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.PurchaseChallan, seriesId);

        // Runs after the rows are deleted, so the refreshed rates are worked out without this
        // challan.
        await _stockEngine.RefreshLatestPurchaseRatesAsync(affectedRateProductIds);
    }
}
