/*
 * Handles saving and updating purchase invoices, and undoes newly created sales invoices, purchase
 * invoices and sales-return credit notes when a step after their first save fails.
 * SavePurchaseInvoice checks the DTO, stores the invoice row first so it has an Id and number,
 * then applies stock and ledger effects, challan conversion, adjustments and settlements. Any
 * exception in those steps leads to DiscardFailedNewPurchaseInvoiceAsync, which reverses challan
 * links, optionally stock, ledger postings and child rows, then resyncs the series counter.
 * UpdatePurchaseInvoice reverses the old invoice's challan links, stock and ledger, overwrites the
 * tracked entity and its children, and applies the effects again. The document series settings
 * decide whether stock and ledger are touched at all.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    /// <summary>
    /// Engine class for handling Sales, Purchase, and Credit/Debit Notes with stock management
    /// Handles all business logic for invoice saving with automatic stock and ledger updates
    /// </summary>
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// Loads the invoice with its items, levy and payment lines and returns quietly if it no
        /// longer exists. It then reverses challan links, restores stock when reverseStock is true,
        /// and removes ledger postings, credit-adjustment links and every child row. All deletions
        /// go through a single SaveChangesAsync, and the numbering counter is resynced after that
        /// save.
        /// </summary>
        private async Task DiscardFailedNewSalesInvoiceAsync(int invoiceId, bool reverseStock)
        {
            using var context = _databaseManager.GetActiveYearContext();
            var invoice = await context.SalesInvoices
                .Include(i => i.Items)
                .Include(i => i.LevyLines)
                .Include(i => i.PaymentLines)
                .FirstOrDefaultAsync(i => i.Id == invoiceId);
            if (invoice == null)
                return;

            await ReverseSalesInvoiceChallanLinksAsync(invoice.Items);

            if (reverseStock)
            {
                // Only lines that the filter counts as outward stock movements are restored. A
                // line without a batch number is skipped because every stock call here is made per
                // batch.
                foreach (var item in invoice.Items.Where(SalesInvoiceItemNeedsStockOutward))
                {
                    if (!string.IsNullOrEmpty(item.BatchNo))
                    {
                        // Qty and FreeQty are converted with ToPrimary and the line's
                        // ConversionFactor before the stock call, so they are restored in the same
                        // unit that was used for the outward movement.
                        await _stockEngine.RestoreStockFromSaleAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor), ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                        // The scheme despatch free quantity is restored on its own, through the
                        // free-stock-only call, and only when it is positive.
                        if (item.SchemeDespatchFreeQty > 0)
                            await _stockEngine.RestoreFreeStockOnlyAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
                    }
                }
            }

            await RemoveLedgerPostingsAsync(context, "Sales", invoice.Id);
            var credLinks = await context.SalesInvoiceCreditAdjustments
                .Where(a => a.SalesInvoiceId == invoice.Id)
                .ToListAsync();
            if (credLinks.Count > 0)
                context.SalesInvoiceCreditAdjustments.RemoveRange(credLinks);

            if (invoice.LevyLines.Count > 0)
                context.SalesInvoiceLevyLines.RemoveRange(invoice.LevyLines);
            if (invoice.PaymentLines.Count > 0)
                context.SalesInvoicePaymentLines.RemoveRange(invoice.PaymentLines);
            // The series id is read before the invoice is removed, so the counter sync that runs
            // after the save can still name the series.
            var discardedSeriesId = invoice.DocumentSeriesId;
            context.SalesInvoiceItems.RemoveRange(invoice.Items);
            context.SalesInvoices.Remove(invoice);
            await context.SaveChangesAsync();
            // This runs after SaveChangesAsync, so the sync sees the series without the deleted
            // invoice.
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesInvoice, discardedSeriesId);
        }

        /// <summary>
        /// Works like the sales discard, but for purchases. There are no payment lines or
        /// credit-adjustment links to remove, and restoring stock takes back the inward movement of
        /// each batched line.
        /// </summary>
        private async Task DiscardFailedNewPurchaseInvoiceAsync(int invoiceId, bool reverseStock)
        {
            using var context = _databaseManager.GetActiveYearContext();
            var invoice = await context.PurchaseInvoices
                .Include(i => i.Items)
                .Include(i => i.LevyLines)
                .FirstOrDefaultAsync(i => i.Id == invoiceId);
            if (invoice == null)
                return;

            await ReversePurchaseInvoiceChallanLinksAsync(invoice.Items);

            if (reverseStock)
            {
                foreach (var item in invoice.Items.Where(PurchaseInvoiceItemNeedsStockInward))
                {
                    if (!string.IsNullOrEmpty(item.BatchNo))
                        await _stockEngine.RestoreStockFromPurchaseAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor), ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                }
            }

            await RemoveLedgerPostingsAsync(context, "Purchase", invoice.Id);
            if (invoice.LevyLines.Count > 0)
                context.PurchaseInvoiceLevyLines.RemoveRange(invoice.LevyLines);
            var discardedSeriesId = invoice.DocumentSeriesId;
            context.PurchaseInvoiceItems.RemoveRange(invoice.Items);
            context.PurchaseInvoices.Remove(invoice);
            await context.SaveChangesAsync();
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.PurchaseInvoice, discardedSeriesId);
        }

        /// <summary>
        /// Matches only credit notes flagged IsSalesReturn. Because a sales return added stock, the
        /// reversal here reduces stock instead of restoring it.
        /// </summary>
        private async Task DiscardFailedNewSalesReturnAsync(int creditNoteId, bool reverseStock)
        {
            using var context = _databaseManager.GetActiveYearContext();
            var note = await context.CreditNotes
                .Include(cn => cn.Items)
                .FirstOrDefaultAsync(cn => cn.Id == creditNoteId && cn.IsSalesReturn);
            if (note == null)
                return;

            if (reverseStock && note.Items != null)
            {
                // Only salable returns that have no source challan number are included, since
                // these are the lines whose return put stock back on the shelf.
                foreach (var item in note.Items.Where(i =>
                             i.ReturnDisposition == SalesReturnDisposition.Salable &&
                             string.IsNullOrWhiteSpace(i.SourceChallanNo)))
                {
                    if (!string.IsNullOrEmpty(item.BatchNo))
                    {
                        await _stockEngine.ReduceStockAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor), ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                        if (item.SchemeDespatchFreeQty > 0)
                            await _stockEngine.ReduceFreeStockOnlyAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
                    }
                }
            }

            // Supplier return pool rows that point at this credit note are deleted together with
            // it, so none of them are left pointing at a missing note.
            var supplierPoolRows = await context.SupplierReturnPoolEntries
                .Where(p => p.CreditNoteId == note.Id)
                .ToListAsync();
            if (supplierPoolRows.Count > 0)
                context.SupplierReturnPoolEntries.RemoveRange(supplierPoolRows);

            await RemoveLedgerPostingsAsync(context, "CreditNote", note.Id);
            var discardedSeriesId = note.DocumentSeriesId;
            if (note.Items != null && note.Items.Count > 0)
                context.CreditNoteItems.RemoveRange(note.Items);
            context.CreditNotes.Remove(note);
            await context.SaveChangesAsync();
            await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.CreditNote, discardedSeriesId);
        }

        /// <summary>
        /// Saves a purchase invoice with stock and ledger updates
        /// </summary>
        public async Task<PurchaseInvoice> SavePurchaseInvoice(PurchaseInvoiceDto dto)
        {
            // The permission check runs before any argument validation or database access.
            EnsureCanCreate("purchase invoices");

            if (dto == null)
                throw new ArgumentNullException(nameof(dto));

            if (dto.Items == null || dto.Items.Count == 0)
                throw new InvalidOperationException("Purchase invoice must have at least one item.");

            (bool UpdateLedger, bool UpdateStock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.PurchaseInvoice);

            // The inter-state flag depends only on the party and is passed into the entity
            // builder.
            bool interState = DetermineInterState(dto.PartyId);

            using var masterContext = _databaseManager.GetMasterContext();
            var financialYearService = new FinancialYearService(masterContext);
            var year = financialYearService.CurrentYear;
            // The invoice date is checked against the current financial year of the master
            // context. That year's Id is later stamped on the invoice and on every item.
            financialYearService.EnsureDateInCurrentYear(dto.InvoiceDate, "Invoice Date");

            // This runs on the DTO items before both the batch check and the entity build, so both
            // of them see its result.
            ApplySingleBatchMode(dto.Items);

            foreach (var itemDto in dto.Items.Where(PurchaseInvoiceItemNeedsStockInward))
            {
                // A batch number is required only when the series updates stock and the line needs
                // an inward movement. Lines in a non-stock series may leave it blank.
                if (seriesEffects.UpdateStock && string.IsNullOrWhiteSpace(itemDto.BatchNo))
                    throw new InvalidOperationException($"Batch number is required for product {itemDto.ProductId}.");
            }

            var invoice = BuildPurchaseInvoiceEntity(dto, interState);
            invoice.InvoiceNo = _documentNumberService.AllocateNumber(DocumentType.PurchaseInvoice, dto.DocumentSeriesId, dto.InvoiceNo, true);
            invoice.FinancialYearId = year.Id;
            invoice.CreatedDate = DateTime.Now;

            foreach (var item in invoice.Items)
                item.FinancialYearId = year.Id;

            using var context = _databaseManager.GetActiveYearContext();
            context.PurchaseInvoices.Add(invoice);
            // The invoice is saved before any side effect so that invoice.Id exists for ledger
            // posting, adjustments, settlements and, on failure, the discard.
            await context.SaveChangesAsync();

            // If ApplyInventorySideEffectsAsync throws, this flag stays false and the discard does
            // not reverse stock. The rollbackActions built alongside the stock actions are handed
            // to that call instead.
            var inventoryFullyApplied = false;
            try
            {
                var (stockActions, rollbackActions) = BuildPurchaseStockActionPairs(dto.Items);
                // Stock actions run only when the series updates stock, and the ledger posting
                // delegate runs only when it updates the ledger. The party list holds only the
                // invoice's party.
                await ApplyInventorySideEffectsAsync(
                    seriesEffects.UpdateStock,
                    stockActions,
                    seriesEffects.UpdateLedger,
                    () => _accountingEngine.PostPurchaseEntries(invoice),
                    new[] { dto.PartyId },
                    rollbackActions);

                inventoryFullyApplied = true;

                // Challan conversion, adjustments and settlements come after the inventory step. A
                // failure in any of them still ends in the discard, with stock reversal enabled.
                await ApplyChallanConversionAfterPurchaseSaveAsync(
                    dto.SourceDocumentType,
                    dto.SourceDocumentIds,
                    dto.Items);
                await SavePurchaseInvoiceCreditAdjustmentsAsync(invoice.Id, dto.CreditAdjustments);
                await SavePurchaseInvoiceDebitAdjustmentsAsync(invoice.Id, dto.DebitAdjustments);
                await ApplyPurchaseReturnChallanSettlementsForInvoiceAsync(invoice.Id, dto.ChallanClaimSettlements);
                await ApplySchemeClaimSettlementsForInvoiceAsync(invoice.Id, dto.SchemeClaimSettlements);

                // Latest purchase rates are refreshed last, only once every other step has
                // succeeded.
                await _stockEngine.RefreshLatestPurchaseRatesAsync(dto.Items.Select(i => i.ProductId));
                return invoice;
            }
            catch (Exception ex)
            {
                // If the discard also throws, both messages are combined and the original
                // exception is kept as the inner exception. Otherwise the bare throw rethrows the
                // original with its stack trace intact.
                try
                {
                    await DiscardFailedNewPurchaseInvoiceAsync(invoice.Id, inventoryFullyApplied && seriesEffects.UpdateStock);
                }
                catch (Exception rollbackEx)
                {
                    throw new InvalidOperationException($"Purchase invoice save failed ({ex.Message}) and automatic rollback also failed ({rollbackEx.Message}).", ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Updates an invoice in place and keeps its Id. Old effects are reversed first, then the
        /// new data is applied, within one context.
        /// </summary>
        public async Task<PurchaseInvoice> UpdatePurchaseInvoice(PurchaseInvoiceDto dto)
        {
            EnsureCanEdit("purchase invoices");

            if (dto == null)
                throw new ArgumentNullException(nameof(dto));
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
                throw new InvalidOperationException("Invoice Id is required for update.");
            if (dto.Items == null || dto.Items.Count == 0)
                throw new InvalidOperationException("Purchase invoice must have at least one item.");

            // Whether old stock is reversed and new stock applied both follow the series given in
            // the DTO.
            bool skipStockMovement = false;
            (bool UpdateLedger, bool UpdateStock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.PurchaseInvoice);
            if (!seriesEffects.UpdateStock)
                skipStockMovement = true;

            using var context = _databaseManager.GetActiveYearContext();
            var existing = await context.PurchaseInvoices
                .Include(i => i.Items)
                .Include(i => i.LevyLines)
                .FirstOrDefaultAsync(i => i.Id == dto.Id.Value);
            if (existing == null)
                throw new InvalidOperationException($"Purchase invoice {dto.Id} not found.");

            ApplySingleBatchMode(dto.Items);

            // Products from both the old and new lines are collected so that removed products also
            // get their rates refreshed. For example, old products {1,2} and new products {2,3}
            // give {1,2,3}.
            var affectedRateProductIds = existing.Items
                .Select(i => i.ProductId)
                .Concat(dto.Items.Select(i => i.ProductId))
                .Distinct()
                .ToList();

            // Challan links are reversed from the old items before those items are deleted below.
            await ReversePurchaseInvoiceChallanLinksAsync(existing.Items);

            // The previous party is captured before it is overwritten, so the side-effect call can
            // include both parties when it changes.
            var previousPartyId = existing.PartyId;

            if (!skipStockMovement)
            {
                foreach (var item in existing.Items.Where(PurchaseInvoiceItemNeedsStockInward))
                {
                    // Unlike the discard path, the update restore also passes IsReplacement for
                    // each line.
                    if (!string.IsNullOrEmpty(item.BatchNo))
                        await _stockEngine.RestoreStockFromPurchaseAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor), ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor), item.IsReplacement);
                }
            }

            await RemoveLedgerPostingsAsync(context, "Purchase", existing.Id);

            // The replacement entity is built only to produce the new computed values. Its fields
            // and child collections are copied onto the tracked existing entity, which keeps its
            // Id and CreatedDate.
            var replacement = BuildPurchaseInvoiceEntity(dto, DetermineInterState(dto.PartyId));
            replacement.Id = existing.Id;
            replacement.InvoiceNo = dto.InvoiceNo ?? existing.InvoiceNo;
            replacement.CreatedDate = existing.CreatedDate;

            // The old child rows are marked deleted and the collections cleared before the new
            // collections are assigned, so the old rows are not kept alongside the new ones.
            context.PurchaseInvoiceItems.RemoveRange(existing.Items);
            existing.Items.Clear();
            context.PurchaseInvoiceLevyLines.RemoveRange(existing.LevyLines);
            existing.LevyLines.Clear();

            existing.InvoiceDate = replacement.InvoiceDate;
            existing.PartyId = replacement.PartyId;
            existing.IsInterState = replacement.IsInterState;
            existing.DocumentSeriesId = replacement.DocumentSeriesId;
            existing.PartyBillNo = replacement.PartyBillNo;
            existing.PartyBillDate = replacement.PartyBillDate;
            existing.DueDate = replacement.DueDate;
            existing.OrderNo = replacement.OrderNo;
            existing.OrderDate = replacement.OrderDate;
            existing.Transport = replacement.Transport;
            existing.BillType = replacement.BillType;
            existing.Remarks = replacement.Remarks;
            existing.SubTotal = replacement.SubTotal;
            existing.Discount = replacement.Discount;
            existing.GSTAmount = replacement.GSTAmount;
            existing.NetTotal = replacement.NetTotal;
            existing.FooterDiscount = replacement.FooterDiscount;
            existing.OtherCharges = replacement.OtherCharges;
            existing.OtherChargesGst = replacement.OtherChargesGst;
            existing.TcsTds = replacement.TcsTds;
            existing.Adjustment = replacement.Adjustment;
            existing.RoundingAmount = replacement.RoundingAmount;
            existing.Items = replacement.Items;
            existing.LevyLines = replacement.LevyLines;
            existing.ItemCount = replacement.ItemCount;

            // One save persists the deletions, the new children and the header changes together.
            await context.SaveChangesAsync();

                // Stock actions are built from the DTO lines. The party list adds the previous
                // party only when it differed; for example, party 5 changed to 7 gives {7, 5}.
                await ApplyInventorySideEffectsAsync(
                    seriesEffects.UpdateStock,
                    BuildPurchaseStockActions(dto.Items),
                    seriesEffects.UpdateLedger,
                    () => _accountingEngine.PostPurchaseEntries(existing),
                    previousPartyId == dto.PartyId ? new[] { dto.PartyId } : new[] { dto.PartyId, previousPartyId });

            // As in the save path, conversion, adjustments and settlements follow the inventory
            // step, and then rates are refreshed for every affected product.
            await ApplyChallanConversionAfterPurchaseSaveAsync(
                dto.SourceDocumentType,
                dto.SourceDocumentIds,
                dto.Items);
            await SavePurchaseInvoiceCreditAdjustmentsAsync(existing.Id, dto.CreditAdjustments);
            await SavePurchaseInvoiceDebitAdjustmentsAsync(existing.Id, dto.DebitAdjustments);
            await ApplyPurchaseReturnChallanSettlementsForInvoiceAsync(existing.Id, dto.ChallanClaimSettlements);
                await ApplySchemeClaimSettlementsForInvoiceAsync(existing.Id, dto.SchemeClaimSettlements);
                await _stockEngine.RefreshLatestPurchaseRatesAsync(affectedRateProductIds);
            // The tracked entity is returned, now holding the replaced items and levy lines.
            return existing;
        }

    }
}
