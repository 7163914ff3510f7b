/*
 * Records purchase return challans, which are supplier returns that draw on stock, on two return
 * pools, or on neither. Save, update and delete each open a year context and dispose it in a
 * finally block. In between they validate the lines, adjust the pool counters (`IssuedQty` on pool
 * entries), and move stock for genuine return lines through the stock engine. Update and delete
 * first undo the stored lines' pool use and stock, so any new check or posting starts from the
 * state without this challan. The settlement methods link challans to a purchase invoice's credit
 * claims and replace that invoice's earlier settlements.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// Checks and consumes pool capacity line by line, in list order; the first failing line
        /// throws. A pool line must name its entry, and its `Qty` must not exceed `Qty -
        /// IssuedQty`. For example, an entry with `Qty` 10 and `IssuedQty` 7 has 3 pending, so a
        /// line of 4 throws and a line of 3 raises `IssuedQty` to 10. Changes stay in the context
        /// until the caller saves. Both lookups use the same context, so a second line on the same
        /// entry sees the raised `IssuedQty`.
        /// </summary>
        private async Task ValidateAndConsumePurchaseReturnPoolsAsync(YearDbContext context, IReadOnlyList<PurchaseReturnItemDto> items)
        {
            foreach (var item in items)
            {
                switch (item.SourceDisposition)
                {
                    case PurchaseReturnSourceDisposition.FromCustomerRtsPool:
                        if (!item.SourceSupplierPoolEntryId.HasValue)
                            throw new InvalidOperationException("Customer RTS pool entry is required for pool lines.");

                        var rtsEntry = await context.SupplierReturnPoolEntries
                            .FirstOrDefaultAsync(p => p.Id == item.SourceSupplierPoolEntryId.Value)
                            ?? throw new InvalidOperationException("Customer RTS pool entry not found.");

                        // Pending is compared in the line's own quantity, with no unit conversion
                        // applied.
                        var rtsPending = rtsEntry.Qty - rtsEntry.IssuedQty;
                        if (item.Qty > rtsPending)
                            throw new InvalidOperationException($"Qty {item.Qty} exceeds RTS pool pending {rtsPending} for batch {item.BatchNo}.");

                        rtsEntry.IssuedQty += item.Qty;
                        break;

                    case PurchaseReturnSourceDisposition.FromSelfExpiryPool:
                        if (!item.SourceSelfExpiryPoolEntryId.HasValue)
                            throw new InvalidOperationException("Self expiry pool entry is required for pool lines.");

                        var expEntry = await context.SelfExpiryPoolEntries
                            .FirstOrDefaultAsync(p => p.Id == item.SourceSelfExpiryPoolEntryId.Value)
                            ?? throw new InvalidOperationException("Self expiry pool entry not found.");

                        var expPending = expEntry.Qty - expEntry.IssuedQty;
                        if (item.Qty > expPending)
                            throw new InvalidOperationException($"Qty {item.Qty} exceeds self expiry pool pending {expPending} for batch {item.BatchNo}.");

                        expEntry.IssuedQty += item.Qty;
                        break;

                    // These lines take nothing from a pool; genuine lines move stock separately,
                    // through the stock methods below.
                    case PurchaseReturnSourceDisposition.GenuinePurchaseReturn:
                    case PurchaseReturnSourceDisposition.ManualNoStock:
                        break;

                    // Any disposition not handled above stops the whole operation rather than
                    // being skipped.
                    default:
                        throw new InvalidOperationException($"Unsupported purchase return source: {item.SourceDisposition}");
                }
            }
        }

        /// <summary>
        /// Undoes pool use for stored lines by subtracting each line's `Qty` from `IssuedQty`,
        /// floored at zero. For example, `IssuedQty` 2 minus a line of 5 gives -3, which becomes 0.
        /// Lines without an entry id, or whose entry no longer exists, are skipped silently. Unlike
        /// the consume method, this one saves the context itself.
        /// </summary>
        private async Task ReversePurchaseReturnPoolConsumptionAsync(YearDbContext context, IReadOnlyList<PurchaseReturnItemDto> items)
        {
            foreach (var item in items)
            {
                if (item.SourceDisposition == PurchaseReturnSourceDisposition.FromCustomerRtsPool &&
                    item.SourceSupplierPoolEntryId.HasValue)
                {
                    // `FindAsync` returns an entity already tracked by this context if there is
                    // one, so earlier in-memory changes are kept.
                    var rtsEntry = await context.SupplierReturnPoolEntries.FindAsync(item.SourceSupplierPoolEntryId.Value);
                    if (rtsEntry == null)
                        continue;

                    rtsEntry.IssuedQty -= item.Qty;
                    if (rtsEntry.IssuedQty < 0)
                        rtsEntry.IssuedQty = 0;
                    continue;
                }

                if (item.SourceDisposition == PurchaseReturnSourceDisposition.FromSelfExpiryPool &&
                    item.SourceSelfExpiryPoolEntryId.HasValue)
                {
                    var expEntry = await context.SelfExpiryPoolEntries.FindAsync(item.SourceSelfExpiryPoolEntryId.Value);
                    if (expEntry != null)
                    {
                        expEntry.IssuedQty -= item.Qty;
                        if (expEntry.IssuedQty < 0)
                            expEntry.IssuedQty = 0;
                    }
                }
            }

            // Saves here, so the freed pool quantity is written before the caller revalidates or
            // consumes again.
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Runs every check before any write: permission, single-batch adjustment of the lines, DTO
        /// rules, challan date inside the current financial year, then stock for genuine lines.
        /// Only then does it allocate a number, save the header with its lines, consume and save
        /// pool use, and post stock.
        /// </summary>
        public async Task<PurchaseReturnChallan> SavePurchaseReturnChallan(ObtaVex.Models.DTOs.PurchaseReturnChallanDto dto)
        {
            EnsureCanCreate("purchase return challans");
            ApplySingleBatchMode(dto.Items);
            ValidatePurchaseReturnChallanDto(dto);

            var fy = GetCurrentFinancialYear();
            EnsureChallanDateInYear(dto.ChallanDate, fy, "Challan Date");
            await ValidatePurchaseReturnChallanStockAsync(dto.Items);

            // The inter-state flag is derived from the party and decides how `ComputeGST` splits
            // tax for every line.
            var isInterState = DetermineInterState(dto.PartyId);
            var challan = BuildPurchaseReturnChallanEntity(dto, isInterState, fy.Id);
            challan.ChallanNo = _documentNumberService.AllocateNumber(DocumentType.PurchaseReturnChallan, dto.DocumentSeriesId, dto.ChallanNo, true);
            challan.CreatedDate = DateTime.Now;

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                context.PurchaseReturnChallans.Add(challan);
                // The challan and its lines are saved before the pools are touched.
                await context.SaveChangesAsync();

                await ValidateAndConsumePurchaseReturnPoolsAsync(context, ToPurchaseReturnPoolItems(dto.Items));
                await context.SaveChangesAsync();

                // Stock is posted last, through the stock engine, after both saves have succeeded.
                await ApplyPurchaseReturnChallanStockAsync(dto.Items, reverse: false);
                return challan;
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// Edits are refused once the challan is `Converted` or any line has `ConvertedQty &gt; 0`.
        /// The stored lines are rebuilt as DTOs (with normalized factors) so that the same helpers
        /// that posted them can undo them.
        /// </summary>
        public async Task<PurchaseReturnChallan> UpdatePurchaseReturnChallan(ObtaVex.Models.DTOs.PurchaseReturnChallanDto dto)
        {
            EnsureCanEdit("purchase return challans");
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
                throw new InvalidOperationException("Challan Id is required for update.");
            ApplySingleBatchMode(dto.Items);
            ValidatePurchaseReturnChallanDto(dto);

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var existing = await context.PurchaseReturnChallans
                    .Include(c => c.Items)
                    .FirstOrDefaultAsync(c => c.Id == dto.Id.Value)
                    ?? throw new InvalidOperationException($"Purchase return challan {dto.Id} not found.");

                if (existing.Status == ChallanStatus.Converted)
                    throw new InvalidOperationException("Fully converted purchase return challan cannot be edited.");

                if (existing.Items.Any(i => i.ConvertedQty > 0))
                    throw new InvalidOperationException("Purchase return challan with converted quantities cannot be edited.");

                var oldItems = existing.Items
                    .Select(i => new ObtaVex.Models.DTOs.PurchaseReturnChallanItemDto
                    {
                        ProductId = i.ProductId,
                        BatchNo = i.BatchNo,
                        Qty = i.Qty,
                        ConversionFactor = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
                        SourceDisposition = i.SourceDisposition,
                        SourceSupplierPoolEntryId = i.SourceSupplierPoolEntryId,
                        SourceSelfExpiryPoolEntryId = i.SourceSelfExpiryPoolEntryId
                    })
                    .ToList();

                await ReversePurchaseReturnPoolConsumptionAsync(context, ToPurchaseReturnPoolItems(oldItems));
                await ApplyPurchaseReturnChallanStockAsync(oldItems, reverse: true);
                // Stock is checked only after the reversal above, so the check sees the batch as
                // it stood without this challan. A rejected edit takes the old stock and pool use
                // again.
                try
                {
                    // Only genuine lines are checked; pool lines were already rechecked against
                    // their entries when consumed.
                    await ValidatePurchaseReturnChallanStockAsync(dto.Items);
                }
                catch
                {
                    // Posts the old stock again and consumes the old pool quantities again, then
                    // saves, before rethrowing the original exception.
                    await ApplyPurchaseReturnChallanStockAsync(oldItems, reverse: false);
                    await ValidateAndConsumePurchaseReturnPoolsAsync(context, ToPurchaseReturnPoolItems(oldItems));
                    await context.SaveChangesAsync();
                    throw;
                }

                var isInterState = DetermineInterState(dto.PartyId);
                // The financial year comes from the stored challan, not the current one.
                var updated = BuildPurchaseReturnChallanEntity(dto, isInterState, existing.FinancialYearId);
                // `Build` sets `Status` to `Open` and leaves the number and dates unset. These
                // four lines carry the stored identity, number, creation date and status over.
                updated.Id = existing.Id;
                updated.ChallanNo = existing.ChallanNo;
                updated.CreatedDate = existing.CreatedDate;
                updated.Status = existing.Status;

                // Lines are replaced wholesale: the old rows are deleted and the rebuilt ones
                // attached, each with `PendingQty` equal to `Qty` and `ConvertedQty` 0.
                context.PurchaseReturnChallanItems.RemoveRange(existing.Items);
                existing.Items.Clear();
                foreach (var item in updated.Items)
                    existing.Items.Add(item);

                // Copies the header onto the tracked entity, so the save below updates the
                // existing row instead of inserting a new one.
                MapPurchaseReturnChallanHeader(existing, updated);
                // Consumes the new lines' pool quantity, checked against entries already freed of
                // the old lines' use.
                await ValidateAndConsumePurchaseReturnPoolsAsync(context, ToPurchaseReturnPoolItems(dto.Items));
                await context.SaveChangesAsync();
                await ApplyPurchaseReturnChallanStockAsync(dto.Items, reverse: false);
                return existing;
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// Deletion is refused if any line has been converted, or if the challan carries a settled
        /// or written-off amount or any settlement row. Otherwise old pool use and stock are undone
        /// before the challan and its lines are removed.
        /// </summary>
        public async Task DeletePurchaseReturnChallan(int challanId)
        {
            EnsureCanDelete("purchase return challans");
            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var challan = await context.PurchaseReturnChallans
                    .Include(c => c.Items)
                    .FirstOrDefaultAsync(c => c.Id == challanId)
                    ?? throw new InvalidOperationException($"Purchase return challan {challanId} not found.");

                if (challan.Items.Any(i => i.ConvertedQty > 0))
                    throw new InvalidOperationException("Cannot delete challan with converted quantities.");

                if (challan.SettledAmount > 0 || challan.WrittenOffAmount > 0
                    || await context.PurchaseReturnChallanSettlements.AnyAsync(s => s.PurchaseReturnChallanId == challanId))
                    throw new InvalidOperationException("Cannot delete challan with supplier credit claim settlements. Reverse settlements from the purchase bill first.");

                var dtoItems = challan.Items.Select(i => new ObtaVex.Models.DTOs.PurchaseReturnChallanItemDto
                {
                    ProductId = i.ProductId,
                    BatchNo = i.BatchNo,
                    Qty = i.Qty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
                    SourceDisposition = i.SourceDisposition,
                    SourceSupplierPoolEntryId = i.SourceSupplierPoolEntryId,
                    SourceSelfExpiryPoolEntryId = i.SourceSelfExpiryPoolEntryId
                }).ToList();

                await ReversePurchaseReturnPoolConsumptionAsync(context, ToPurchaseReturnPoolItems(dtoItems));
                await ApplyPurchaseReturnChallanStockAsync(dtoItems, reverse: true);

                // The series id is read before removal, because the numbering counter is synced
                // after the entity is deleted.
                var docSeriesId = challan.DocumentSeriesId;
                context.PurchaseReturnChallanItems.RemoveRange(challan.Items);
                context.PurchaseReturnChallans.Remove(challan);
                await context.SaveChangesAsync();

                // Runs after the save, so the counter is rebuilt from the documents that remain.
                await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.PurchaseReturnChallan, docSeriesId);
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// Projects challan lines onto the pool item type and drops rates, discounts and
        /// `ConversionFactor`. Pool quantities therefore stay in the line's own unit, not the
        /// primary unit.
        /// </summary>
        private static List<PurchaseReturnItemDto> ToPurchaseReturnPoolItems(IEnumerable<ObtaVex.Models.DTOs.PurchaseReturnChallanItemDto> items)
            => items.Select(i => new PurchaseReturnItemDto
            {
                ProductId = i.ProductId,
                BatchNo = i.BatchNo,
                Qty = i.Qty,
                SourceDisposition = i.SourceDisposition,
                SourceSupplierPoolEntryId = i.SourceSupplierPoolEntryId,
                SourceSelfExpiryPoolEntryId = i.SourceSelfExpiryPoolEntryId
            }).ToList();

        /// <summary>
        /// Throws on the first broken rule: a missing DTO, no supplier, no lines, then per line a
        /// missing product or a quantity of zero or less. A batch is required only on genuine
        /// lines; pool and manual lines may have none.
        /// </summary>
        private static void ValidatePurchaseReturnChallanDto(ObtaVex.Models.DTOs.PurchaseReturnChallanDto dto)
        {
            if (dto == null)
                throw new ArgumentNullException(nameof(dto));
            if (dto.PartyId <= 0)
                throw new InvalidOperationException("Supplier is required.");
            if (dto.Items == null || dto.Items.Count == 0)
                throw new InvalidOperationException("At least one line item is required.");

            foreach (var item in dto.Items)
            {
                if (item.ProductId <= 0)
                    throw new InvalidOperationException("Product is required on all lines.");
                if (item.Qty <= 0)
                    throw new InvalidOperationException("Quantity must be greater than zero.");
                if (item.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn &&
                    string.IsNullOrWhiteSpace(item.BatchNo))
                    throw new InvalidOperationException("Batch is required for genuine return lines.");
            }
        }

        /// <summary>
        /// Checks stock only for genuine lines, converting each quantity to the primary unit first.
        /// The work is synchronous, and the final await only keeps the async signature.
        /// </summary>
        private async Task ValidatePurchaseReturnChallanStockAsync(IReadOnlyList<ObtaVex.Models.DTOs.PurchaseReturnChallanItemDto> items)
        {
            foreach (var item in items.Where(i => i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn))
            {
                var primaryOut = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                if (!_stockEngine.ValidateStockAvailability(item.ProductId, item.BatchNo, primaryOut, 0m))
                    throw new InvalidOperationException(
                        $"Insufficient stock for product {item.ProductId}, batch {item.BatchNo}.");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// With `reverse` false, calls `RestoreStockFromPurchaseAsync` for each genuine line; with
        /// `reverse` true, calls `IncreaseStockAsync` instead. Both take the quantity converted to
        /// the primary unit. Other dispositions never touch stock.
        /// </summary>
        private async Task ApplyPurchaseReturnChallanStockAsync(IReadOnlyList<ObtaVex.Models.DTOs.PurchaseReturnChallanItemDto> items, bool reverse)
        {
            foreach (var item in items.Where(i => i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn))
            {
                // Lines with an empty batch are skipped. Whitespace-only batches on genuine lines
                // have already been rejected by the DTO check.
                if (string.IsNullOrEmpty(item.BatchNo)) continue;
                var primaryQty = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                if (reverse)
                    await _stockEngine.IncreaseStockAsync(item.ProductId, item.BatchNo, primaryQty, 0);
                else
                    await _stockEngine.RestoreStockFromPurchaseAsync(item.ProductId, item.BatchNo, primaryQty, 0);
            }
        }

        /// <summary>
        /// Builds an unsaved challan with `Status` `Open`. For each line, it computes the taxable
        /// amount from quantity, rate and discounts, then GST on that amount, and sets `Amount` to
        /// taxable plus tax. For example, lines with taxable 100 and 200 and tax 12 and 24 give
        /// `SubTotal` 300, `GSTAmount` 36, and `NetTotal` and `ClaimAmount` 336.
        /// </summary>
        private PurchaseReturnChallan BuildPurchaseReturnChallanEntity(
            ObtaVex.Models.DTOs.PurchaseReturnChallanDto dto,
            bool isInterState,
            int financialYearId)
        {
            var challan = new PurchaseReturnChallan
            {
                ChallanDate = dto.ChallanDate,
                PartyId = dto.PartyId,
                DocumentSeriesId = dto.DocumentSeriesId,
                Reason = dto.Reason,
                Remarks = dto.Remarks,
                FinancialYearId = financialYearId,
                IsInterState = isInterState,
                Status = ChallanStatus.Open,
                Items = new List<PurchaseReturnChallanItem>()
            };

            decimal totalSub = 0;
            decimal totalGst = 0;

            foreach (var row in dto.Items)
            {
                // The discounts are passed as `Discount3`, `Discount1`, `Discount2`, `Discount4`;
                // changing this order changes every taxable amount.
                var taxable = TransactionDiscountService.CalculateTaxableAmount(
                    row.Qty, row.Rate, row.Discount3, row.Discount1, row.Discount2, row.Discount4);
                var gstResult = _gstEngine.ComputeGST(taxable, row.GSTRate, isInterState);

                challan.Items.Add(new PurchaseReturnChallanItem
                {
                    ProductId = row.ProductId,
                    BatchNo = row.BatchNo,
                    ExpiryDate = row.ExpiryDate,
                    Qty = row.Qty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(row.ConversionFactor),
                    Rate = row.Rate,
                    Discount1 = row.Discount1,
                    Discount2 = row.Discount2,
                    Discount3 = row.Discount3,
                    Discount4 = row.Discount4,
                    GSTRate = row.GSTRate,
                    GSTAmount = gstResult.TotalTax,
                    Amount = taxable + gstResult.TotalTax,
                    SourceDisposition = row.SourceDisposition,
                    SourceSupplierPoolEntryId = row.SourceSupplierPoolEntryId,
                    SourceSelfExpiryPoolEntryId = row.SourceSelfExpiryPoolEntryId,
                    PendingQty = row.Qty,
                    ConvertedQty = 0
                });

                totalSub += taxable;
                totalGst += gstResult.TotalTax;
            }

            challan.SubTotal = totalSub;
            challan.GSTAmount = totalGst;
            challan.NetTotal = totalSub + totalGst;
            // The supplier claim starts at the full net total and stays open until settlements
            // reduce it.
            challan.ClaimAmount = challan.NetTotal;
            challan.ClaimStatus = PurchaseReturnChallanClaimStatus.Open;
            // The header line count is stamped from the helper's count of items keyed by
            // `ProductId`.
            TransactionLineItemCountHelper.StampHeader(challan, TransactionLineItemCountHelper.CountProductLines(challan.Items, i => i.ProductId));

            return challan;
        }

        /// <summary>
        /// Copies header values from a freshly built challan. `ChallanNo`, `FinancialYearId`,
        /// `Status` and `CreatedDate` are left untouched.
        /// </summary>
        private static void MapPurchaseReturnChallanHeader(PurchaseReturnChallan target, PurchaseReturnChallan source)
        {
            target.ChallanDate = source.ChallanDate;
            target.PartyId = source.PartyId;
            target.DocumentSeriesId = source.DocumentSeriesId;
            target.Reason = source.Reason;
            target.Remarks = source.Remarks;
            target.SubTotal = source.SubTotal;
            target.GSTAmount = source.GSTAmount;
            target.NetTotal = source.NetTotal;
            // The claim amount and status are reset to the new total only while nothing has been
            // settled, written off or converted to a debit note, so an edit cannot overwrite a
            // claim already in progress.
            if (target.SettledAmount <= 0 && target.WrittenOffAmount <= 0 && target.ConvertedToDnAmount <= 0)
            {
                target.ClaimAmount = source.NetTotal;
                target.ClaimStatus = PurchaseReturnChallanClaimStatus.Open;
            }
            target.IsInterState = source.IsInterState;
            target.ModifiedDate = DateTime.Now;
            target.ItemCount = source.ItemCount;
        }

        /// <summary>
        /// Replaces this invoice's settlements: all earlier ones are reversed first, so an empty or
        /// null list only clears them. Entries with a challan id or amount of zero or less are
        /// ignored. The rest are grouped per challan, applied, and followed by one claim-status
        /// recalculation per challan. A single save at the end writes everything.
        /// </summary>
        public async Task ApplyPurchaseReturnChallanSettlementsForInvoiceAsync(
            int purchaseInvoiceId,
            IReadOnlyList<ObtaVex.Models.DTOs.PurchaseReturnChallanSettlementDto> settlements)
        {
            var context = _databaseManager.GetActiveYearContext();
            try
            {
                await ReversePurchaseReturnChallanSettlementsForInvoiceAsync(context, purchaseInvoiceId);

                if (settlements == null || settlements.Count == 0)
                {
                    await context.SaveChangesAsync();
                    return;
                }

                foreach (var group in settlements.Where(s => s.PurchaseReturnChallanId > 0 && s.SettledAmount > 0)
                             .GroupBy(s => s.PurchaseReturnChallanId))
                {
                    // A missing challan throws before the final save, so the reversal above is not
                    // saved by this call either.
                    var challan = await context.PurchaseReturnChallans
                        .FirstOrDefaultAsync(c => c.Id == group.Key)
                        ?? throw new InvalidOperationException($"Purchase return challan {group.Key} not found.");

                    foreach (var s in group)
                        await ApplyOneChallanSettlementAsync(context, challan, s, purchaseInvoiceId);

                    RecalcChallanClaimStatus(challan);
                }

                await context.SaveChangesAsync();
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// Opens its own context, reverses the invoice's settlements through the context overload,
        /// saves, and disposes the context.
        /// </summary>
        public async Task ReversePurchaseReturnChallanSettlementsForInvoiceAsync(int purchaseInvoiceId)
        {
            var context = _databaseManager.GetActiveYearContext();
            try
            {
                await ReversePurchaseReturnChallanSettlementsForInvoiceAsync(context, purchaseInvoiceId);
                await context.SaveChangesAsync();
            }
            finally
            {
                context?.Dispose();
            }
        }

    }
}
