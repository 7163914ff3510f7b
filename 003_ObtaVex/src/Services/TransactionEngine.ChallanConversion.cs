/*
 * Handles the work that follows saving an invoice or return. It marks the source quotations,
 * orders and challans as fulfilled or converted, using quantities taken from the saved lines. It
 * also saves, edits and deletes sales return challans, along with their stock and pool entries.
 * Each Apply helper takes the source document type, any explicit source ids and the saved lines,
 * builds a quantity map, and passes both to _documentConversionService. The return challan methods
 * first write through an active-year context, then move stock for salable lines only, then add or
 * remove pool entries. Edit and delete first reverse the stock the stored challan added, and both
 * refuse a challan that has any converted quantity.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// For sales invoices, quotation sources only update quotation fulfillment and then return.
        /// Every other source type, including null, first updates order fulfillment for any
        /// order-linked lines. If the source is SalesOrder the method stops there; otherwise it
        /// goes on to challan conversion.
        /// </summary>
        private async Task ApplyChallanConversionAfterSaveAsync(DocumentType? sourceType, IReadOnlyList<int> sourceDocumentIds, IReadOnlyList<SalesInvoiceItemDto> salesItems)
        {
            if (sourceType == DocumentType.SalesQuotation)
            {
                var quotationFulfillment = BuildSalesOrderFulfillmentMap(salesItems);
                if (quotationFulfillment.Count > 0)
                {
                    // Explicit source ids take priority. Otherwise ids come from non-return lines
                    // that have a source item and no challan number. For example, lines from
                    // quotations 4, 4 and 9 give [4, 9].
                    var qIds = sourceDocumentIds.Count > 0
                        ? sourceDocumentIds.Distinct().ToList()
                        : salesItems
                            .Where(i => i.SourceDocumentId.HasValue && !i.IsReturnLine &&
                                        string.IsNullOrWhiteSpace(i.SourceChallanNo) &&
                                        i.SourceItemId.HasValue)
                            .Select(i => i.SourceDocumentId!.Value)
                            .Distinct()
                            .ToList();
                    if (qIds.Count > 0)
                        await _documentConversionService.UpdateQuotationFulfillmentStatus(qIds, quotationFulfillment);
                }

                return;
            }

            var sourceOrderFulfillment = BuildSalesOrderFulfillmentMap(salesItems);
            if (sourceOrderFulfillment.Count > 0)
            {
                // Explicit ids are used only when the source is SalesOrder. For any other source,
                // the order ids come from the lines themselves. So an invoice built from a challan
                // can still update orders through lines that have a source item and no challan
                // number.
                var orderIds = sourceType == DocumentType.SalesOrder && sourceDocumentIds.Count > 0
                    ? sourceDocumentIds.Distinct().ToList()
                    : salesItems
                        .Where(i => i.SourceDocumentId.HasValue && !i.IsReturnLine &&
                                    string.IsNullOrWhiteSpace(i.SourceChallanNo) &&
                                    i.SourceItemId.HasValue)
                        .Select(i => i.SourceDocumentId!.Value)
                        .Distinct()
                        .ToList();

                if (orderIds.Count > 0)
                    await _documentConversionService.UpdateOrderFulfillmentStatus(orderIds, sourceOrderFulfillment, true);
            }

            // An order-sourced invoice has no challan lines to convert, so challan handling is
            // skipped.
            if (sourceType == DocumentType.SalesOrder)
                return;

            var challanConversion = BuildSalesChallanConversionMap(salesItems);
            // Challan ids come from non-return lines that carry a challan number. This is the
            // opposite of the order filter above.
            var sourceChallanIds = salesItems
                .Where(i => i.SourceDocumentId.HasValue && !i.IsReturnLine && !string.IsNullOrWhiteSpace(i.SourceChallanNo))
                .Select(i => i.SourceDocumentId!.Value)
                .Distinct()
                .ToList();

            // Explicit ids replace the line-derived ids only when the source is SalesChallan and
            // no line carries a challan number.
            if (sourceChallanIds.Count == 0 &&
                sourceType == DocumentType.SalesChallan &&
                sourceDocumentIds.Count > 0)
            {
                sourceChallanIds = sourceDocumentIds.Distinct().ToList();
            }

            // When there are challan ids but the conversion map is empty, the challan status is
            // resynced from invoice links instead of being updated from quantities.
            if (challanConversion.Count > 0 && sourceChallanIds.Count > 0)
                await _documentConversionService.UpdateChallanConversionStatus(sourceChallanIds, challanConversion, true);
            else if (sourceChallanIds.Count > 0)
                await _documentConversionService.SyncSalesChallanStatusFromInvoiceLinks(sourceChallanIds);
        }

        /// <summary>
        /// The purchase counterpart has two separate branches. A PurchaseOrder source updates order
        /// fulfillment and returns. Any other source type updates challan conversion.
        /// </summary>
        private async Task ApplyChallanConversionAfterPurchaseSaveAsync(
            DocumentType? sourceType,
            IReadOnlyList<int> sourceDocumentIds,
            IReadOnlyList<PurchaseInvoiceItemDto> items)
        {
            if (sourceType == DocumentType.PurchaseOrder)
            {
                // Lines are grouped by source item and their quantities summed. For example, two
                // lines for item 7 with Qty 3 and 2 give {7: 5}. Lines with zero or negative Qty,
                // or with a challan number, are left out.
                var orderFulfillment = items
                    .Where(i => i.SourceItemId.HasValue && i.Qty > 0 && string.IsNullOrWhiteSpace(i.SourceChallanNo))
                    .GroupBy(i => i.SourceItemId!.Value)
                    .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

                // If no line qualifies, the order update is skipped entirely.
                if (orderFulfillment.Count == 0)
                    return;

                var orderIds = sourceDocumentIds.Count > 0
                    ? sourceDocumentIds.Distinct().ToList()
                    : items
                        .Where(i => i.SourceDocumentId.HasValue && i.SourceItemId.HasValue &&
                                    string.IsNullOrWhiteSpace(i.SourceChallanNo))
                        .Select(i => i.SourceDocumentId!.Value)
                        .Distinct()
                        .ToList();

                if (orderIds.Count > 0)
                    await _documentConversionService.UpdateOrderFulfillmentStatus(orderIds, orderFulfillment, false);

                return;
            }

            var conversion = BuildPurchaseChallanConversionMap(items);
            if (conversion.Count == 0)
                return;

            // Explicit ids are passed on as given. The fallback takes every line that has a source
            // document id, without filtering by challan number.
            var sourceChallanIds = sourceDocumentIds.Count > 0
                ? sourceDocumentIds.ToList()
                : items
                    .Where(i => i.SourceDocumentId.HasValue)
                    .Select(i => i.SourceDocumentId!.Value)
                    .Distinct()
                    .ToList();

            if (sourceChallanIds.Count > 0)
                await _documentConversionService.UpdateChallanConversionStatus(sourceChallanIds, conversion, false);
        }

        /// <summary>
        /// Runs only when the source is SalesReturnChallan and explicit ids are present. Otherwise
        /// nothing is updated.
        /// </summary>
        private async Task ApplyReturnChallanConversionAfterSaveAsync(DocumentType? sourceType, IReadOnlyList<int> sourceDocumentIds, IReadOnlyList<SalesReturnItemDto> items)
        {
            if (sourceType != DocumentType.SalesReturnChallan || sourceDocumentIds.Count == 0)
                return;

            // There is one entry per source item and no summing. ToDictionary throws if two
            // qualifying lines share a SourceItemId.
            var conversion = items
                .Where(i => i.SourceItemId.HasValue && i.Qty > 0)
                .ToDictionary(i => i.SourceItemId!.Value, i => i.Qty);

            if (conversion.Count > 0)
                await _documentConversionService.UpdateReturnChallanConversionStatus(sourceDocumentIds.ToList(), conversion);
        }

        /// <summary>
        /// Same shape as the sales return variant, for purchase return challans.
        /// </summary>
        private async Task ApplyPurchaseReturnChallanConversionAfterSaveAsync(DocumentType? sourceType, IReadOnlyList<int> sourceDocumentIds, IReadOnlyList<PurchaseReturnItemDto> items)
        {
            if (sourceType != DocumentType.PurchaseReturnChallan || sourceDocumentIds.Count == 0)
                return;

            var conversion = items
                .Where(i => i.SourceItemId.HasValue && i.Qty > 0)
                .ToDictionary(i => i.SourceItemId!.Value, i => i.Qty);

            if (conversion.Count > 0)
            {
                await _documentConversionService.UpdatePurchaseReturnChallanConversionStatus(sourceDocumentIds.ToList(), conversion);
                // The converted amount is applied only after the status update succeeds, and it
                // uses the same id list and lines.
                await ApplyConvertedToDnAmountAsync(sourceDocumentIds.ToList(), items, false);
            }
        }

        /// <summary>
        /// Handles return lines embedded in a sales invoice. Only lines flagged IsReturnLine supply
        /// source ids.
        /// </summary>
        private async Task ApplyReturnChallanConversionFromInvoiceLinesAsync(IReadOnlyList<SalesInvoiceItemDto> items)
        {
            var conversion = BuildReturnChallanConversionMap(items);
            if (conversion.Count == 0)
                return;

            var sourceIds = items
                .Where(i => i.IsReturnLine && i.SourceDocumentId.HasValue)
                .Select(i => i.SourceDocumentId!.Value)
                .Distinct()
                .ToList();
            if (sourceIds.Count > 0)
                await _documentConversionService.UpdateReturnChallanConversionStatus(sourceIds, conversion);
        }

        /// <summary>
        /// Validates the challan, allocates its number, saves it, then adds stock back for salable
        /// lines and records pool entries.
        /// </summary>
        public async Task<SalesReturnChallan> SaveSalesReturnChallan(SalesReturnChallanDto dto)
        {
            EnsureCanCreate("sales return challans");
            ValidateChallanDto(dto, dto.Items, DocumentType.SalesReturnChallan);
            bool isInterState = DetermineInterState(dto.PartyId);
            var year = GetCurrentFinancialYear();
            // The challan date must fall inside the current financial year; the challan's year id
            // is taken from that year.
            EnsureChallanDateInYear(dto.ChallanDate, year, "Challan Date");
            ApplySingleBatchMode(dto.Items);
            // Every line needs a batch, because the stock calls below are made per product and
            // batch. The check runs after ApplySingleBatchMode.
            foreach (var item in dto.Items)
            {
                if (string.IsNullOrWhiteSpace(item.BatchNo))
                    throw new InvalidOperationException($"Batch is required for product {item.ProductId}.");
            }
            var challan = BuildSalesReturnChallanEntity(dto, isInterState, year.Id);
            challan.ChallanNo = _documentNumberService.AllocateNumber(
                DocumentType.SalesReturnChallan,
                dto.DocumentSeriesId,
                dto.ChallanNo,
                true);
            // The created date is set locally, just before the first save.
            challan.CreatedDate = DateTime.Now;

            using var context = _databaseManager.GetActiveYearContext();
            context.SalesReturnChallans.Add(challan);
            // The challan row is saved before any stock call. If validation or the save fails,
            // stock is never changed.
            await context.SaveChangesAsync();

            // Only salable lines add stock back. Quantities are converted to the primary unit
            // using each line's ConversionFactor.
            foreach (var item in dto.Items.Where(i => i.ReturnDisposition == SalesReturnDisposition.Salable))
            {
                await _stockEngine.RestoreStockFromSaleAsync(
                    item.ProductId,
                    item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                // Scheme despatch free quantity goes back into free stock through its own call,
                // separate from Qty and FreeQty.
                if (item.SchemeDespatchFreeQty > 0)
                    await _stockEngine.RestoreFreeStockOnlyAsync(
                        item.ProductId,
                        item.BatchNo,
                        ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
            }

            // Pool entries are added last, using the saved challan and the party from the dto.
            await AddReturnChallanPoolEntriesAsync(context, challan, dto.PartyId);
            return challan;
        }

        /// <summary>
        /// Edits a fully pending return challan. Old stock is reversed, lines and header are
        /// replaced, pool entries are rebuilt, and new stock is restored.
        /// </summary>
        public async Task<SalesReturnChallan> UpdateSalesReturnChallan(SalesReturnChallanDto dto)
        {
            EnsureCanEdit("sales return challans");
            // A missing, zero or negative id is rejected before anything is read.
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
                throw new InvalidOperationException("Challan Id is required for update.");

            ValidateChallanDto(dto, dto.Items, DocumentType.SalesReturnChallan);
            ApplySingleBatchMode(dto.Items);
            foreach (var item in dto.Items)
            {
                if (string.IsNullOrWhiteSpace(item.BatchNo))
                    throw new InvalidOperationException($"Batch is required for product {item.ProductId}.");
            }

            using var context = _databaseManager.GetActiveYearContext();
            var existing = await context.SalesReturnChallans
                .Include(c => c.Items)
                .FirstOrDefaultAsync(c => c.Id == dto.Id.Value)
                ?? throw new InvalidOperationException($"Sales return challan {dto.Id} not found.");

            if (existing.Status == ChallanStatus.Converted)
                throw new InvalidOperationException("Fully converted return challan cannot be edited.");

            // Any converted quantity blocks the edit, so only challans with no conversions can be
            // changed.
            if (existing.Items.Any(i => i.ConvertedQty > 0))
                throw new InvalidOperationException(
                    "Return challan with converted quantities cannot be edited. Only fully pending challans can be changed.");

            // Reverses the stock the stored challan added. Old salable lines are reduced,
            // including their scheme free quantity. Lines without a batch are skipped.
            foreach (var oldItem in existing.Items.Where(i => i.ReturnDisposition == SalesReturnDisposition.Salable))
            {
                if (!string.IsNullOrEmpty(oldItem.BatchNo))
                {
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
            }

            bool isInterState = DetermineInterState(dto.PartyId);
            // The rebuilt entity keeps the stored year, id, number, created date and status. An
            // edit therefore cannot renumber the challan, move its year or reset its status.
            var updated = BuildSalesReturnChallanEntity(dto, isInterState, existing.FinancialYearId);
            updated.Id = existing.Id;
            updated.ChallanNo = existing.ChallanNo;
            updated.CreatedDate = existing.CreatedDate;
            updated.Status = existing.Status;

            // The old item rows are deleted and the new items are attached to the tracked
            // collection. The header fields are then copied from the rebuilt entity.
            context.SalesReturnChallanItems.RemoveRange(existing.Items);
            existing.Items.Clear();
            foreach (var item in updated.Items)
                existing.Items.Add(item);

            MapSalesReturnChallanHeader(existing, updated);
            // The old pool entries are removed in the same save as the line changes. They are
            // re-added after the stock restore.
            await RemoveReturnChallanPoolEntriesAsync(context, existing.Id);
            await context.SaveChangesAsync();

            // Restores stock for the new salable lines in the same way as Save.
            foreach (var item in dto.Items.Where(i => i.ReturnDisposition == SalesReturnDisposition.Salable))
            {
                await _stockEngine.RestoreStockFromSaleAsync(
                    item.ProductId,
                    item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                if (item.SchemeDespatchFreeQty > 0)
                    await _stockEngine.RestoreFreeStockOnlyAsync(
                        item.ProductId,
                        item.BatchNo,
                        ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
            }

            await AddReturnChallanPoolEntriesAsync(context, existing, dto.PartyId);
            return existing;
        }

        /// <summary>
        /// Deletes a return challan that has no converted quantities. Stock and pool entries are
        /// reversed before the rows are removed.
        /// </summary>
        public async Task DeleteSalesReturnChallan(int challanId)
        {
            EnsureCanDelete("sales return challans");
            using var context = _databaseManager.GetActiveYearContext();
            var challan = await context.SalesReturnChallans
                .Include(c => c.Items)
                .FirstOrDefaultAsync(c => c.Id == challanId)
                ?? throw new InvalidOperationException($"Sales return challan {challanId} not found.");

            if (challan.Items.Any(i => i.ConvertedQty > 0))
                throw new InvalidOperationException("Cannot delete return challan with converted quantities.");

            // The stock reversal matches Update. Salable lines that have a batch are reduced by
            // their Qty, FreeQty and scheme free quantity.
            foreach (var item in challan.Items.Where(i => i.ReturnDisposition == SalesReturnDisposition.Salable))
            {
                if (!string.IsNullOrEmpty(item.BatchNo))
                {
                    await _stockEngine.ReduceStockAsync(
                        item.ProductId,
                        item.BatchNo,
                        ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                        ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                    if (item.SchemeDespatchFreeQty > 0)
                        await _stockEngine.ReduceFreeStockOnlyAsync(
                            item.ProductId,
                            item.BatchNo,
                            ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
                }
            }

            await RemoveReturnChallanPoolEntriesAsync(context, challanId);

            // The series id is read before the challan is removed, so the counter can be resynced
            // afterwards.
            var seriesId = challan.DocumentSeriesId;
            context.SalesReturnChallanItems.RemoveRange(challan.Items);
            context.SalesReturnChallans.Remove(challan);
            await context.SaveChangesAsync();
            // Runs after the delete is saved, so the series counter is recomputed from the
            // documents that remain.
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesReturnChallan, seriesId);
        }
    }
}
