/*
 * Deletes purchase invoices, saves and deletes sales returns (stored as credit notes), saves
 * purchase returns (debit notes), and saves or updates receipt vouchers. Each public method first
 * checks the matching create, edit or delete permission, then asks the document series for two
 * flags: postAccounts controls ledger postings and party-balance refreshes, and postStock controls
 * stock movements. Saves allocate the document number before the first SaveChangesAsync and apply
 * stock and ledger effects only after the entity has an Id. Deletes undo linked records, stock and
 * ledger first, remove the rows, and then resync the series counter. Every method opens its own
 * active-year context from _databaseManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class TransactionEngine : ITransactionEngine
{
    /// <summary>
    /// Deletes a purchase invoice by unwinding everything that points at it: challan links, stock
    /// inward, ledger rows, credit and debit adjustments, challan and scheme settlements, and
    /// difference lines. Items and invoice are then removed in one save, followed by party balance,
    /// counter and purchase-rate refreshes. Throws InvalidOperationException when the invoice is
    /// missing or the audit check refuses the delete.
    /// </summary>
    public async Task DeletePurchaseInvoice(int invoiceId)
    {
        EnsureCanDelete("purchase invoices");
        using var context = _databaseManager.GetActiveYearContext();

        var invoice = await context.PurchaseInvoices
            .Include(i => i.Items)
            .FirstOrDefaultAsync(i => i.Id == invoiceId);

        if (invoice is null)
            throw new InvalidOperationException($"Purchase invoice {invoiceId} not found.");

        // Captured while the items are still loaded, because after deletion they can no longer
        // tell which products' latest purchase rates must be recomputed. Distinct means each
        // product is refreshed once.
        var affectedRateProductIds = invoice.Items.Select(i => i.ProductId).Distinct().ToList();

        // Safety: block deletion if returns, adjustments, or payments are linked
        var auditTrail = new AuditTrailService(_databaseManager);
        // The audit check returns a flag and an optional reason. A null reason falls back to a
        // generic message, so the caller always gets text.
        var (canDelete, reason) = await auditTrail.CanDeletePurchaseInvoice(invoiceId);
        if (!canDelete)
            throw new InvalidOperationException(
                reason ?? "Cannot delete this purchase invoice.");

        // Runs while invoice.Items is still populated, ahead of the stock reversal and every
        // removal below.
        await ReversePurchaseInvoiceChallanLinksAsync(invoice.Items);

        var (postAccounts, postStock) = await GetDocumentSeriesEffectsAsync(
            invoice.DocumentSeriesId, DocumentType.PurchaseInvoice);

        // Reverse stock BEFORE deleting (need item data)
        if (postStock)
        {
            // Only items accepted by PurchaseInvoiceItemNeedsStockInward are reversed, and of
            // those only ones with a batch number. Quantities and free quantities are converted to
            // the primary unit with the line's own conversion factor before stock is restored.
            foreach (var item in invoice.Items.Where(PurchaseInvoiceItemNeedsStockInward))
            {
                if (!string.IsNullOrEmpty(item.BatchNo))
                {
                    await _stockEngine.RestoreStockFromPurchaseAsync(
                        item.ProductId, item.BatchNo,
                        ProductUnitConversionService.ToPrimary(item.Qty,     item.ConversionFactor),
                        ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor),
                        item.IsReplacement);
                }
            }
        }

        // Copied out before the invoice entity is removed, so the post-save balance and counter
        // calls do not depend on the deleted entity.
        int    partyId  = invoice.PartyId;
        int?   seriesId = invoice.DocumentSeriesId;

        // Ledger rows are looked up by the "Purchase" voucher type and the invoice Id, and only
        // when the series posts to accounts.
        if (postAccounts)
            await RemoveLedgerPostingsAsync(context, "Purchase", invoice.Id);

        // Both adjustment tables are cleared for this invoice id so no adjustment row is left
        // referencing the removed invoice.
        var creditAdjustments = await context.PurchaseInvoiceCreditAdjustments
            .Where(a => a.PurchaseInvoiceId == invoice.Id)
            .ToListAsync();
        context.PurchaseInvoiceCreditAdjustments.RemoveRange(creditAdjustments);

        var debitAdjustments = await context.PurchaseInvoiceDebitAdjustments
            .Where(a => a.PurchaseInvoiceId == invoice.Id)
            .ToListAsync();
        context.PurchaseInvoiceDebitAdjustments.RemoveRange(debitAdjustments);

        await ReversePurchaseReturnChallanSettlementsForInvoiceAsync(context, invoice.Id);
        await ReverseSchemeClaimSettlementsForInvoiceAsync(context, invoice.Id);

        // Remove any linked incoming-challan difference ledger rows BEFORE
        // deleting the invoice.
        var diffLines = await context.PurchaseDifferenceLines
            .Where(line => line.PurchaseInvoiceId == invoice.Id)
            .ToListAsync();
        context.PurchaseDifferenceLines.RemoveRange(diffLines);

        // Items are removed explicitly alongside the header rather than relying on the database to
        // cascade.
        context.PurchaseInvoiceItems.RemoveRange(invoice.Items);
        context.PurchaseInvoices.Remove(invoice);
        // One SaveChangesAsync commits every removal queued on this context since it was opened.
        await context.SaveChangesAsync();

        // Runs after the save so the balance is computed from the state without this invoice.
        if (postAccounts)
            await _accountingEngine.UpdatePartyBalance(partyId);

        // The counter is resynchronised from the documents still present in this type and series.
        await _documentNumberService.SyncCounterFromDocumentsAsync(
            DocumentType.PurchaseInvoice, seriesId);

        // Uses the product ids collected before deletion.
        await _stockEngine.RefreshLatestPurchaseRatesAsync(affectedRateProductIds);
    }

    /// <summary>
    /// Validates the DTO, prices every line, saves the credit note, then adds supplier-return pool
    /// entries, stock reversal and ledger reversal. On any failure after the first save, the saved
    /// note is discarded and the original exception is rethrown.
    /// </summary>
    public async Task<CreditNote> SaveSalesReturn(SalesReturnDto dto)
    {
        EnsureCanCreate("sales returns");
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        if (dto.Items == null || !dto.Items.Any())
            throw new InvalidOperationException("Sales return must have at least one item.");
        // Applied to the incoming items before any pricing, so the lines that are stored are the
        // ones after this adjustment.
        ApplySingleBatchMode(dto.Items);

        var (postAccounts, postStock) = await GetDocumentSeriesEffectsAsync(
            dto.DocumentSeriesId, DocumentType.CreditNote);

        // A return that comes straight from a SalesReturnChallan never moves stock here, whatever
        // the series settings.
        bool isChallanDirect = dto.SourceDocumentType == DocumentType.SalesReturnChallan;
        bool skipStockMovement = isChallanDirect;

        // Virtual challan conversion: the source SalesReturnChallan stays
        // as the canonical stock-holding document (it recorded the inbound
        // stock check-in). The Credit Note created here is the financial
        // adjustment only — its rate / GST appear on Reports, but the
        // physical stock side is NOT double-applied.

        if (!postStock)
            skipStockMovement = true;

        // Decided once from the party. The same value feeds every line's GST split and the
        // reversal invoice used for the ledger.
        bool isInterState = DetermineInterState(dto.PartyId);

        var creditNote = new CreditNote
        {
            NoteDate             = dto.NoteDate,
            PartyId              = dto.PartyId,
            LinkedSalesInvoiceId = dto.LinkedSalesInvoiceId,
            DocumentSeriesId     = dto.DocumentSeriesId,
            Reason               = dto.Reason,
            IsSalesReturn        = true,
            IsRetailSale         = dto.IsRetailSale,
            RetailPatientId      = dto.IsRetailSale ? dto.RetailPatientId : null,
            RetailDoctorId       = dto.IsRetailSale ? dto.RetailDoctorId : null,
            PatientCode          = NormalizeOptional(dto.PatientCode),
            PatientName          = NormalizeOptional(dto.PatientName),
            PatientMobile        = NormalizeOptional(dto.PatientMobile),
            PatientEmail         = NormalizeOptional(dto.PatientEmail),
            PatientPlace         = NormalizeOptional(dto.PatientPlace),
            DoctorName           = NormalizeOptional(dto.DoctorName),
            CreatedDate          = DateTime.Now,
            Items                = new List<CreditNoteItem>()
        };

        decimal grossAmount = 0, totalGST = 0;

        foreach (var item in dto.Items)
        {
            decimal lineTaxable;
            decimal lineGst;
            decimal lineDiscount;
            decimal lineNet;
            // The stored integer mode is cast to the enum so the scheme service can decide how the
            // lump discount is derived.
            var mode = (SchemeApplicationMode)item.SchemeApplicationMode;
            // The effective lump discount is used for pricing in both branches. The item still
            // stores the raw Disc3 as Discount3.
            var cnDisc3 = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                item.Disc3, mode, item.SchemeDiscountAmount);
            // Retail rates include tax, so the inclusive calculator splits each line into taxable
            // value and GST. This branch takes no Disc4 or scheme quantities.
            if (dto.IsRetailSale)
            {
                var totals = TaxInclusivePricingService.Calculate(
                    item.Qty, item.Rate, cnDisc3,
                    item.Disc1, item.Disc2, item.GSTRate);
                lineTaxable  = totals.TaxableAmount;
                lineGst      = totals.GstAmount;
                lineDiscount = totals.TaxableDiscount;
                lineNet      = totals.InclusiveNetAmount;
            }
            else
            {
                // Non-retail lines are priced before tax, including Disc4 and the scheme sale/free
                // quantities. GST is then computed on the taxable amount and added on top.
                var pricing = ReturnPricingService.Calculate(new ReturnPricingInput
                {
                    ReturnQty      = item.Qty,
                    Rate           = item.Rate,
                    Disc1Percent   = item.Disc1,
                    Disc2Percent   = item.Disc2,
                    Disc4Percent   = item.Disc4,
                    Disc3LumpSum   = cnDisc3,
                    SchemeSaleQty  = item.SchemeSaleQty,
                    SchemeFreeQty  = item.SchemeFreeQty
                });
                var gstResult = _gstEngine.ComputeGST(pricing.TaxableAmount, item.GSTRate, isInterState);
                lineTaxable  = pricing.TaxableAmount;
                lineGst      = gstResult.TotalTax;
                lineDiscount = pricing.TotalDiscount;
                // For example, a taxable amount of 100 at an 18% rate gives a total tax of 18 and
                // a line net of 118.
                lineNet      = pricing.TaxableAmount + gstResult.TotalTax;
            }

            // Discount holds the computed total discount for the line, while Discount1 to
            // Discount4 keep the entered values. Amount is the taxable value.
            var creditNoteItem = new CreditNoteItem
            {
                ProductId            = item.ProductId,
                BatchNo              = item.BatchNo,
                Expiry               = item.Expiry,
                ExpiryDate           = item.ExpiryDate,
                Qty                  = item.Qty,
                FreeQty              = item.FreeQty,
                ConversionFactor     = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                Rate                 = item.Rate,
                Discount1            = item.Disc1,
                Discount2            = item.Disc2,
                Discount3            = item.Disc3,
                Discount4            = item.Disc4,
                SchemeQty            = item.SchemeSaleQty,
                SchemeFreeQty        = item.SchemeFreeQty,
                SchemeApplicationMode = item.SchemeApplicationMode,
                IsSchemeClaim        = item.IsSchemeClaim,
                SchemeDiscountAmount = item.SchemeDiscountAmount,
                SchemeDespatchFreeQty = item.SchemeDespatchFreeQty,
                ClaimFreeQty         = item.ClaimFreeQty,
                Discount             = lineDiscount,
                Mrp                  = item.Mrp,
                ReturnDisposition    = item.ReturnDisposition,
                SourceSalesInvoiceId = item.SourceSalesInvoiceId,
                SourceSalesInvoiceItemId = item.SourceSalesInvoiceItemId,
                SourceItemId         = item.SourceItemId,
                SourceDocumentId     = item.SourceDocumentId,
                SourceChallanNo      = item.SourceChallanNo,
                SourceChallanDate    = item.SourceChallanDate,
                GSTRate              = item.GSTRate,
                Amount               = lineTaxable,
                GSTAmount            = lineGst,
                NetAmount            = lineNet
            };

            creditNote.Items.Add(creditNoteItem);

            // Only taxable value and GST are summed from the lines. Footer discount, other
            // charges, TCS/TDS, adjustment and rounding are copied from the DTO as given.
            grossAmount += lineTaxable;
            totalGST    += lineGst;
        }

        creditNote.Amount         = grossAmount;
        creditNote.GSTAmount      = totalGST;
        creditNote.FooterDiscount = dto.FooterDiscount;
        creditNote.OtherCharges   = dto.OtherCharges;
        creditNote.OtherChargesGst = dto.OtherChargesGst;
        creditNote.TcsTds         = dto.TcsTds;
        creditNote.Adjustment     = dto.Adjustment;
        creditNote.RoundingAmount = dto.RoundingAmount;
        // A positive DTO net amount wins. Otherwise the net is gross plus GST: lines of 100 and
        // 200 taxable with 18 and 36 GST give 354.
        creditNote.NetAmount      = dto.NetAmount > 0 ? dto.NetAmount : (grossAmount + totalGST);
        creditNote.ItemCount      = creditNote.Items.Count;

        // The master context is opened only to read the current financial year, whose Id is
        // stamped on the mapped payment lines.
        using var masterContextForYear = _databaseManager.GetMasterContext();
        var financialYear = new FinancialYearService(masterContextForYear).CurrentYear;
        creditNote.PaymentLines = MapCreditNotePaymentLines(dto.PaymentLines, financialYear.Id);

        // The number is allocated before the note is saved.
        creditNote.NoteNo = _documentNumberService.AllocateNumber(
            DocumentType.CreditNote, dto.DocumentSeriesId, null, true);

        using var activeContext = _databaseManager.GetActiveYearContext();
        activeContext.CreditNotes.Add(creditNote);
        // This first save gives creditNote.Id and every item Id. Pool entries and the rollback
        // path need them.
        await activeContext.SaveChangesAsync();

        // Set only after stock and ledger effects complete. The catch block uses it to decide
        // whether stock must be undone on discard.
        bool inventoryFullyApplied = false;
        try
        {
            await AddSupplierReturnPoolEntriesAsync(activeContext, creditNote, dto.PartyId);

            var reversalInvoice    = BuildReversalSalesInvoice(creditNote, isInterState);
            // Stock is reversed only when the series posts stock and the return is not
            // challan-direct.
            var applyCnStockReversal = postStock && !skipStockMovement;
            // Each forward stock action has a matching rollback action. When stock is not applied,
            // both lists are empty rather than null.
            var (forwardPairs, reversalPairs) =
                applyCnStockReversal
                    ? BuildSalesReturnStockActionPairs(dto.Items)
                    : (new List<Func<Task>>(), new List<Func<Task>>());

            // The ledger step posts a reversal of the synthetic sales invoice built from this
            // note. With accounts off, there is no ledger callback and no party to refresh.
            await ApplyInventorySideEffectsAsync(
                applyStock:                     applyCnStockReversal,
                stockActions:                   forwardPairs,
                applyAccounts:                  postAccounts,
                postLedger:                     postAccounts
                                                    ? () => _accountingEngine.ReverseSalesEntries(reversalInvoice)
                                                    : null,
                partyIds:                       postAccounts ? [dto.PartyId] : Array.Empty<int>(),
                stockRollbackActions:           reversalPairs);

            inventoryFullyApplied = true;

            // Virtual challan conversion: once the Credit Note has been
            // saved as the canonical financial record, stamp the source
            // SalesReturnChallan(s) with their conversion metadata.
            await ApplyReturnChallanConversionAfterSaveAsync(
                dto.SourceDocumentType, dto.SourceDocumentIds, dto.Items);

            return creditNote;
        }
        catch (Exception ex)
        {
            // Rollback gets its own try. If the discard also fails, both messages are combined and
            // the original exception is kept as the inner exception. Otherwise `throw;` rethrows
            // the original with its stack intact.
            try
            {
                // Stock is asked to be undone only when the inventory step finished and stock was
                // actually applied.
                await DiscardFailedNewSalesReturnAsync(
                    creditNote.Id,
                    inventoryFullyApplied && postStock && !skipStockMovement);
            }
            catch (Exception rollbackEx)
            {
                throw new InvalidOperationException(
                    $"Sales return save failed ({ex.Message}) and automatic rollback also failed ({rollbackEx.Message}).",
                    ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Undoes a sales return: challan links first, then inventory and ledger effects, then items,
    /// payment lines and the note are removed in one save. The party balance and number counter are
    /// refreshed after that.
    /// </summary>
    public async Task DeleteSalesReturn(int creditNoteId)
    {
        EnsureCanDelete("sales returns");
        using var context = _databaseManager.GetActiveYearContext();

        // Filtering on IsSalesReturn means a credit note that is not a sales return is reported as
        // not found.
        var note = await context.CreditNotes
            .Include(cn => cn.Items)
            .Include(cn => cn.PaymentLines)
            .FirstOrDefaultAsync(cn => cn.Id == creditNoteId && cn.IsSalesReturn);

        if (note is null)
            throw new InvalidOperationException($"Sales return {creditNoteId} not found.");

        var (postAccounts, postStock) = await GetDocumentSeriesEffectsAsync(
            note.DocumentSeriesId, DocumentType.CreditNote);

        // ── Challan-conversion reversal (for Credit Note that was born out of a
        // SalesReturnChallan via the virtual conversion feature) ──────────────
        // Must run BEFORE the inventory / ledger reversal so we can still look
        // up the source challan via note.Items[*].SourceDocumentId.
        if (note.Items != null && note.Items.Count > 0)
            await ReverseSalesReturnChallanLinksAsync(note.Items);

        // Reverse inventory + accounting effects BEFORE deleting the note.
        await ReverseSalesReturnEffectsAsync(context, note);

        // Kept before removal for the post-save balance and counter calls.
        int  partyId  = note.PartyId;
        int? seriesId = note.DocumentSeriesId;

        // Now delete items and the note itself
        if (note.Items != null)
            context.CreditNoteItems.RemoveRange(note.Items);
        if (note.PaymentLines != null && note.PaymentLines.Count > 0)
            context.CreditNotePaymentLines.RemoveRange(note.PaymentLines);
        context.CreditNotes.Remove(note);
        // Commits the item, payment-line and note removals together.
        await context.SaveChangesAsync();

        if (postAccounts)
            await _accountingEngine.UpdatePartyBalance(partyId);

        await _documentNumberService.SyncCounterFromDocumentsAsync(
            DocumentType.CreditNote, seriesId);
    }

    /// <summary>
    /// Adds one pending pool entry (Status 0) for each credit-note item marked ReturnToSupplier.
    /// Because it reads item.Id, it must run after the note has been saved.
    /// </summary>
    private async Task AddSupplierReturnPoolEntriesAsync(
        YearDbContext    context,
        CreditNote       creditNote,
        int              partyId)
    {
        // A null item collection is treated as empty, so a note without items adds nothing.
        foreach (var item in creditNote.Items ?? new List<CreditNoteItem>())
        {
            if (item.ReturnDisposition != Models.Enums.SalesReturnDisposition.ReturnToSupplier)
                continue;

            context.SupplierReturnPoolEntries.Add(new SupplierReturnPoolEntry
            {
                CreditNoteId   = creditNote.Id,
                CreditNoteItemId = item.Id,
                PartyId        = partyId,
                ProductId      = item.ProductId,
                BatchNo        = item.BatchNo ?? string.Empty,
                ExpiryDate     = item.ExpiryDate,
                Qty            = item.Qty,
                Rate           = item.Rate,
                Status         = 0,
                CreatedDate    = DateTime.Now
            });
        }

        // The save runs only when at least one item qualified, so a note with no supplier returns
        // causes no extra round trip.
        if ((creditNote.Items ?? new List<CreditNoteItem>()).Any(i =>
                i.ReturnDisposition == Models.Enums.SalesReturnDisposition.ReturnToSupplier))
        {
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Validates the DTO, builds and saves the debit note, then applies stock and ledger effects
    /// using the series flags. After that, it stamps any source return challans.
    /// </summary>
    public async Task<DebitNote> SavePurchaseReturn(PurchaseReturnDto dto)
    {
        EnsureCanCreate("purchase returns");
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        if (dto.Items == null || !dto.Items.Any())
            throw new InvalidOperationException("Purchase return must have at least one item.");
        // Applied before the debit note is built from the items.
        ApplySingleBatchMode(dto.Items);

        var (postAccounts, postStock) = await GetDocumentSeriesEffectsAsync(
            dto.DocumentSeriesId, DocumentType.DebitNote);

        bool isInterState = DetermineInterState(dto.PartyId);

        // The inter-state flag is passed to the builder so line GST follows the party's state.
        var debitNote = BuildDebitNoteFromPurchaseReturnDto(dto, isInterState);
        debitNote.NoteNo = _documentNumberService.AllocateNumber(
            DocumentType.DebitNote, dto.DocumentSeriesId, null, true);

        using var context = _databaseManager.GetActiveYearContext();
        context.DebitNotes.Add(debitNote);
        // Saved first so the effects step and the challan stamping can use the note's Id and
        // number.
        await context.SaveChangesAsync();

        // Both series flags are passed together as one tuple.
        await ApplyPurchaseReturnEffectsAsync(context, debitNote, dto, (postAccounts, postStock));

        // Virtual challan conversion: stamp the source PurchaseReturnChallan(s)
        // AFTER the Debit Note has been persisted so the challan carries a
        // stable reference to the DN id / number.
        await ApplyPurchaseReturnChallanConversionAfterSaveAsync(
            dto.SourceDocumentType, dto.SourceDocumentIds, dto.Items);

        return debitNote;
    }

    /// <summary>
    /// Creates a receipt voucher and its bill allocations, saves it, and then posts ledger entries
    /// when the series posts accounts. Any received cheque is linked afterwards.
    /// </summary>
    public async Task<ReceiptVoucher> SaveReceipt(ReceiptDto dto)
    {
        EnsureCanCreate("receipts");
        if (dto == null)            throw new ArgumentNullException(nameof(dto));
        // Zero and negative amounts are rejected before any normalisation or numbering.
        if (dto.Amount <= 0)        throw new InvalidOperationException("Receipt amount must be greater than zero.");

        NormalizeBankTransferPaymentMode(dto);
        TruncateVoucherNarrations(dto);

        var (postAccounts, postStock) = await GetDocumentSeriesEffectsAsync(
            dto.DocumentSeriesId, DocumentType.Receipt);

        // The cheque is validated only when ledger postings will be made.
        if (postAccounts)
            await ValidateReceivedChequeForReceiptAsync(dto);

        // The voucher number is allocated while the object is built, before anything is saved.
        var voucher = new ReceiptVoucher
        {
            VoucherNo          = _documentNumberService.AllocateNumber(
                                      DocumentType.Receipt, dto.DocumentSeriesId, null, true),
            VoucherDate        = dto.VoucherDate,
            PartyId            = dto.PartyId,
            DocumentSeriesId   = dto.DocumentSeriesId,
            Amount             = dto.Amount,
            DiscountAllowed    = dto.DiscountAllowed,
            NetAmount          = dto.Amount - dto.DiscountAllowed,
            Narration          = !string.IsNullOrWhiteSpace(dto.PartyNarration) ? dto.PartyNarration : dto.Narration,
            PartyLedgerNarration = dto.PartyNarration,
            CashBankLedgerNarration = dto.CashBankNarration,
            Mode               = dto.Mode,
            ManualVoucherNo    = dto.ManualVoucherNo,
            ChequeNo           = dto.ChequeNo,
            BankPartyId        = dto.BankPartyId,
            PartyBankName      = dto.PartyBankName,
            CashBankAmount     = dto.CashBankAmount > 0 ? dto.CashBankAmount : dto.Amount - dto.DiscountAllowed,
            ShortExcessAmount  = dto.ShortExcessAmount,
            ShortExcessPartyId = dto.ShortExcessPartyId,
            SalesmanId         = dto.SalesmanId,
            ChequeInstrumentId = dto.ChequeInstrumentId,
            CreatedDate        = DateTime.Now,
            BillAllocations    = new List<BillAllocation>()
        };

        // Each allocation is billed to the voucher's own party, not to a party given per
        // allocation.
        foreach (var alloc in dto.BillAllocations)
        {
            voucher.BillAllocations.Add(new BillAllocation
            {
                BillPartyId     = dto.PartyId,
                BillNumber      = alloc.BillNumber,
                BillDate        = alloc.BillDate,
                AllocatedAmount = alloc.AllocatedAmount
            });
        }

        using var context = _databaseManager.GetActiveYearContext();
        context.ReceiptVouchers.Add(voucher);
        // Saved before posting so the ledger callback sees the voucher with its Id.
        await context.SaveChangesAsync();

        // No stock is involved. The party list holds the main party, the bank party and the
        // short/excess party, so all their balances are refreshed.
        await ApplyInventorySideEffectsAsync(
            applyStock:              false,
            stockActions:            null,
            applyAccounts:           postAccounts,
            postLedger:              postAccounts
                                         ? () => _accountingEngine.PostReceiptEntries(voucher)
                                         : null,
            partyIds:                postAccounts
                                         ? BuildCashBankVoucherPartyIds(
                                               dto.PartyId, dto.BankPartyId, dto.ShortExcessPartyId)
                                         : Array.Empty<int>(),
            stockRollbackActions:        null);

        // Runs after ledger posting and only when accounts are posted.
        if (postAccounts)
            await TryLinkChequeFromReceiptAsync(voucher);

        return voucher;
    }

    /// <summary>
    /// Replaces an existing receipt with the DTO values. Old ledger rows are removed and new ones
    /// posted, and parties from both the old and new voucher have their balances refreshed.
    /// </summary>
    public async Task<ReceiptVoucher> UpdateReceipt(ReceiptDto dto)
    {
        EnsureCanEdit("receipts");
        if (dto == null)                            throw new ArgumentNullException(nameof(dto));
        // `is not > 0` rejects a null id as well as zero or negative ids.
        if (dto.Id is not > 0)                      throw new InvalidOperationException("Receipt id is required for update.");
        if (dto.Amount <= 0)                        throw new InvalidOperationException("Receipt amount must be greater than zero.");

        NormalizeBankTransferPaymentMode(dto);
        TruncateVoucherNarrations(dto);

        using var context = _databaseManager.GetActiveYearContext();
        // Bill allocations are loaded with the voucher so they can be removed and replaced.
        var voucher = await context.ReceiptVouchers
                            .Include(r => r.BillAllocations)
                            .FirstOrDefaultAsync(r => r.Id == dto.Id.Value)
                        ?? throw new InvalidOperationException($"Receipt voucher {dto.Id.Value} not found.");

        // When the DTO omits the series, the voucher's stored series decides whether accounts are
        // posted.
        var (postAccounts, _) = await GetDocumentSeriesEffectsAsync(
            dto.DocumentSeriesId ?? voucher.DocumentSeriesId, DocumentType.Receipt);

        if (postAccounts)
            await ValidateReceivedChequeForReceiptAsync(dto);

        // Old postings are removed before the voucher is changed, so the lookup still uses the
        // saved voucher Id.
        if (postAccounts)
            await RemoveLedgerPostingsAsync(context, "Receipt", voucher.Id);

        // The previous parties are refreshed as well, so a party taken off the voucher loses its share.
        var previousPartyIds = BuildCashBankVoucherPartyIds(voucher.PartyId, voucher.BankPartyId, voucher.ShortExcessPartyId);
        // The DTO is applied only after the old party ids have been captured from the voucher.
        ApplyReceiptDto(voucher, dto);
        // Allocations are replaced wholesale rather than matched one by one.
        context.BillAllocations.RemoveRange(voucher.BillAllocations);
        voucher.BillAllocations = BuildBillAllocations(dto);
        voucher.ModifiedDate = DateTime.Now;

        // Commits the header changes, the allocation replacement and any queued ledger removals
        // together.
        await context.SaveChangesAsync();

        // The new party list is unioned with the old one, so if the bank party changes from 7 to 9
        // both balances are recomputed. Parties shared by both appear once.
        await ApplyInventorySideEffectsAsync(
            applyStock:              false,
            stockActions:            null,
            applyAccounts:           postAccounts,
            postLedger:              postAccounts
                                         ? () => _accountingEngine.PostReceiptEntries(voucher)
                                         : null,
            partyIds:                postAccounts
                                         ? BuildCashBankVoucherPartyIds(
                                               dto.PartyId, dto.BankPartyId, dto.ShortExcessPartyId).Union(previousPartyIds).ToArray()
                                         : Array.Empty<int>(),
            stockRollbackActions:        null);

        // The cheque link is retried after reposting, as in SaveReceipt.
        if (postAccounts)
            await TryLinkChequeFromReceiptAsync(voucher);

        return voucher;
    }
}
