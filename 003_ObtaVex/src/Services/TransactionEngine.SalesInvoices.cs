/*
 * Creates, edits and deletes sales invoices, keeping stock, ledger postings, challan links, credit
 * adjustments and the invoice number counter in step with each change. Save and update follow one
 * path: validate the lines, check stock in primary units, build the entity with
 * BuildSalesInvoiceEntity, save it, then run challan conversion and the stock and ledger side
 * effects that the document series turns on. Update first puts back the stock of the old lines and
 * undoes their challan links and ledger postings, then replaces items, levy lines and payment
 * lines on the tracked record. Delete undoes the same effects before removing the rows. Update and
 * delete both refuse an invoice that already carries an IRN.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using InvoiceModel = ObtaVex.Models.SalesInvoice;
using InvoiceItemModel = ObtaVex.Models.SalesInvoiceItem;
using OrderModel = ObtaVex.Models.SalesOrder;
using PurchaseInvoiceModel = ObtaVex.Models.PurchaseInvoice;
using PurchaseInvoiceItemModel = ObtaVex.Models.PurchaseInvoiceItem;
using PurchaseOrderModel = ObtaVex.Models.PurchaseOrder;

namespace ObtaVex.Services;

public partial class TransactionEngine : ITransactionEngine
{
    /// <summary>
    /// The permission check runs first, so it fails before any input error does; a null DTO or an
    /// empty item list is rejected before any database work.
    /// </summary>
    public async Task<InvoiceModel> SaveSalesInvoice(SalesInvoiceDto dto)
    {
        EnsureCanCreate("sales invoices");
        if (dto is null) throw new ArgumentNullException(nameof(dto));
        if (dto.Items is null || dto.Items.Count == 0)
            throw new InvalidOperationException("Sales invoice must have at least one item.");

        // Sales order links are checked only when the invoice names SalesOrder as its source type;
        // other source types skip this block.
        if (dto.SourceDocumentType == DocumentType.SalesOrder)
        {
            if (dto.SourceDocumentIds is null)
                throw new InvalidOperationException("Linked sales order IDs are required.");
            // The IDs combine the header list and every line's positive SourceDocumentId, without
            // duplicates. For example, header [5] and lines pointing at 5 and 7 give [5, 7]. The
            // header list must not be null even when the lines carry the IDs.
            int[] ids = [.. dto.SourceDocumentIds
                .Concat(dto.Items.Where(x => x.SourceDocumentId is > 0).Select(x => x.SourceDocumentId!.Value))
                .Distinct()];
            if (ids.Length == 0)
                throw new InvalidOperationException("Linked sales order IDs are required.");

            using YearDbContext orderYear = _databaseManager.GetActiveYearContext();
            // Only Id, OrderNo and NeedsReview are loaded, and the orders are not tracked.
            List<OrderModel> orders = await orderYear.SalesOrders.AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new OrderModel { Id = x.Id, OrderNo = x.OrderNo, NeedsReview = x.NeedsReview })
                .ToListAsync();
            // The IDs are distinct, so a count lower than ids.Length means at least one ID matched
            // no order.
            if (orders.Count != ids.Length)
                throw new InvalidOperationException("A linked sales order is missing.");
            SalesOrderReviewPolicy.EnsureReviewed(orders);
        }

        // License validation uses the party and the distinct product IDs. An invalid result stops
        // the save with the service's own message.
        var licenseService = new DrugLicenseValidationService(_databaseManager);
        var productIds = dto.Items.Select(i => i.ProductId).Distinct().ToList();
        var licenseResult = await licenseService.ValidateSalesInvoice(dto.PartyId, productIds);
        if (!licenseResult.IsValid)
            throw new InvalidOperationException(licenseResult.ErrorMessage);

        // This runs before the expiry and availability checks, so both of them see the items as
        // this call leaves them.
        ApplySingleBatchMode(dto.Items);
        EnsureNoExpiredSalesBillingItems(dto.Items.Select(i => (i.ProductId, i.BatchNo, i.ExpiryDate)), dto.InvoiceDate);

        var linesWithStock = dto.Items.Where(SalesInvoiceItemNeedsStockOutward);
        // Quantity and free quantity are converted to primary units, and a missing batch is passed
        // as an empty string. The first failure message stops the save before anything is written.
        var firstInShort = _stockEngine.GetFirstStockAvailabilityFailure(linesWithStock.Select(item =>
            new StockAvailabilityLine(
                item.ProductId,
                item.BatchNo ?? string.Empty,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor))));
        if (firstInShort != null)
            throw new InvalidOperationException(firstInShort);

        (bool Ledger, bool Stock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.SalesInvoice);

        // Inter-state status is taken from the party and passed into the entity builder.
        bool isPartyInterState = DetermineInterState(dto.PartyId);

        using var masterContext = _databaseManager.GetMasterContext();
        var financialYearService = new FinancialYearService(masterContext);
        var currentYear = financialYearService.CurrentYear;
        // The invoice date must lie in the current financial year before a number is allocated, so
        // a rejected date uses up no number.
        financialYearService.EnsureDateInCurrentYear(dto.InvoiceDate, "Invoice Date");

        var invoice = BuildSalesInvoiceEntity(dto, isPartyInterState);
        // The number is allocated only after every check has passed. dto.InvoiceNo is passed as
        // the requested number.
        invoice.InvoiceNo = _documentNumberService.AllocateNumber(DocumentType.SalesInvoice, dto.DocumentSeriesId, dto.InvoiceNo, isNewDocument: true);
        // The current year's Id is stamped on the header and on each item.
        invoice.FinancialYearId = currentYear.Id;
        foreach (var item in invoice.Items)
        {
            item.FinancialYearId = currentYear.Id;
        }

        using var context = _databaseManager.GetActiveYearContext();
        context.SalesInvoices.Add(invoice);
        // The invoice is saved before any side effect so that invoice.Id exists for challan
        // conversion, ledger posting, credit adjustments and the GST queue. From here on, a
        // failure is undone by DiscardFailedNewSalesInvoiceAsync.
        await context.SaveChangesAsync();

        // This stays false until stock and ledger effects have finished. It tells the rollback
        // whether stock has to be put back.
        var inventoryFullyApplied = false;
        try
        {
            await ApplyChallanConversionAfterSaveAsync(
                dto.SourceDocumentType,
                dto.SourceDocumentIds,
                dto.Items);

            // Stock operations and their matching reversals are built from the lines and the
            // series' stock flag. They are passed on with the ledger flag and a callback that
            // posts sales entries for this invoice.
            var (stockOps, stockReversals) = BuildSalesInvoiceStockActionPairs(dto.Items, seriesEffects.Stock);
            await ApplyInventorySideEffectsAsync(
                stockOps.Count > 0,
                stockOps,
                seriesEffects.Ledger,
                () => _accountingEngine.PostSalesEntries(invoice),
                [dto.PartyId],
                stockReversals);
            // This is set only after ApplyInventorySideEffectsAsync returns without throwing.
            inventoryFullyApplied = true;

            await ApplyReturnChallanConversionFromInvoiceLinesAsync(dto.Items);
            await SaveSalesInvoiceCreditAdjustmentsAsync(invoice.Id, dto.CreditAdjustments);
            await new GstComplianceQueueService(_databaseManager).TryQueueSalesInvoiceAsync(invoice.Id);
            return invoice;
        }
        catch (Exception ex)
        {
            // Stock is restored during rollback only when the side effects finished and the series
            // moves stock. If the rollback itself throws, both messages are wrapped, with the
            // original exception as the inner one; otherwise the original exception is rethrown
            // unchanged.
            try { await DiscardFailedNewSalesInvoiceAsync(invoice.Id, inventoryFullyApplied && seriesEffects.Stock); }
            catch (Exception rollbackEx) { throw new InvalidOperationException($"Sales invoice save failed ({ex.Message}) and automatic rollback also failed ({rollbackEx.Message}).", ex); }
            throw;
        }
    }

    /// <summary>
    /// Unlike save, there is no rollback block here, so a failure after the stock restore below
    /// leaves whatever was already applied.
    /// </summary>
    public async Task<InvoiceModel> UpdateSalesInvoice(SalesInvoiceDto dto)
    {
        EnsureCanEdit("sales invoices");
        if (dto is null) throw new ArgumentNullException(nameof(dto));
        if (!dto.Id.HasValue || dto.Id.Value <= 0)
            throw new InvalidOperationException("Invoice Id is required for update.");
        if (dto.Items is null || dto.Items.Count == 0)
            throw new InvalidOperationException("Sales invoice must have at least one item.");

        using var context = _databaseManager.GetActiveYearContext();

        var existing = await context.SalesInvoices
            .Include(i => i.Items)
            .Include(i => i.LevyLines)
            .Include(i => i.PaymentLines)
            .FirstOrDefaultAsync(i => i.Id == dto.Id.Value);

        if (existing == null)
            throw new InvalidOperationException($"Sales invoice {dto.Id} not found.");

        // An invoice with an IRN is refused before any stock or ledger change is made.
        if (!string.IsNullOrWhiteSpace(existing.Irn))
            throw new InvalidOperationException(
                "This invoice already has an IRN and cannot be edited. Cancel the e-Invoice within the permitted time and create the corrected document.");

        // The party is captured before the header is overwritten, so a changed party still gets
        // its balance refreshed after posting.
        int previousPartyId = existing.PartyId;
        (bool Ledger, bool Stock) seriesEffects = await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.SalesInvoice);
        ApplySingleBatchMode(dto.Items);
        EnsureNoExpiredSalesBillingItems(dto.Items.Select(i => (i.ProductId, i.BatchNo, i.ExpiryDate)), dto.InvoiceDate);

        // Restore stock from old items first when their series moved stock, as delete does;
        // lines without a batch are skipped.
        var oldSeriesStock = (await GetDocumentSeriesEffectsAsync(existing.DocumentSeriesId, DocumentType.SalesInvoice)).StockEffect;
        // The old series' stock flag decides the restore, not the new one's, because the stock was
        // taken under the old series.
        foreach (var oldItem in existing.Items.Where(i => oldSeriesStock && SalesInvoiceItemNeedsStockOutward(i)))
        {
            if (!string.IsNullOrEmpty(oldItem.BatchNo))
            {
                await _stockEngine.RestoreStockFromSaleAsync(
                    oldItem.ProductId,
                    oldItem.BatchNo,
                    ProductUnitConversionService.ToPrimary(oldItem.Qty, oldItem.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(oldItem.FreeQty, oldItem.ConversionFactor));
                // Scheme despatch free quantity is put back with a separate free-only call.
                if (oldItem.SchemeDespatchFreeQty > 0)
                    await _stockEngine.RestoreFreeStockOnlyAsync(oldItem.ProductId, oldItem.BatchNo, ProductUnitConversionService.ToPrimary(oldItem.SchemeDespatchFreeQty, oldItem.ConversionFactor));
            }
        }

        // Availability is checked after the old quantities are back in stock, so the new lines may
        // reuse them. For example, a batch with 5 on hand whose old line sold 10 shows 15
        // available, so a new line for 12 passes.
        var linesWithStockU = dto.Items.Where(SalesInvoiceItemNeedsStockOutward);
        var firstInShortU = _stockEngine.GetFirstStockAvailabilityFailure(linesWithStockU.Select(item =>
            new StockAvailabilityLine(
                item.ProductId,
                item.BatchNo ?? string.Empty,
                ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor))));
        if (firstInShortU != null)
        {
            // The edit is rejected, so the old quantities are taken out of stock again.
            foreach (var oldItem in existing.Items.Where(i => oldSeriesStock && SalesInvoiceItemNeedsStockOutward(i) && !string.IsNullOrEmpty(i.BatchNo)))
            {
                // This mirrors the restore loop above, using the same quantity conversions and the
                // same batch filter.
                await _stockEngine.ReduceStockAsync(
                    oldItem.ProductId,
                    oldItem.BatchNo,
                    ProductUnitConversionService.ToPrimary(oldItem.Qty, oldItem.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(oldItem.FreeQty, oldItem.ConversionFactor));
                if (oldItem.SchemeDespatchFreeQty > 0)
                    await _stockEngine.ReduceFreeStockOnlyAsync(oldItem.ProductId, oldItem.BatchNo, ProductUnitConversionService.ToPrimary(oldItem.SchemeDespatchFreeQty, oldItem.ConversionFactor));
            }
            throw new InvalidOperationException(firstInShortU);
        }

        // Challan links from the old lines are undone once the edit has passed its checks, so
        // that ApplyChallanConversionAfterSaveAsync can re-link from the new lines after the save.
        await ReverseSalesInvoiceChallanLinksAsync(existing.Items);

        // Ledger postings are removed whatever the old series' ledger flag was. They are posted
        // again after the save only when the new series allows it.
        await RemoveLedgerPostingsAsync(context, "Sales", existing.Id);

        bool isPartyInterState = DetermineInterState(dto.PartyId);
        var updated = BuildSalesInvoiceEntity(dto, isPartyInterState);

        updated.Id = existing.Id;
        // No new number is allocated on update. The existing number is kept unless the DTO
        // supplies one.
        updated.InvoiceNo = dto.InvoiceNo ?? existing.InvoiceNo;
        updated.CreatedDate = existing.CreatedDate;
        // A positive existing year is kept, so editing does not move the invoice to another year.
        updated.FinancialYearId = existing.FinancialYearId > 0 ? existing.FinancialYearId : updated.FinancialYearId;
        foreach (var item in updated.Items)
        {
            item.FinancialYearId = updated.FinancialYearId;
        }

        // Remove old items
        context.SalesInvoiceItems.RemoveRange(existing.Items);
        // Clearing after RemoveRange keeps the tracked collections from holding rows that are
        // marked for deletion.
        existing.Items.Clear();
        context.SalesInvoiceLevyLines.RemoveRange(existing.LevyLines);
        existing.LevyLines.Clear();
        if (existing.PaymentLines.Count > 0)
        {
            context.SalesInvoicePaymentLines.RemoveRange(existing.PaymentLines);
            existing.PaymentLines.Clear();
        }

        // Update header fields
        existing.InvoiceDate = updated.InvoiceDate;
        existing.PartyId = updated.PartyId;
        existing.IsInterState = updated.IsInterState;
        existing.SalesmanId = updated.SalesmanId;
        existing.DocumentSeriesId = updated.DocumentSeriesId;
        existing.IsRetailSale = updated.IsRetailSale;
        existing.IsSpecialSale = updated.IsSpecialSale;
        existing.RetailPatientId = updated.RetailPatientId;
        existing.RetailDoctorId = updated.RetailDoctorId;
        existing.PatientCode = updated.PatientCode;
        existing.PatientName = updated.PatientName;
        existing.PatientMobile = updated.PatientMobile;
        existing.PatientEmail = updated.PatientEmail;
        existing.PatientPlace = updated.PatientPlace;
        existing.DoctorName = updated.DoctorName;
        existing.Transport = updated.Transport;
        existing.DispatchThrough = updated.DispatchThrough;
        existing.ShipToPartyId = updated.ShipToPartyId;
        existing.ShipToName = updated.ShipToName;
        existing.ShipToAddress = updated.ShipToAddress;
        existing.ShipToGstin = updated.ShipToGstin;
        existing.ShipToPlace = updated.ShipToPlace;
        existing.ChallanNo = updated.ChallanNo;
        existing.ChallanDate = updated.ChallanDate;
        existing.OrderNo = updated.OrderNo;
        existing.OrderDate = updated.OrderDate;
        existing.DueDate = updated.DueDate;
        existing.BillType = updated.BillType;
        existing.Remarks = updated.Remarks;
        existing.SubTotal = updated.SubTotal;
        existing.Discount = updated.Discount;
        existing.GSTAmount = updated.GSTAmount;
        existing.NetTotal = updated.NetTotal;
        existing.FooterDiscount = updated.FooterDiscount;
        existing.OtherCharges = updated.OtherCharges;
        existing.OtherChargesGst = updated.OtherChargesGst;
        existing.TcsTds = updated.TcsTds;
        existing.Adjustment = updated.Adjustment;
        existing.RoundingAmount = updated.RoundingAmount;
        existing.FinancialYearId = updated.FinancialYearId;
        // The new collections are assigned after the old rows are marked deleted, so one save
        // deletes the old rows and inserts the new ones.
        existing.Items = updated.Items;
        existing.LevyLines = updated.LevyLines;
        existing.PaymentLines = updated.PaymentLines;
        existing.ItemCount = updated.ItemCount;

        // Header changes, removals and new rows are written in this single save, before challan
        // conversion and posting read them.
        await context.SaveChangesAsync();

        await ApplyChallanConversionAfterSaveAsync(
            dto.SourceDocumentType,
            dto.SourceDocumentIds,
            dto.Items);

        // Cover both parties when the party has changed.
        int[] partyIds = previousPartyId == dto.PartyId
            ? [dto.PartyId]
            : [dto.PartyId, previousPartyId];

        // The new series' flags drive the stock and ledger effects. The ledger callback posts the
        // tracked record, which now holds the new values.
        var (stockOpsU, stockReversalsU) = BuildSalesInvoiceStockActionPairs(dto.Items, seriesEffects.Stock);
        await ApplyInventorySideEffectsAsync(
            stockOpsU.Count > 0,
            stockOpsU,
            seriesEffects.Ledger,
            () => _accountingEngine.PostSalesEntries(existing),
            partyIds,
            stockReversalsU);

        // Return challan conversion and credit adjustments follow the stock and ledger step, in
        // the same order as in save.
        await ApplyReturnChallanConversionFromInvoiceLinesAsync(dto.Items);
        await SaveSalesInvoiceCreditAdjustmentsAsync(existing.Id, dto.CreditAdjustments);
        await new GstComplianceQueueService(_databaseManager).TryQueueSalesInvoiceAsync(existing.Id);
        return existing;
    }

    /// <summary>
    /// Authorization comes first, then the IRN check and the audit check. No challan link, stock or
    /// ledger change is made until all three have passed.
    /// </summary>
    public async Task DeleteSalesInvoice(int invoiceId)
    {
         UserAuthorization.EnsureCanDeleteTransactions("sales invoices");
         using var context = _databaseManager.GetActiveYearContext();

         var invoice = await context.SalesInvoices
             .Include(i => i.Items)
             .FirstOrDefaultAsync(i => i.Id == invoiceId);
         if (invoice == null)
             throw new InvalidOperationException($"Sales invoice {invoiceId} not found.");

         if (!string.IsNullOrWhiteSpace(invoice.Irn))
             throw new InvalidOperationException(
                 "This invoice already has an IRN and cannot be deleted. Cancel the e-Invoice first and retain the compliance audit trail.");

         var auditService = new AuditTrailService(_databaseManager);
         // The audit service can veto the delete; if it gives no message, a generic one is used.
         var (canDelete, message) = await auditService.CanDeleteSalesInvoice(invoiceId);
         if (!canDelete)
             throw new InvalidOperationException(message ?? "Cannot delete this sales invoice.");

         // Challan links are reversed whatever the series' stock and ledger flags are.
         await ReverseSalesInvoiceChallanLinksAsync(invoice.Items);

         (bool Ledger, bool Stock) seriesEffects = await GetDocumentSeriesEffectsAsync(invoice.DocumentSeriesId, DocumentType.SalesInvoice);
         if (seriesEffects.Stock)
         {
             // Reverse stock for lines that carry a batch.
             foreach (var item in invoice.Items.Where(SalesInvoiceItemNeedsStockOutward))
             {
                 // Lines without a batch are skipped, matching the restore in update.
                 if (!string.IsNullOrEmpty(item.BatchNo))
                 {
                     await _stockEngine.RestoreStockFromSaleAsync(
                         item.ProductId,
                         item.BatchNo,
                         ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                         ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                     if (item.SchemeDespatchFreeQty > 0)
                         await _stockEngine.RestoreFreeStockOnlyAsync(item.ProductId, item.BatchNo, ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
                 }
             }
         }

         // Party and series are copied before the entity is removed, because both are needed after
         // the save.
         var partyId = invoice.PartyId;
         var seriesId = invoice.DocumentSeriesId;

         if (seriesEffects.Ledger)
         {
             await RemoveLedgerPostingsAsync(context, "Sales", invoice.Id);
         }

        // Credit adjustments are not included with the invoice, so they are loaded and removed
        // here in the same save as the items and header.
        var adjustments = await context.SalesInvoiceCreditAdjustments
            .Where(a => a.SalesInvoiceId == invoice.Id).ToListAsync();
        context.SalesInvoiceCreditAdjustments.RemoveRange(adjustments);
        context.SalesInvoiceItems.RemoveRange(invoice.Items);
        context.SalesInvoices.Remove(invoice);

        await context.SaveChangesAsync();

        if (seriesEffects.Ledger)
        {
            // The party balance is refreshed only when the series posted to the ledger.
            await _accountingEngine.UpdatePartyBalance(partyId);
        }

        // The number counter for this series is resynced from the invoices that remain after the
        // delete.
        await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesInvoice, seriesId);
    }
}
