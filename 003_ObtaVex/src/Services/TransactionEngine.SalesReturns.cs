/*
 * Edits sales-return credit notes and creates, edits and deletes scheme claims on the transaction
 * engine. A sales-return update first undoes the stored note's challan links, stock,
 * supplier-return pool and ledger effects. It then builds a fresh note from the DTO, moves its
 * lines, payment lines and header onto the tracked entity, saves, and re-applies effects and
 * challan conversion. Scheme claims are validated and checked for duplicate source invoice lines,
 * and edit or delete is refused once any settlement exists. Each public method opens its own
 * active-year context and disposes it in a finally block.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        // ───────────────── Sales Return ─────────────────

        public async Task<CreditNote> UpdateSalesReturn(SalesReturnDto dto)
        {
            EnsureCanEdit("sales returns");
            if (dto == null)
                throw new ArgumentNullException(nameof(dto));
            // The update finds the stored note by this Id, so a null, zero or negative Id is
            // rejected before any database work.
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
                throw new InvalidOperationException("Sales return Id is required for update.");
            if (dto.Items == null || dto.Items.Count == 0)
                throw new InvalidOperationException("Sales return must have at least one item.");

            // EnsureSalesReturnSourceLinks rewrites the DTO in place, and the source type it may
            // set later decides whether stock moves and which challans are converted.
            ApplySingleBatchMode(dto.Items);
            EnsureSalesReturnSourceLinks(dto);

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                // Items and PaymentLines are loaded so the RemoveRange calls below act on tracked
                // children. The IsSalesReturn filter makes a plain credit note with the same Id
                // report as not found.
                var existing = await context.CreditNotes
                    .Include(n => n.Items)
                    .Include(n => n.PaymentLines)
                    .FirstOrDefaultAsync(n => n.Id == dto.Id.Value && n.IsSalesReturn)
                    ?? throw new InvalidOperationException($"Sales return {dto.Id} not found.");

                // Challan links are undone from the old lines, and only when the stored note has
                // lines.
                if (existing.Items != null && existing.Items.Count > 0)
                    await ReverseSalesReturnChallanLinksAsync(existing.Items);

                // This reversal ends with its own SaveChangesAsync, so the old stock, pool and
                // ledger effects are committed before the replacement lines are written.
                await ReverseSalesReturnEffectsAsync(context, existing);

                // Series flags come from the series in the DTO, while the reversal above read the
                // flags for the series stored on the note, so changing the series can change which
                // effects are applied.
                var seriesEffects = await GetDocumentSeriesEffectsAsync(
                    dto.DocumentSeriesId,
                    DocumentType.CreditNote);
                var isInterState = DetermineInterState(dto.PartyId);
                var updated = BuildCreditNoteFromSalesReturnDto(dto, isInterState);
                updated.Id = existing.Id;
                updated.NoteNo = existing.NoteNo;
                updated.CreatedDate = existing.CreatedDate;

                // Replace line items.
                existing.Items ??= new List<CreditNoteItem>();
                // Old lines are deleted through the DbSet rather than only dropped from the
                // collection. Clear then leaves only the rebuilt lines, which EF inserts on save.
                context.CreditNoteItems.RemoveRange(existing.Items);
                existing.Items.Clear();
                updated.Items ??= new List<CreditNoteItem>();
                foreach (var line in updated.Items)
                    existing.Items.Add(line);

                // Payment lines are replaced the same way, and RemoveRange is skipped when there
                // is nothing stored.
                existing.PaymentLines ??= new List<CreditNotePaymentLine>();
                if (existing.PaymentLines.Count > 0)
                    context.CreditNotePaymentLines.RemoveRange(existing.PaymentLines);
                existing.PaymentLines.Clear();
                foreach (var line in updated.PaymentLines ?? new List<CreditNotePaymentLine>())
                    existing.PaymentLines.Add(line);

                // The header is copied field by field. Id, NoteNo, CreatedDate and IsSalesReturn
                // are not in the map, so the stored values survive the edit.
                MapCreditNoteHeader(existing, updated);
                // The replaced note is committed before effects are applied, so pool entries and
                // postings are built against the saved note.
                await context.SaveChangesAsync();

                await ApplySalesReturnEffectsAsync(context, existing, dto, seriesEffects);

                // Conversion uses the DTO's source type and ids, including any that
                // EnsureSalesReturnSourceLinks filled in.
                await ApplyReturnChallanConversionAfterSaveAsync(
                    dto.SourceDocumentType,
                    dto.SourceDocumentIds,
                    dto.Items);

                // The tracked entity is returned, but its context is disposed in finally before
                // the caller receives it.
                return existing;
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// Marks a return as challan-sourced when any line carries a SourceItemId or a non-blank
        /// SourceChallanNo. A DTO already typed SalesReturnChallan is left as it is.
        /// </summary>
        private static void EnsureSalesReturnSourceLinks(SalesReturnDto dto)
        {
            if (dto.SourceDocumentType == DocumentType.SalesReturnChallan)
                return;

            var linkedLines = dto.Items
                .Where(i => i.SourceItemId.HasValue || !string.IsNullOrWhiteSpace(i.SourceChallanNo))
                .ToList();

            if (linkedLines.Count == 0)
                return;

            dto.SourceDocumentType = DocumentType.SalesReturnChallan;
            // Ids supplied by the caller win. Otherwise the distinct SourceDocumentId values of
            // linked lines are used; for example, lines with 7, 7 and 9 give [7, 9]. Lines without
            // an id add nothing, so the list can end up empty.
            if (dto.SourceDocumentIds == null || dto.SourceDocumentIds.Count == 0)
            {
                dto.SourceDocumentIds = linkedLines
                    .Where(i => i.SourceDocumentId.HasValue)
                    .Select(i => i.SourceDocumentId!.Value)
                    .Distinct()
                    .ToList();
            }
        }

        private async Task ApplySalesReturnEffectsAsync(
            YearDbContext context,
            CreditNote creditNote,
            SalesReturnDto dto,
            (bool AffectsAccounts, bool AffectsStock) seriesEffects)
        {
            // Challan-sourced returns and series that do not affect stock never move stock here.
            // Because this flag already folds in AffectsStock, the conditions below reduce to not
            // skipping.
            var skipStockMovement =
                dto.SourceDocumentType == DocumentType.SalesReturnChallan ||
                !seriesEffects.AffectsStock;

            // Pool entries are added whatever the series flags say. ReverseSalesReturnEffectsAsync
            // removes them again by CreditNoteId.
            await AddSupplierReturnPoolEntriesAsync(context, creditNote, dto.PartyId);

            var isInterState = DetermineInterState(dto.PartyId);
            // Accounting reuses the sales-entry reversal on an invoice built from the saved note,
            // and it only runs when the series affects accounts, along with the party id passed
            // for that step.
            var reversalInvoice = BuildReversalSalesInvoice(
                creditNote,
                isInterState);

            // Item1 holds the forward stock actions and Item2 their rollback actions. Both are
            // empty lists when no stock moves.
            var stockActions = seriesEffects.AffectsStock && !skipStockMovement
                ? BuildSalesReturnStockActionPairs(dto.Items)
                : (new List<Func<Task>>(), new List<Func<Task>>());

            await ApplyInventorySideEffectsAsync(
                seriesEffects.AffectsStock && !skipStockMovement,
                stockActions.Item1,
                seriesEffects.AffectsAccounts,
                seriesEffects.AffectsAccounts
                    ? () => _accountingEngine.ReverseSalesEntries(reversalInvoice)
                    : null,
                seriesEffects.AffectsAccounts ? new[] { dto.PartyId } : Array.Empty<int>(),
                stockRollbackActions: stockActions.Item2);
        }

        /// <summary>
        /// Undoes a saved sales return's effects using the flags of the series stored on the note,
        /// and commits the pool and ledger removals in one save at the end.
        /// </summary>
        private async Task ReverseSalesReturnEffectsAsync(YearDbContext context, CreditNote note)
        {
            (bool AffectsAccounts, bool AffectsStock) seriesEffects = await GetDocumentSeriesEffectsAsync(
                note.DocumentSeriesId,
                DocumentType.CreditNote);
            if (seriesEffects.AffectsStock && note.Items != null)
            {
                // Every sales-return-challan item Id in the year is loaded into a set, so each
                // credit note line can be checked for a challan source without a query per line.
                var returnChallanItemIds = await context.SalesReturnChallanItems
                    .Select(i => i.Id)
                    .ToListAsync();
                var returnChallanItemIdSet = returnChallanItemIds.ToHashSet();

                // Only salable lines with a batch and no challan source lose stock. A line with
                // SourceItemId 42 is skipped when 42 is a return-challan item, and is reduced when
                // it is not or when SourceItemId is null.
                foreach (var item in note.Items.Where(i =>
                    i.ReturnDisposition == SalesReturnDisposition.Salable &&
                    string.IsNullOrWhiteSpace(i.SourceChallanNo) &&
                    (!i.SourceItemId.HasValue || !returnChallanItemIdSet.Contains(i.SourceItemId.Value)) &&
                    !string.IsNullOrEmpty(i.BatchNo)))
                {
                    // Qty and FreeQty are converted to the primary unit with the line's conversion
                    // factor before stock is reduced.
                    await _stockEngine.ReduceStockAsync(
                        item.ProductId,
                        item.BatchNo!,
                        ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                        ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
                    // Scheme despatch free quantity is taken out of free stock only, and only when
                    // positive.
                    if (item.SchemeDespatchFreeQty > 0m)
                    {
                        await _stockEngine.ReduceFreeStockOnlyAsync(
                            item.ProductId,
                            item.BatchNo!,
                            ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor));
                    }
                }
            }

            // Pool entries are removed regardless of the series flags, matching their
            // unconditional creation.
            var pools = await context.SupplierReturnPoolEntries
                .Where(p => p.CreditNoteId == note.Id)
                .ToListAsync();
            if (pools.Count > 0)
                context.SupplierReturnPoolEntries.RemoveRange(pools);

            // Ledger postings are looked up by the "CreditNote" key and the note Id, and only when
            // the series affects accounts.
            if (seriesEffects.AffectsAccounts)
                await RemoveLedgerPostingsAsync(context, "CreditNote", note.Id);

            await context.SaveChangesAsync();
        }
        /// <summary>
        /// Builds an unsaved credit note with recalculated line amounts and totals; line pricing
        /// follows the retail flag and GST follows TaxApplicable.
        /// </summary>
        private CreditNote BuildCreditNoteFromSalesReturnDto(SalesReturnDto dto, bool isInterState)
        {
            // Retail patient and doctor ids are kept only for retail returns. Optional text fields
            // go through NormalizeOptional.
            var note = new CreditNote
            {
                NoteDate               = dto.NoteDate,
                PartyId                = dto.PartyId,
                LinkedSalesInvoiceId   = dto.LinkedSalesInvoiceId,
                DocumentSeriesId       = dto.DocumentSeriesId,
                Reason                 = dto.Reason,
                TaxApplicable          = dto.TaxApplicable,
                IsSalesReturn          = true,
                IsRetailSale           = dto.IsRetailSale,
                RetailPatientId        = dto.IsRetailSale ? dto.RetailPatientId : null,
                RetailDoctorId         = dto.IsRetailSale ? dto.RetailDoctorId  : null,
                PatientCode            = NormalizeOptional(dto.PatientCode),
                PatientName            = NormalizeOptional(dto.PatientName),
                PatientMobile          = NormalizeOptional(dto.PatientMobile),
                PatientEmail           = NormalizeOptional(dto.PatientEmail),
                PatientPlace           = NormalizeOptional(dto.PatientPlace),
                DoctorName             = NormalizeOptional(dto.DoctorName),
                CreatedDate            = DateTime.Now,
                Items                  = new List<CreditNoteItem>()
            };

            decimal totalAmount = 0, totalGst = 0;

            foreach (var i in dto.Items)
            {
                // A return without tax prices every line at a GST rate of zero, whatever rate the
                // line carries.
                var gstRate = dto.TaxApplicable ? i.GSTRate : 0m;
                decimal lineTaxable, lineGst, lineDiscount, lineNet;
                // The stored scheme mode is an integer and is cast to the enum that the scheme
                // discount resolver expects.
                var mode = (ObtaVex.Models.Enums.SchemeApplicationMode)i.SchemeApplicationMode;
                var d3 = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                    i.Disc3, mode, i.SchemeDiscountAmount);

                // Retail lines use tax-inclusive pricing, where the rate already contains GST and
                // the net amount is the inclusive total.
                if (dto.IsRetailSale)
                {
                    var incl = TaxInclusivePricingService.Calculate(
                        i.Qty, i.Rate, d3, i.Disc1, i.Disc2, gstRate);
                    lineTaxable  = incl.TaxableAmount;
                    lineGst      = incl.GstAmount;
                    lineDiscount = incl.TaxableDiscount;
                    lineNet      = incl.InclusiveNetAmount;
                }
                else
                {
                    // Trade lines price the return quantity net of the percentage discounts, the
                    // resolved lump discount and the scheme quantities, then add GST on the
                    // taxable amount split by inter-state status.
                    var tx = ReturnPricingService.Calculate(new ReturnPricingInput
                    {
                        ReturnQty = i.Qty,
                        Rate = i.Rate,
                        Disc1Percent = i.Disc1,
                        Disc2Percent = i.Disc2,
                        Disc4Percent = i.Disc4,
                        Disc3LumpSum = d3,
                        SchemeSaleQty = i.SchemeSaleQty,
                        SchemeFreeQty = i.SchemeFreeQty
                    });
                    var gst = _gstEngine.ComputeGST(tx.TaxableAmount, gstRate, isInterState);
                    lineTaxable  = tx.TaxableAmount;
                    lineGst      = gst.TotalTax;
                    lineDiscount = tx.TotalDiscount;
                    lineNet      = tx.TaxableAmount + gst.TotalTax;
                }

                // The line keeps the raw Disc3 from the DTO, while Discount holds the computed
                // discount that used the resolved lump amount.
                note.Items.Add(new CreditNoteItem
                {
                    ProductId             = i.ProductId,
                    BatchNo               = i.BatchNo,
                    Expiry                = i.Expiry,
                    ExpiryDate            = i.ExpiryDate,
                    Qty                   = i.Qty,
                    FreeQty               = i.FreeQty,
                    ConversionFactor      = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
                    Rate                  = i.Rate,
                    Discount1             = i.Disc1,
                    Discount2             = i.Disc2,
                    Discount3             = i.Disc3,
                    Discount4             = i.Disc4,
                    SchemeQty             = i.SchemeSaleQty,
                    SchemeFreeQty         = i.SchemeFreeQty,
                    SchemeApplicationMode = i.SchemeApplicationMode,
                    IsSchemeClaim         = i.IsSchemeClaim,
                    SchemeDiscountAmount  = i.SchemeDiscountAmount,
                    SchemeDespatchFreeQty = i.SchemeDespatchFreeQty,
                    ClaimFreeQty          = i.ClaimFreeQty,
                    Discount              = lineDiscount,
                    Mrp                   = i.Mrp,
                    ReturnDisposition     = i.ReturnDisposition,
                    SourceSalesInvoiceId  = i.SourceSalesInvoiceId,
                    SourceSalesInvoiceItemId = i.SourceSalesInvoiceItemId,
                    SourceItemId = i.SourceItemId,
                    SourceDocumentId = i.SourceDocumentId,
                    SourceChallanNo = i.SourceChallanNo,
                    SourceChallanDate = i.SourceChallanDate,
                    GSTRate               = gstRate,
                    Amount                = lineTaxable,
                    GSTAmount             = lineGst,
                    NetAmount             = lineNet
                });

                // Only taxable and GST amounts feed the header totals. Footer discount, other
                // charges, TCS/TDS, adjustment and rounding are copied as given and not added
                // here.
                totalAmount += lineTaxable;
                totalGst    += lineGst;
            }

            note.Amount          = totalAmount;
            note.GSTAmount       = totalGst;
            note.FooterDiscount  = dto.FooterDiscount;
            note.OtherCharges    = dto.OtherCharges;
            note.OtherChargesGst = dto.OtherChargesGst;
            note.TcsTds          = dto.TcsTds;
            note.Adjustment      = dto.Adjustment;
            note.RoundingAmount  = dto.RoundingAmount;
            // A positive DTO net amount is trusted as given. Otherwise the net is taxable plus
            // GST; for example, lines of 100 + 12 and 200 + 24 give 336.
            note.NetAmount       = dto.NetAmount > 0m ? dto.NetAmount : totalAmount + totalGst;
            note.ItemCount       = note.Items.Count;

            // The master context is disposed when the method returns and is only used to read the
            // current financial year for the payment lines.
            using var masterContext = _databaseManager.GetMasterContext();
            var activeYear = new FinancialYearService(masterContext).CurrentYear;
            note.PaymentLines = MapCreditNotePaymentLines(dto.PaymentLines, activeYear.Id);

            return note;
        }

        /// <summary>
        /// Copies only header fields. Id, NoteNo, CreatedDate, IsSalesReturn and the child
        /// collections stay with the target.
        /// </summary>
        private static void MapCreditNoteHeader(CreditNote target, CreditNote source)
        {
            target.NoteDate = source.NoteDate;
            target.PartyId = source.PartyId;
            target.LinkedSalesInvoiceId = source.LinkedSalesInvoiceId;
            target.DocumentSeriesId = source.DocumentSeriesId;
            target.Reason = source.Reason;
            target.TaxApplicable = source.TaxApplicable;
            target.IsRetailSale = source.IsRetailSale;
            target.RetailPatientId = source.RetailPatientId;
            target.RetailDoctorId = source.RetailDoctorId;
            target.PatientCode = source.PatientCode;
            target.PatientName = source.PatientName;
            target.PatientMobile = source.PatientMobile;
            target.PatientEmail = source.PatientEmail;
            target.PatientPlace = source.PatientPlace;
            target.DoctorName = source.DoctorName;
            target.Amount = source.Amount;
            target.GSTAmount = source.GSTAmount;
            target.FooterDiscount = source.FooterDiscount;
            target.OtherCharges = source.OtherCharges;
            target.OtherChargesGst = source.OtherChargesGst;
            target.TcsTds = source.TcsTds;
            target.Adjustment = source.Adjustment;
            target.RoundingAmount = source.RoundingAmount;
            target.NetAmount = source.NetAmount;
            target.ItemCount = source.ItemCount;
        }

        public async Task<SchemeClaim> SaveSchemeClaim(SchemeClaimDto dto)
        {
            EnsureCanCreate("scheme claims");
            // Validation and the year check run before a context opens, so a claim dated outside
            // the current financial year never reaches the database.
            ValidateSchemeClaimDto(dto);
            var fy = GetCurrentFinancialYear();
            EnsureChallanDateInYear(dto.ClaimDate, fy, "Claim Date");

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                // A null exclusion id means any existing claim line pointing at the same sales
                // invoice line counts as a duplicate.
                await EnsureUniqueSourceLinesAsync(
                    context,
                    dto.Items.Select(i => i.SourceSalesInvoiceItemId),
                    null);

                var claim = BuildSchemeClaimEntity(dto, fy.Id);
                // The number is reserved as for any new document. Delete resyncs the series counter
                // from stored documents rather than releasing a number.
                claim.ClaimNo = _documentNumberService.AllocateNumber(
                    DocumentType.SchemeClaim,
                    dto.DocumentSeriesId,
                    dto.ClaimNo,
                    isNewDocument: true);
                // CreatedDate is set here because it is not taken from the DTO.
                claim.CreatedDate = DateTime.Now;

                context.SchemeClaims.Add(claim);
                await context.SaveChangesAsync();
                return claim;
            }
            finally
            {
                context.Dispose();
            }
        }

        public async Task<SchemeClaim> UpdateSchemeClaim(SchemeClaimDto dto)
        {
            EnsureCanEdit("scheme claims");
            // The Id is checked before full validation because the stored claim is loaded by it.
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
                throw new InvalidOperationException("Claim Id is required for update.");
            ValidateSchemeClaimDto(dto);

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var existing = await context.SchemeClaims
                    .Include(c => c.Items)
                    .Include(c => c.Settlements)
                    .FirstOrDefaultAsync(c => c.Id == dto.Id.Value)
                    ?? throw new InvalidOperationException($"Scheme claim {dto.Id} not found.");

                // Either settlement rows or a positive settled amount block the edit, so lines a
                // settlement refers to are never replaced.
                if (existing.Settlements.Count > 0 || existing.SettledAmount > 0m)
                    throw new InvalidOperationException(
                        "This scheme claim has settlements. Reverse the purchase CLAIM allocations before editing.");

                // The claim's own Id is excluded so its current lines do not count as duplicates
                // of the new ones.
                await EnsureUniqueSourceLinesAsync(
                    context,
                    dto.Items.Select(i => i.SourceSalesInvoiceItemId),
                    existing.Id);

                // A stored positive financial year id is kept; only a missing one falls back to
                // the current year.
                var fyId = existing.FinancialYearId > 0
                    ? existing.FinancialYearId
                    : GetCurrentFinancialYear().Id;
                var updated = BuildSchemeClaimEntity(dto, fyId);

                // ClaimNo and CreatedDate are not copied, so the claim keeps its number and
                // creation time.
                existing.ClaimDate = updated.ClaimDate;
                existing.CompanyDivisionId = updated.CompanyDivisionId;
                existing.FromDate = updated.FromDate;
                existing.ToDate = updated.ToDate;
                existing.RateBasis = updated.RateBasis;
                existing.DocumentSeriesId = updated.DocumentSeriesId;
                existing.Remarks = updated.Remarks;
                existing.ClaimAmount = updated.ClaimAmount;
                existing.ItemCount = updated.ItemCount;
                // Recompute status — settled was already validated to be zero.
                RecalcSchemeClaimStatus(existing);

                // Old lines are deleted and the rebuilt ones are linked to the stored claim by
                // SchemeClaimId before they are inserted.
                context.SchemeClaimItems.RemoveRange(existing.Items);
                existing.Items.Clear();
                foreach (var item in updated.Items)
                {
                    item.SchemeClaimId = existing.Id;
                    existing.Items.Add(item);
                }

                await context.SaveChangesAsync();
                return existing;
            }
            finally
            {
                context.Dispose();
            }
        }

        public async Task DeleteSchemeClaim(int claimId)
        {
            EnsureCanDelete("scheme claims");
            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var existing = await context.SchemeClaims
                    .Include(c => c.Items)
                    .Include(c => c.Settlements)
                    .FirstOrDefaultAsync(c => c.Id == claimId)
                    ?? throw new InvalidOperationException($"Scheme claim {claimId} not found.");

                // The same settlement rule as the update applies, so settled claims cannot be
                // deleted.
                if (existing.Settlements.Count > 0 || existing.SettledAmount > 0m)
                    throw new InvalidOperationException(
                        "This scheme claim has settlements. Reverse the purchase CLAIM allocations before deleting.");

                // The series id is read before removal because the counter resync after the save
                // needs it.
                var seriesId = existing.DocumentSeriesId;
                // Lines are removed explicitly along with the claim in the same save.
                context.SchemeClaimItems.RemoveRange(existing.Items);
                context.SchemeClaims.Remove(existing);

                await context.SaveChangesAsync();

                // The resync runs only after the delete is committed, so the counter is worked out
                // from documents that no longer include this claim.
                await _documentNumberService
                    .SyncCounterFromDocumentsAsync(DocumentType.SchemeClaim, seriesId);
            }
            finally
            {
                context.Dispose();
            }
        }
    }
}
