/*
 * Deletes open purchase orders, builds purchase order entities with line discounts and GST totals
 * from a DTO, records purchase indents, and updates or deletes purchase returns stored as debit
 * notes. Both purchase-return paths first roll back Issued Challan links, then undo the saved
 * note's stock, pool and ledger effects. An update then rebuilds the note from the payload and
 * re-applies effects; a delete removes the note and re-derives the party balance. The document
 * series decides, through its DebitsParty and UpdatesStock flags, whether ledger and stock work
 * happens at all. Both deletes resync the numbering counter once their own work is saved.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class TransactionEngine : ITransactionEngine
{
    /// <summary>
    /// Only an <see cref="OrderStatus.Open"/> order with no fulfilled quantity may be deleted.
    /// Touches the order header and its item rows only — never inventory, ledger, or accounting.
    /// </summary>
    public async Task DeletePurchaseOrder(int orderId)
    {
        // The permission check runs before any context or transaction is opened.
        UserAuthorization.EnsureCanDeleteTransactions("purchase orders");

        using var context = _databaseManager.GetActiveYearContext();
        // The row lock, the status and fulfilment checks and the removal all run inside this
        // transaction, so the lock is held until the commit.
        await using var transaction = await context.Database.BeginTransactionAsync();

        // Serialise concurrent deletes of the same order: lock the header row for the
        // duration of the transaction so a racing delete blocks and then sees the row gone.
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT 1 FROM transactions.\"PurchaseOrders\" WHERE \"Id\" = {orderId} FOR UPDATE");

        // Items are loaded with the header because both the fulfilment check and the RemoveRange
        // below need them. An unknown id throws before anything is changed.
        var order = await context.PurchaseOrders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId)
            ?? throw new InvalidOperationException($"Purchase order {orderId} not found.");

        if (order.Status != OrderStatus.Open)
        {
            throw new InvalidOperationException("Only open purchase orders can be deleted.");
        }

        // A single line with any positive FulfilledQty, such as 0.5, blocks the delete of the
        // whole order.
        bool hasFulfilment = order.Items.Any(i => i.FulfilledQty > 0m);
        if (hasFulfilment)
        {
            throw new InvalidOperationException("Order with fulfilled quantities cannot be deleted.");
        }

        // Kept in a local so the counter sync after the commit does not depend on the deleted
        // entity.
        int? seriesId = order.DocumentSeriesId;

        // Item rows and the header are removed together and written in one SaveChanges, inside the
        // locked transaction.
        context.PurchaseOrderItems.RemoveRange(order.Items);
        context.PurchaseOrders.Remove(order);
        await context.SaveChangesAsync();
        // Committing releases the row lock; a delete that was waiting on the same order then finds
        // no row and throws "not found".
        await transaction.CommitAsync();

        // Recalculate the counter late (outside the transaction) so a number gap left by a
        // deleted order is reused by the next one.
        await _documentNumberService.SyncCounterFromDocumentsAsync(
            DocumentType.PurchaseOrder, seriesId);
    }

    /// <summary>
    /// Null throws ArgumentNullException and every other rule throws InvalidOperationException; the
    /// first failing rule wins.
    /// </summary>
    private static void ValidatePurchaseOrderDto(PurchaseOrderDto dto)
    {
        if (dto == null)
        {
            throw new ArgumentNullException(nameof(dto));
        }

        if (dto.PartyId <= 0)
        {
            throw new InvalidOperationException("Supplier is required.");
        }

        if (dto.Items == null || dto.Items.Count == 0)
        {
            throw new InvalidOperationException("Purchase order must have at least one item.");
        }

        // A zero or negative quantity, or a missing product, on any line rejects the whole DTO.
        if (dto.Items.Any(i => i.ProductId <= 0 || i.Qty <= 0))
        {
            throw new InvalidOperationException("Each line needs a product and Qty greater than zero.");
        }
    }

    /// <summary>
    /// Returns an unsaved order with status Open. The header totals are summed from the lines built
    /// in the same pass, so they always agree with the item rows.
    /// </summary>
    private PurchaseOrder BuildPurchaseOrderEntity(PurchaseOrderDto dto, bool isInterState, int financialYearId)
    {
        // With CompanyDivisionIds [4, 7], CompanyDivisionId becomes 4 and the CSV is built from
        // [4, 7]. With an empty list and CompanyDivisionId 3, both use 3. With neither, the CSV
        // helper gets null. A SuggestRatio of zero or below falls back to 1.5.
        var order = new PurchaseOrder
        {
            OrderDate = dto.OrderDate,
            PartyId = dto.PartyId,
            CompanyDivisionId = dto.CompanyDivisionIds is { Count: > 0 } ? dto.CompanyDivisionIds[0] : dto.CompanyDivisionId,
            CompanyDivisionIds = StockAdjustmentFilterIds.ToCsv(dto.CompanyDivisionIds is { Count: > 0 }
                ? dto.CompanyDivisionIds
                : (dto.CompanyDivisionId is int id && id > 0 ? new[] { id } : null)),
            SuggestRatio = dto.SuggestRatio > 0m ? dto.SuggestRatio : 1.5m,
            PeriodFrom = dto.PeriodFrom,
            PeriodTo = dto.PeriodTo,
            SalesmanId = dto.SalesmanId,
            DocumentSeriesId = dto.DocumentSeriesId,
            DispatchThrough = dto.DispatchThrough,
            Transport = dto.Transport,
            Remarks = dto.Remarks,
            ShipToPartyId = dto.ShipToPartyId,
            ShipToName = NormalizeOptional(dto.ShipToName),
            ShipToAddress = NormalizeOptional(dto.ShipToAddress),
            ShipToGstin = NormalizeOptional(dto.ShipToGstin)?.ToUpperInvariant(),
            ShipToPlace = NormalizeOptional(dto.ShipToPlace),
            FinancialYearId = financialYearId,
            IsInterState = isInterState,
            Status = OrderStatus.Open,
            // Purchase Order is a supplier ordering document — classify it Credit.
            BillType = BillType.Credit,
            Items = new List<PurchaseOrderItem>()
        };

        decimal subTotal = 0m;
        decimal discountTotal = 0m;
        decimal gstTotal = 0m;
        // Line numbers start at 1 and follow the order of dto.Items.
        int lineNo = 1;
        foreach (var itemDto in dto.Items)
        {
            // Gross amount before any discount; this is what feeds SubTotal.
            var lineAmount = itemDto.Qty * itemDto.Rate;
            var applicationMode = (SchemeApplicationMode)itemDto.SchemeApplicationMode;
            // The resolved lump amount, not the raw Discount3, is what ComputeLineDiscount
            // receives as the third discount.
            var effectiveLump = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                itemDto.Discount3, applicationMode, itemDto.SchemeDiscountAmount);
            var lineDiscount = ComputeLineDiscount(
                itemDto.Qty, itemDto.Rate, itemDto.Discount1, itemDto.Discount2,
                effectiveLump, itemDto.Discount4);
            var afterDiscount = lineAmount - lineDiscount;
            // GST is computed on the amount after discount, and the inter-state flag decides the
            // split of the tax.
            var gstResult = _gstEngine.ComputeGST(afterDiscount, itemDto.GSTRate, isInterState);

            // A new line starts fully pending, with PendingQty equal to Qty and FulfilledQty 0,
            // which is what lets DeletePurchaseOrder accept it.
            order.Items.Add(new PurchaseOrderItem
            {
                LineNo = lineNo++,
                ProductId = itemDto.ProductId,
                BatchNo = itemDto.BatchNo,
                ExpiryDate = itemDto.ExpiryDate,
                Qty = itemDto.Qty,
                FreeQty = itemDto.FreeQty,
                ConversionFactor = ProductUnitConversionService.NormalizeFactor(itemDto.ConversionFactor),
                Rate = itemDto.Rate,
                Discount1 = itemDto.Discount1,
                Discount2 = itemDto.Discount2,
                Discount3 = itemDto.Discount3,
                Discount4 = itemDto.Discount4,
                Discount = lineDiscount,
                GSTRate = itemDto.GSTRate,
                GSTAmount = gstResult.TotalTax,
                Amount = afterDiscount + gstResult.TotalTax,
                Mrp = itemDto.Mrp,
                PurchaseRate = itemDto.PurchaseRate,
                EffectivePurchaseRate = itemDto.EffectivePurchaseRate,
                NetPurchaseRate = itemDto.NetPurchaseRate,
                SaleRate1 = itemDto.SaleRate1,
                SaleRate2 = itemDto.SaleRate2,
                SaleRate3 = itemDto.SaleRate3,
                SaleRate4 = itemDto.SaleRate4,
                PendingQty = itemDto.Qty,
                FulfilledQty = 0m,
                SchemeQty = itemDto.SchemeQty,
                SchemeFreeQty = itemDto.SchemeFreeQty,
                SchemeApplicationMode = itemDto.SchemeApplicationMode,
                IsSchemeClaim = itemDto.IsSchemeClaim,
                SchemeDiscountAmount = itemDto.SchemeDiscountAmount,
                ClaimFreeQty = itemDto.ClaimFreeQty,
                SchemeDespatchFreeQty = itemDto.SchemeDespatchFreeQty
            });

            // SubTotal sums gross amounts, while discounts are tracked separately so NetTotal can
            // subtract them once.
            subTotal += lineAmount;
            discountTotal += lineDiscount;
            gstTotal += gstResult.TotalTax;
        }

        order.SubTotal = subTotal;
        order.Discount = discountTotal;
        order.GSTAmount = gstTotal;
        // Two lines with gross 100 and 200, discounts 10 and 0, and tax 4.5 and 10 give 300 - 10 +
        // 14.5 = 304.5, the same as the sum of the item Amounts.
        order.NetTotal = subTotal - discountTotal + gstTotal;
        // ItemCount is stamped from the helper's count over each line's ProductId, not from the
        // raw number of lines.
        TransactionLineItemCountHelper.StampHeader(order,
            TransactionLineItemCountHelper.CountProductLines(order.Items, static i => i.ProductId));
        return order;
    }

    /// <summary>
    /// Id, Status, FinancialYearId and Items are not copied, so the target keeps its own values for
    /// these.
    /// </summary>
    private static void MapPurchaseOrderHeader(PurchaseOrder target, PurchaseOrder source)
    {
        target.OrderDate = source.OrderDate;
        target.PartyId = source.PartyId;
        target.CompanyDivisionId = source.CompanyDivisionId;
        target.CompanyDivisionIds = source.CompanyDivisionIds;
        target.SuggestRatio = source.SuggestRatio;
        target.PeriodFrom = source.PeriodFrom;
        target.PeriodTo = source.PeriodTo;
        target.SalesmanId = source.SalesmanId;
        target.DocumentSeriesId = source.DocumentSeriesId;
        target.DispatchThrough = source.DispatchThrough;
        target.Transport = source.Transport;
        target.Remarks = source.Remarks;
        target.ShipToPartyId = source.ShipToPartyId;
        target.ShipToName = source.ShipToName;
        target.ShipToAddress = source.ShipToAddress;
        target.ShipToGstin = source.ShipToGstin;
        target.ShipToPlace = source.ShipToPlace;
        target.SubTotal = source.SubTotal;
        target.Discount = source.Discount;
        target.GSTAmount = source.GSTAmount;
        target.NetTotal = source.NetTotal;
        target.IsInterState = source.IsInterState;
        target.ItemCount = source.ItemCount;
        target.BillType = source.BillType;
    }

    public async Task<int> SavePurchaseIndent(int productId, int supplierId, decimal qty, string? note)
    {
        EnsureCanCreate("purchase indents");

        // Rounding comes before the positive check: 1.23455 becomes 1.2346, and 0.00004 rounds to
        // 0 and is rejected.
        qty = decimal.Round(qty, 4, MidpointRounding.AwayFromZero);
        if (qty <= 0)
        {
            throw new InvalidOperationException("Enter a positive indent quantity in primary units.");
        }

        // The indent takes the product's Company/Division, and only a supplier of that
        // product may be chosen.
        using var master = _databaseManager.GetMasterContext();
        // SingleAsync throws if no active product has this id.
        var product = await master.Products.AsNoTracking()
            .SingleAsync(p => p.Id == productId && p.IsActive);
        int? divisionId = product.CompanyDivisionId;
        // A product with no Company/Division and a supplier not returned for the product fail with
        // the same message.
        if (divisionId is null
            || !PurchasePlanningService.Suppliers(_databaseManager, productId).Any(p => p.Id == supplierId))
        {
            throw new InvalidOperationException(
                "Map an active supplier in the product's Company / Division Master first.");
        }

        // The master context is used only for the lookups; the indent itself is written to the
        // active year's context.
        using var context = _databaseManager.GetActiveYearContext();
        await using var transaction = await context.Database.BeginTransactionAsync();

        var indent = new PurchaseIndent
        {
            ProductId = productId,
            CompanyDivisionId = divisionId.Value,
            SupplierId = supplierId,
            Qty = qty,
            CreatedDate = DateTime.Now,
            CreatedBy = TransactionEntryDraftService.ResolveUsername(),
            Note = note?.Trim()
        };
        context.PurchaseIndents.Add(indent);
        await context.SaveChangesAsync();
        await transaction.CommitAsync();
        // EF Core fills in the generated Id during SaveChangesAsync, so it is available once the
        // transaction commits.
        return indent.Id;
    }

    /// <summary>
    /// Updates a saved purchase return in place: reverses the old stock and ledger
    /// side-effects, replaces the debit note line items with the new payload, then
    /// re-applies stock / ledger based on the document series.
    /// </summary>
    #region Purchase Return — Update and Delete

    public async Task<DebitNote> UpdatePurchaseReturn(PurchaseReturnDto dto)
    {
        // Checks run in order: permission, Id, then a non-empty item list, all before a context is
        // opened.
        EnsureCanEdit("purchase returns");

        if (dto.Id is null or <= 0)
        {
            throw new InvalidOperationException("Purchase return Id is required for update.");
        }

        if (dto.Items == null || dto.Items.Count == 0)
        {
            throw new InvalidOperationException("Purchase return must have at least one item.");
        }

        // Single-batch mode is applied to the incoming items before they are used for effects or
        // for the rebuilt note.
        ApplySingleBatchMode(dto.Items);
        using var context = _databaseManager.GetActiveYearContext();

        // Only debit notes flagged as purchase returns match, so another debit note with this Id
        // reads as "not found".
        var existing = await context.DebitNotes
            .Include(n => n.Items)
            .FirstOrDefaultAsync(n => n.Id == dto.Id.Value && n.IsPurchaseReturn)
            ?? throw new InvalidOperationException($"Purchase return {dto.Id} not found.");

        // Each challan-sourced line re-applies its own return quantity against its
        // source challan on save, so the old allocation must be rolled back
        // first — exactly what deleting and re-recording the return would do.
        if (existing.Items is { Count: > 0 })
        {
            await ReversePurchaseReturnChallanLinksAsync(existing.Items);
        }

        // The reversal works on the saved items and the saved note's own series before the items
        // are replaced; doing it after the swap would undo the new lines instead.
        await ReversePurchaseReturnEffectsAsync(context, existing);

        (bool DebitsParty, bool UpdatesStock) seriesEffects =
            await GetDocumentSeriesEffectsAsync(dto.DocumentSeriesId, DocumentType.DebitNote);
        // Re-apply effects come from the payload's series, while the reversal used the saved
        // series, so changing the series also changes which effects are re-applied.
        bool isInterState = DetermineInterState(dto.PartyId);
        var newValues = BuildDebitNoteFromPurchaseReturnDto(dto, isInterState);

        // Preserve the original identity / audit fields
        newValues.Id = existing.Id;
        // The number and creation date are carried over; the builder stamps CreatedDate with the
        // current time, which would otherwise replace the original.
        newValues.NoteNo = existing.NoteNo;
        newValues.CreatedDate = existing.CreatedDate;

        // Replace line items
        existing.Items ??= new List<DebitNoteItem>();
        // The old item rows are marked for deletion and the tracked collection is refilled with
        // the rebuilt lines, all written by the next SaveChanges.
        context.DebitNoteItems.RemoveRange(existing.Items);
        existing.Items.Clear();
        newValues.Items ??= new List<DebitNoteItem>();
        foreach (var item in newValues.Items)
        {
            existing.Items.Add(item);
        }

        // Copy mutable header fields
        MapDebitNoteHeader(existing, newValues);

        // Header and item changes are saved first; the effects step then saves again at its end.
        await context.SaveChangesAsync();
        await ApplyPurchaseReturnEffectsAsync(context, existing, dto, seriesEffects);

        // A saved return may gain or lose an Issued Challan reference on edit, so the
        // challan conversion is re-applied after the save.
        await ApplyPurchaseReturnChallanConversionAfterSaveAsync(
            dto.SourceDocumentType, dto.SourceDocumentIds, dto.Items);

        return existing;
    }

    public async Task DeletePurchaseReturn(int debitNoteId)
    {
        // The permission check comes before the note is loaded.
        EnsureCanDelete("purchase returns");

        using var context = _databaseManager.GetActiveYearContext();
        var note = await context.DebitNotes
            .Include(n => n.Items)
            .FirstOrDefaultAsync(n => n.Id == debitNoteId && n.IsPurchaseReturn)
            ?? throw new InvalidOperationException($"Purchase return {debitNoteId} not found.");

        // Party and series are read before the note is removed, because the balance update and
        // counter sync run after the delete is saved.
        int partyId = note.PartyId;
        int? seriesId = note.DocumentSeriesId;

        (bool DebitsParty, bool UpdatesStock) seriesEffects =
            await GetDocumentSeriesEffectsAsync(seriesId, DocumentType.DebitNote);

        // Roll back any Issued Challan allocation BEFORE reversing effects and deleting:
        // the links live on the note and its item rows.
        if (note.Items is { Count: > 0 })
        {
            // Challan links are rolled back while the note and its items still exist.
            await ReversePurchaseReturnChallanLinksAsync(note.Items);
        }

        // Restores stock, returns pool consumption and removes ledger postings for the saved note,
        // based on its series.
        await ReversePurchaseReturnEffectsAsync(context, note);

        if (seriesEffects.DebitsParty)
        {
            await RemoveLedgerPostingsAsync(context, "DebitNote", note.Id);
        }

        // Line items + note are deleted in the same SaveChanges as the reversal above.
        note.Items ??= new List<DebitNoteItem>();
        context.DebitNoteItems.RemoveRange(note.Items);
        context.DebitNotes.Remove(note);
        // The reversal changes and the removal of the note and its items are written in this one
        // SaveChanges.
        await context.SaveChangesAsync();

        // Party balances are re-derived from the remaining ledger.
        if (seriesEffects.DebitsParty)
        {
            // The balance is recomputed only after the note's postings are gone.
            await _accountingEngine.UpdatePartyBalance(partyId);
        }

        // Recalculate the counter late, so the next new return reuses a gap a delete left.
        await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.DebitNote, seriesId);
    }

    /// <summary>
    /// Stock checks, stock movement and ledger reversal are driven by the payload items and the
    /// series flags, while the reversal invoice is built from the saved note.
    /// </summary>
    private async Task ApplyPurchaseReturnEffectsAsync(
        YearDbContext context,
        DebitNote debitNote,
        PurchaseReturnDto dto,
        (bool DebitsParty, bool UpdatesStock) seriesEffects)
    {
        // Only lines without a source challan number draw on the return pools; challan lines are
        // settled against their challan instead.
        var nonChallanItems = dto.Items.Where(i => string.IsNullOrWhiteSpace(i.SourceChallanNo)).ToList();
        await ValidateAndConsumePurchaseReturnPoolsAsync(context, nonChallanItems);

        // Challan-sourced returns carry their own quantity adjustment on the source
        // challan, so they get no further stock movement here.
        bool skipStockMovement = dto.SourceDocumentType.GetValueOrDefault() == DocumentType.PurchaseReturnChallan;
        if (!seriesEffects.UpdatesStock)
        {
            skipStockMovement = true;
        }

        if (seriesEffects.UpdatesStock && !skipStockMovement)
        {
            // Only genuine purchase returns not taken from a challan move stock, and those are the
            // only lines checked here.
            var stockReturnItems = dto.Items
                .Where(i => i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn && string.IsNullOrWhiteSpace(i.SourceChallanNo))
                .ToList();

            foreach (var item in stockReturnItems)
            {
                // Lines without a batch number are not checked and pass through.
                if (string.IsNullOrEmpty(item.BatchNo)) continue;

                // Availability is checked in primary units for the billed quantity only, with 0
                // passed for free quantity; a single short line aborts before any effects are
                // applied.
                var availability = _stockEngine.ValidateStockAvailability(
                    item.ProductId, item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor), 0m);
                if (!availability)
                {
                    throw new InvalidOperationException(
                        $"Insufficient stock for product {item.ProductId}, batch {item.BatchNo}.");
                }
            }
        }

        // Reverses the matching purchase posting.
        var reversalInvoice = BuildReversalPurchaseInvoice(debitNote);

        // Each effect is passed as a flag plus its work: stock actions only when stock moves, the
        // purchase-entry reversal and the party list only when the series debits the party.
        await ApplyInventorySideEffectsAsync(
            seriesEffects.UpdatesStock && !skipStockMovement,
            seriesEffects.UpdatesStock && !skipStockMovement ? BuildPurchaseReturnStockActions(dto.Items) : null,
            seriesEffects.DebitsParty,
            seriesEffects.DebitsParty ? () => _accountingEngine.ReversePurchaseEntries(reversalInvoice) : null,
            seriesEffects.DebitsParty ? [dto.PartyId] : [],
            null);

        // Persists the pool consumption and any tracked changes made by the steps above.
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Mirrors ApplyPurchaseReturnEffectsAsync for a saved note, using that note's own series to
    /// decide which effects to undo.
    /// </summary>
    private async Task ReversePurchaseReturnEffectsAsync(YearDbContext context, DebitNote note)
    {
        // The saved items are projected into DTO form so pool reversal receives the same shape the
        // apply path consumed.
        var dtoItems = (note.Items ?? []).Select(i => new PurchaseReturnItemDto
        {
            ProductId = i.ProductId,
            BatchNo = i.BatchNo,
            Qty = i.Qty,
            FreeQty = i.FreeQty,
            ConversionFactor = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
            Rate = i.Rate,
            SourceDisposition = i.SourceDisposition,
            SourceSupplierPoolEntryId = i.SourceSupplierPoolEntryId,
            SourceSelfExpiryPoolEntryId = i.SourceSelfExpiryPoolEntryId,
            SourceChallanNo = i.SourceChallanNo
        }).ToList();

        (bool DebitsParty, bool UpdatesStock) seriesEffects =
            await GetDocumentSeriesEffectsAsync(note.DocumentSeriesId, DocumentType.DebitNote);
        // Stock is restored for the same subset of lines the apply path moves: genuine returns
        // with no challan number and with a batch.
        if (seriesEffects.UpdatesStock)
        {
            foreach (var item in note.Items ?? [])
            {
                if (item.SourceDisposition != PurchaseReturnSourceDisposition.GenuinePurchaseReturn) continue;
                if (!string.IsNullOrWhiteSpace(item.SourceChallanNo)) continue;
                if (string.IsNullOrEmpty(item.BatchNo)) continue;

                // Both quantity and free quantity are added back in primary units.
                await _stockEngine.IncreaseStockAsync(
                    item.ProductId,
                    item.BatchNo,
                    ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor),
                    ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor));
            }
        }

        var nonChallanItems = dtoItems.Where(i => string.IsNullOrWhiteSpace(i.SourceChallanNo)).ToList();
        // Pool consumption is reversed only for lines without a challan number, matching the lines
        // that consumed pools.
        await ReversePurchaseReturnPoolConsumptionAsync(context, nonChallanItems);

        if (seriesEffects.DebitsParty)
        {
            await RemoveLedgerPostingsAsync(context, "DebitNote", note.Id);
        }
    }

    #endregion

    /// <summary>
    /// Builds an unsaved purchase-return debit note; header amounts are the sums of the line
    /// amounts computed here.
    /// </summary>
    private DebitNote BuildDebitNoteFromPurchaseReturnDto(PurchaseReturnDto dto, bool isInterState)
    {
        var note = new DebitNote
        {
            NoteDate = dto.NoteDate,
            PartyId = dto.PartyId,
            LinkedPurchaseInvoiceId = dto.LinkedPurchaseInvoiceId,
            DocumentSeriesId = dto.DocumentSeriesId,
            Reason = dto.Reason,
            TaxApplicable = dto.TaxApplicable,
            IsPurchaseReturn = true,
            CreatedDate = DateTime.Now,
            Items = new List<DebitNoteItem>()
        };

        decimal total = 0m;
        decimal gstTotal = 0m;
        foreach (var itemDto in dto.Items)
        {
            // The taxable amount after all four discounts is worked out by the discount service
            // rather than by ComputeLineDiscount.
            var discountedTaxable = TransactionDiscountService.CalculateTaxableAmount(
                itemDto.Qty, itemDto.Rate, itemDto.Discount3, itemDto.Discount1, itemDto.Discount2, itemDto.Discount4);
            // When tax does not apply, the rate is forced to 0 and stored as 0: a 12% line is
            // saved with GSTRate 0 and no tax.
            var gstRate = dto.TaxApplicable ? itemDto.GSTRate : 0m;
            var gstResult = _gstEngine.ComputeGST(discountedTaxable, gstRate, isInterState);

            // The source fields are copied so later reversal and challan rollback can find the
            // pool entry or challan each line came from.
            note.Items.Add(new DebitNoteItem
            {
                ProductId = itemDto.ProductId,
                BatchNo = itemDto.BatchNo,
                Expiry = itemDto.Expiry,
                Qty = itemDto.Qty,
                FreeQty = itemDto.FreeQty,
                ConversionFactor = ProductUnitConversionService.NormalizeFactor(itemDto.ConversionFactor),
                Rate = itemDto.Rate,
                Discount1 = itemDto.Discount1,
                Discount2 = itemDto.Discount2,
                Discount3 = itemDto.Discount3,
                Discount4 = itemDto.Discount4,
                GSTRate = gstRate,
                Amount = discountedTaxable,
                GSTAmount = gstResult.TotalTax,
                NetAmount = discountedTaxable + gstResult.TotalTax,
                SourceDisposition = itemDto.SourceDisposition,
                SourceSupplierPoolEntryId = itemDto.SourceSupplierPoolEntryId,
                SourceSelfExpiryPoolEntryId = itemDto.SourceSelfExpiryPoolEntryId,
                SourceItemId = itemDto.SourceItemId,
                SourceDocumentId = itemDto.SourceDocumentId,
                SourceChallanNo = itemDto.SourceChallanNo,
                SourceChallanDate = itemDto.SourceChallanDate,
            });

            total += discountedTaxable;
            gstTotal += gstResult.TotalTax;
        }

        note.Amount = total;
        note.GSTAmount = gstTotal;
        // A note of two lines with taxable 100 and 50 and tax 12 and 6 gives Amount 150, GSTAmount
        // 18 and NetAmount 168.
        note.NetAmount = total + gstTotal;
        // ItemCount here is the plain number of lines, including repeated products.
        note.ItemCount = note.Items.Count;

        return note;
    }

    /// <summary>
    /// Id, NoteNo, CreatedDate, IsPurchaseReturn and Items are not copied, so the tracked note
    /// keeps its identity and its own item collection.
    /// </summary>
    private static void MapDebitNoteHeader(DebitNote target, DebitNote source)
    {
        target.NoteDate = source.NoteDate;
        target.PartyId = source.PartyId;
        target.LinkedPurchaseInvoiceId = source.LinkedPurchaseInvoiceId;
        target.DocumentSeriesId = source.DocumentSeriesId;
        target.Reason = source.Reason;
        target.TaxApplicable = source.TaxApplicable;
        target.Amount = source.Amount;
        target.GSTAmount = source.GSTAmount;
        target.NetAmount = source.NetAmount;
        target.ItemCount = source.ItemCount;
    }
}
