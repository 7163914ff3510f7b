/*
 * Tracks how much of each purchase return challan's claim is still pending, and saves, edits and
 * deletes sales quotations. The pending claim is the claim amount (or net total when no claim
 * amount is set) minus settled, written-off and converted-to-debit-note amounts. A new settlement
 * adds a row and raises the challan's running totals in memory. Reversing an invoice deletes its
 * settlement rows and rebuilds each challan's totals from the rows that remain, then recalculates
 * status. Quotation save and update share one validator and one entity builder that computes line
 * discounts, GST and header totals, and each quotation method opens its own year context and
 * disposes it in finally.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Printing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// Undoes every challan settlement recorded against one purchase invoice, then recomputes
        /// totals and status for each challan those rows touched. A non-positive id means there is
        /// no invoice, so the method does nothing.
        /// </summary>
        private async Task ReversePurchaseReturnChallanSettlementsForInvoiceAsync(YearDbContext context, int purchaseInvoiceId)
        {
            if (purchaseInvoiceId <= 0)
                return;

            var rows = await context.PurchaseReturnChallanSettlements
                .Where(s => s.PurchaseInvoiceId == purchaseInvoiceId)
                .ToListAsync();
            if (rows.Count == 0)
                return;

            // Challan ids are collected before the rows are removed, and duplicates are dropped so
            // each challan is rebuilt once even if it had several settlements on this invoice.
            var challanIds = rows.Select(s => s.PurchaseReturnChallanId).Distinct().ToList();
            context.PurchaseReturnChallanSettlements.RemoveRange(rows);
            // The deletion is saved before rebuilding because the rebuild reads settlement rows
            // straight from the database without tracking. Without this save, the removed rows
            // would still be counted.
            await context.SaveChangesAsync();

            var challans = await context.PurchaseReturnChallans
                .Where(c => challanIds.Contains(c.Id))
                .ToListAsync();

            foreach (var challan in challans)
                await RebuildChallanClaimTotalsAsync(context, challan);
        }

        /// <summary>
        /// Records one settlement against a challan's pending claim. It adds a settlement row to
        /// the context and raises the challan's settled and written-off totals in memory, and
        /// nothing is saved here.
        /// </summary>
        private static async Task ApplyOneChallanSettlementAsync(
            YearDbContext context,
            PurchaseReturnChallan challan,
            PurchaseReturnChallanSettlementDto dto,
            int purchaseInvoiceId)
        {
            EnsureClaimAmount(challan);
            var pending = PendingClaim(challan);

            // This check runs before the zero-amount check, so even a zero settlement throws on a
            // challan whose claim is already fully used.
            if (pending <= 0)
                throw new InvalidOperationException(
                    $"Purchase return challan {challan.ChallanNo} has no pending claim amount.");

            var settled = Math.Round(dto.SettledAmount, 2);
            if (settled <= 0)
                return;

            // Allows under one paisa of rounding excess. With pending 100.00, a settlement of
            // 100.00 passes, while 100.01 fails because it exceeds 100.009.
            if (settled > pending + 0.009m)
                throw new InvalidOperationException(
                    $"Settlement ₹{settled:N2} exceeds pending claim ₹{pending:N2} on challan {challan.ChallanNo}.");

            var shortfall = 0m;
            // Closing the remainder writes off whatever the settlement leaves unpaid. With pending
            // 500 and settled 450, the shortfall is 50, so pending drops to 0. An overpayment
            // within tolerance gives a negative difference, which is clamped to 0.
            if (dto.CloseRemainingAsSettled)
            {
                shortfall = Math.Round(pending - settled, 2);
                if (shortfall < 0m)
                    shortfall = 0m;
            }

            // A positive invoice id passed in takes precedence over the one in the dto. A blank
            // credit note number is stored as "N/A", and an unset credit note date becomes today.
            // The row is flagged as a shortfall close only when something was actually written
            // off.
            var row = new PurchaseReturnChallanSettlement
            {
                PurchaseReturnChallanId = challan.Id,
                PurchaseInvoiceId = purchaseInvoiceId > 0 ? purchaseInvoiceId : dto.PurchaseInvoiceId,
                SupplierCreditNoteNo = string.IsNullOrWhiteSpace(dto.SupplierCreditNoteNo)
                    ? "N/A"
                    : dto.SupplierCreditNoteNo.Trim(),
                SupplierCreditNoteDate = dto.SupplierCreditNoteDate == default
                    ? DateTime.Today
                    : dto.SupplierCreditNoteDate.Date,
                SettledAmount = settled,
                IsShortfallClose = dto.CloseRemainingAsSettled && shortfall > 0,
                WrittenOffAmount = shortfall,
                Remarks = dto.Remarks,
                CreatedDate = DateTime.Now
            };

            context.PurchaseReturnChallanSettlements.Add(row);

            // These in-memory increments must match what a later rebuild sums from the settlement
            // rows, since both feed the same pending calculation.
            challan.SettledAmount = Math.Round(challan.SettledAmount + settled, 2);
            challan.WrittenOffAmount = Math.Round(challan.WrittenOffAmount + shortfall, 2);

            // No awaited I/O happens in this method; this line only satisfies the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the challan's settled and written-off totals with sums over its stored
        /// settlement rows, then derives the claim status. Because the query does not track and
        /// reads the database, rows that are added or removed but not yet saved do not count.
        /// </summary>
        private static async Task RebuildChallanClaimTotalsAsync(
            YearDbContext context,
            PurchaseReturnChallan challan)
        {
            var sum = await context.PurchaseReturnChallanSettlements
                .AsNoTracking()
                .Where(s => s.PurchaseReturnChallanId == challan.Id)
                .ToListAsync();

            challan.SettledAmount = Math.Round(sum.Sum(r => r.SettledAmount), 2);
            challan.WrittenOffAmount = Math.Round(sum.Sum(r => r.WrittenOffAmount), 2);

            RecalcChallanClaimStatus(challan);
        }

        /// <summary>
        /// A positive claim amount is kept even if it differs from net total. Only an unset or
        /// non-positive claim falls back to net total, and a challan with no positive net total is
        /// left unchanged.
        /// </summary>
        internal static void EnsureClaimAmount(PurchaseReturnChallan challan)
        {
            if (challan.ClaimAmount <= 0 && challan.NetTotal > 0)
                challan.ClaimAmount = challan.NetTotal;
        }

        /// <summary>
        /// With claim 1000, settled 300, written off 50 and converted 200, pending is 450. If those
        /// amounts exceed the claim, the result is clamped to 0 instead of going negative.
        /// </summary>
        internal static decimal PendingClaim(PurchaseReturnChallan challan)
            => Math.Max(0, Math.Round(challan.ClaimAmount - challan.SettledAmount - challan.WrittenOffAmount - challan.ConvertedToDnAmount, 2));

        /// <summary>
        /// Sets the status to Full when pending is under one paisa and any settlement, write-off or
        /// conversion exists, to Partial when some exists but a claim remains, and to Open
        /// otherwise. A challan with nothing pending and no activity falls through to Open.
        /// </summary>
        internal static void RecalcChallanClaimStatus(PurchaseReturnChallan challan)
        {
            EnsureClaimAmount(challan);
            var pending = PendingClaim(challan);
            if (pending <= 0.009m)
            {
                if (challan.SettledAmount > 0 || challan.WrittenOffAmount > 0 || challan.ConvertedToDnAmount > 0)
                {
                    challan.ClaimStatus = PurchaseReturnChallanClaimStatus.Full;
                    return;
                }
            }
            if (challan.SettledAmount > 0 || challan.WrittenOffAmount > 0 || challan.ConvertedToDnAmount > 0)
                challan.ClaimStatus = PurchaseReturnChallanClaimStatus.Partial;
            else
                challan.ClaimStatus = PurchaseReturnChallanClaimStatus.Open;
        }

        /// <summary>
        /// Adds, or subtracts when reversing, the value of debit note return lines to the challans
        /// they came from. Lines match a challan by SourceDocumentId and a challan line by
        /// SourceItemId.
        /// </summary>
        private async Task ApplyConvertedToDnAmountAsync(
            IReadOnlyList<int> challanIds,
            IReadOnlyList<PurchaseReturnItemDto> items,
            bool reverse)
        {
            // An empty id list returns before any context is opened.
            if (challanIds.Count == 0)
                return;

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var challans = await context.PurchaseReturnChallans
                    .Include(c => c.Items)
                    .Where(c => challanIds.Contains(c.Id))
                    .ToListAsync();

                foreach (var challan in challans)
                {
                    EnsureClaimAmount(challan);
                    decimal lineTotal = 0m;
                    foreach (var item in items.Where(i => i.SourceDocumentId == challan.Id))
                    {
                        var src = challan.Items.FirstOrDefault(x => x.Id == item.SourceItemId);
                        // When the source line is missing or has no quantity, no proportion can be
                        // taken (a zero quantity would divide by zero). The value is instead built
                        // from the return line itself: qty 5 at rate 100 with 12% GST gives 500 +
                        // 60 = 560.
                        if (src == null || src.Qty <= 0)
                        {
                            var gross = Math.Round(item.Qty * item.Rate, 2);
                            var gst = item.GSTRate > 0
                                ? Math.Round(gross * item.GSTRate / 100m, 2)
                                : 0m;
                            lineTotal += gross + gst;
                            continue;
                        }
                        // Example: source line of 10 units worth 1120 including 120 GST (Amount
                        // already holds the GST); converting 4 units adds round(1120 × 0.4) = 448.
                        var lineFraction = item.Qty / src.Qty;
                        lineTotal += Math.Round(src.Amount * lineFraction, 2);
                    }

                    // Challans with no matching lines, or lines worth nothing, are skipped without
                    // a status recalculation.
                    if (lineTotal <= 0)
                        continue;

                    if (reverse)
                    {
                        // Reversal only lowers the converted amount, floored at zero, and does no
                        // check against pending.
                        challan.ConvertedToDnAmount = Math.Max(0,
                            Math.Round(challan.ConvertedToDnAmount - lineTotal, 2));
                    }
                    else
                    {
                        var pending = PendingClaim(challan);
                        // Conversion may exceed pending by up to 0.05, a wider margin than
                        // settlements get, to absorb per-line proportional rounding. With pending
                        // 448.00, a total of 448.04 is accepted and 448.06 throws.
                        if (lineTotal > pending + 0.05m)
                            throw new InvalidOperationException(
                                $"Cannot convert ₹{lineTotal:N2} to debit note on challan {challan.ChallanNo}; " +
                                $"only ₹{pending:N2} claim remains (levy settlements / prior convert).");

                        challan.ConvertedToDnAmount = Math.Round(challan.ConvertedToDnAmount + lineTotal, 2);
                    }

                    RecalcChallanClaimStatus(challan);
                }

                // All challans are saved together. If any challan throws first, this line is never
                // reached and none of the changes are written.
                await context.SaveChangesAsync();
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// Checks create permission and validates the dto, then decides inter-state from the party
        /// and requires the quotation date to fall inside the current financial year. After
        /// building the entity and allocating its number, the method inserts it in a fresh context
        /// and returns it.
        /// </summary>
        public async Task<SalesQuotation> SaveSalesQuotation(SalesQuotationDto dto)
        {
            EnsureCanCreate("sales quotations");
            ValidateSalesQuotationDto(dto);

            var isInterState = DetermineInterState(dto.PartyId);
            var fy = GetCurrentFinancialYear();
            EnsureChallanDateInYear(dto.QuotationDate, fy, "Quotation Date");

            var quotation = BuildSalesQuotationEntity(dto, isInterState, fy.Id);
            quotation.QuotationNo = _documentNumberService.AllocateNumber(
                DocumentType.SalesQuotation,
                dto.DocumentSeriesId,
                dto.QuotationNo,
                true);
            quotation.CreatedDate = DateTime.Now;

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                context.SalesQuotations.Add(quotation);
                await context.SaveChangesAsync();
                return quotation;
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// Edits only quotations that are neither fully fulfilled nor cancelled and have no line
        /// with converted quantity. The stored row is kept, its items are replaced, and its header
        /// is overwritten from a freshly built entity.
        /// </summary>
        public async Task<SalesQuotation> UpdateSalesQuotation(SalesQuotationDto dto)
        {
            EnsureCanEdit("sales quotations");
            if (!dto.Id.HasValue || dto.Id.Value <= 0)
                throw new InvalidOperationException("Quotation Id is required for update.");

            ValidateSalesQuotationDto(dto);

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var existing = await context.SalesQuotations
                    .Include(o => o.Items)
                    .FirstOrDefaultAsync(o => o.Id == dto.Id.Value);
                if (existing == null)
                    throw new InvalidOperationException($"Sales quotation {dto.Id} not found.");

                if (existing.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
                    throw new InvalidOperationException(
                        $"Quotation with status {existing.Status} cannot be edited.");

                if (existing.Items.Any(i => i.FulfilledQty > 0))
                    throw new InvalidOperationException(
                        "Quotation with converted quantities cannot be edited. Only fully pending quotations can be changed.");

                var isInterState = DetermineInterState(dto.PartyId);
                // The rebuilt entity keeps the quotation's original financial year instead of the
                // current one.
                var updated = BuildSalesQuotationEntity(dto, isInterState, existing.FinancialYearId);
                updated.Id = existing.Id;
                updated.QuotationNo = existing.QuotationNo;
                updated.CreatedDate = existing.CreatedDate;
                updated.Status = existing.Status;

                // Items are replaced wholesale. The old rows are deleted and the newly built ones
                // are attached to the existing quotation, so line numbers restart at 1 and every
                // line is again fully pending.
                context.SalesQuotationItems.RemoveRange(existing.Items);
                existing.Items.Clear();
                foreach (var item in updated.Items)
                {
                    item.SalesQuotationId = existing.Id;
                    existing.Items.Add(item);
                }

                // Only header fields and totals are copied. Id, quotation number, creation date,
                // status and financial year are not among them, so the tracked row keeps its own
                // values.
                MapSalesQuotationHeader(existing, updated);
                existing.ModifiedDate = DateTime.Now;

                await context.SaveChangesAsync();
                return existing;
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// Deletes a quotation only while it is Open and no line has converted quantity, then
        /// resyncs the series counter from the documents that remain.
        /// </summary>
        public async Task DeleteSalesQuotation(int quotationId)
        {
            UserAuthorization.EnsureCanDeleteTransactions("sales quotations");

            var context = _databaseManager.GetActiveYearContext();
            try
            {
                var quotation = await context.SalesQuotations
                    .Include(o => o.Items)
                    .FirstOrDefaultAsync(o => o.Id == quotationId);
                if (quotation == null)
                    throw new InvalidOperationException($"Sales quotation {quotationId} not found.");

                if (quotation.Status != OrderStatus.Open)
                    throw new InvalidOperationException("Only open sales quotations can be deleted.");

                if (quotation.Items.Any(i => i.FulfilledQty > 0))
                    throw new InvalidOperationException("Quotation with converted quantities cannot be deleted.");

                // The series id is read before removal so the counter sync can still target it
                // after the row is gone.
                var seriesId = quotation.DocumentSeriesId;
                context.SalesQuotationItems.RemoveRange(quotation.Items);
                context.SalesQuotations.Remove(quotation);
                await context.SaveChangesAsync();
                await _documentNumberService.SyncCounterFromDocumentsAsync(DocumentType.SalesQuotation, seriesId);
            }
            finally
            {
                context.Dispose();
            }
        }

        /// <summary>
        /// Rejects a null dto, a missing party, an empty item list, and lines without a product or
        /// a non-zero Qty or Free.
        /// </summary>
        private static void ValidateSalesQuotationDto(SalesQuotationDto dto)
        {
            if (dto == null)
                throw new ArgumentNullException(nameof(dto));
            if (dto.PartyId <= 0)
                throw new InvalidOperationException("Party is required.");
            if (dto.Items == null || dto.Items.Count == 0)
                throw new InvalidOperationException("Sales quotation must have at least one item.");
            if (dto.Items.Any(i => i.ProductId <= 0 || !StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty)))
                throw new InvalidOperationException("Each line needs a product and Qty or Free non-zero.");
            // Negative Qty or Free passes validation only when the minus-quantity billing setting
            // is on.
            if (!StockBillingSettings.AllowMinusQtyOnSales
                && dto.Items.Any(i => i.Qty < 0 || i.FreeQty < 0))
                throw new InvalidOperationException(
                    "Minus Qty/Free is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines).");
        }

        /// <summary>
        /// Builds an unsaved quotation with all lines from the dto. For each line, the gross is Qty
        /// × Rate. The lump discount is resolved from Discount3, the scheme mode and the scheme
        /// amount, and combined with the other discounts. GST comes from the GST engine on the
        /// taxable value, and the amount is taxable plus tax. For example, 10 at 50 is 500; with a
        /// 25 discount, taxable is 475, and a 57 tax gives 532.
        /// </summary>
        private SalesQuotation BuildSalesQuotationEntity(SalesQuotationDto dto, bool isInterState, int financialYearId)
        {
            var quotation = new SalesQuotation
            {
                QuotationDate = dto.QuotationDate,
                ValidUntilDate = dto.ValidUntilDate,
                DueDate = dto.DueDate,
                PartyId = dto.PartyId,
                SalesmanId = dto.SalesmanId,
                DocumentSeriesId = dto.DocumentSeriesId,
                Transport = dto.Transport,
                DispatchThrough = dto.DispatchThrough,
                Remarks = dto.Remarks,
                ShipToPartyId = dto.ShipToPartyId,
                ShipToName = NormalizeOptional(dto.ShipToName),
                ShipToAddress = NormalizeOptional(dto.ShipToAddress),
                ShipToGstin = NormalizeOptional(dto.ShipToGstin)?.ToUpperInvariant(),
                ShipToPlace = NormalizeOptional(dto.ShipToPlace),
                FinancialYearId = financialYearId,
                IsInterState = isInterState,
                Status = OrderStatus.Open,
                BillType = dto.BillType,
                Items = new List<SalesQuotationItem>()
            };

            // Header totals are plain sums of the line figures with no extra rounding here.
            // SubTotal is gross before discount, and NetTotal is SubTotal minus Discount plus GST.
            decimal subTotal = 0, discount = 0, gstAmount = 0;
            var lineNo = 1;
            foreach (var itemDto in dto.Items)
            {
                var lineAmount = itemDto.Qty * itemDto.Rate;
                var mode = (SchemeApplicationMode)itemDto.SchemeApplicationMode;
                var effectiveLump = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                    itemDto.Discount3,
                    mode,
                    itemDto.SchemeDiscountAmount);
                var lineDiscount = ComputeLineDiscount(
                    itemDto.Qty,
                    itemDto.Rate,
                    itemDto.Discount1,
                    itemDto.Discount2,
                    effectiveLump,
                    itemDto.Discount4);
                var taxable = lineAmount - lineDiscount;
                var gst = _gstEngine.ComputeGST(taxable, itemDto.GSTRate, isInterState);

                // Each new line starts fully pending, with PendingQty equal to Qty and
                // FulfilledQty at zero. The update and delete guards rely on FulfilledQty.
                quotation.Items.Add(new SalesQuotationItem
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
                    GSTAmount = gst.TotalTax,
                    Amount = taxable + gst.TotalTax,
                    Mrp = itemDto.Mrp,
                    PurchaseRate = itemDto.PurchaseRate,
                    EffectivePurchaseRate = itemDto.EffectivePurchaseRate,
                    NetPurchaseRate = itemDto.NetPurchaseRate,
                    SaleRate1 = itemDto.SaleRate1,
                    SaleRate2 = itemDto.SaleRate2,
                    SaleRate3 = itemDto.SaleRate3,
                    SaleRate4 = itemDto.SaleRate4,
                    Ptr = itemDto.Ptr,
                    PendingQty = itemDto.Qty,
                    FulfilledQty = 0,
                    SchemeQty = itemDto.SchemeQty,
                    SchemeFreeQty = itemDto.SchemeFreeQty,
                    SchemeApplicationMode = itemDto.SchemeApplicationMode,
                    IsSchemeClaim = itemDto.IsSchemeClaim,
                    SchemeDiscountAmount = itemDto.SchemeDiscountAmount,
                    ClaimFreeQty = itemDto.ClaimFreeQty,
                    SchemeDespatchFreeQty = itemDto.SchemeDespatchFreeQty
                });

                subTotal += lineAmount;
                discount += lineDiscount;
                gstAmount += gst.TotalTax;
            }

            quotation.SubTotal = subTotal;
            quotation.Discount = discount;
            quotation.GSTAmount = gstAmount;
            quotation.NetTotal = subTotal - discount + gstAmount;
            // Stamps the header's item count, counting lines by their ProductId.
            TransactionLineItemCountHelper.StampHeader(quotation, TransactionLineItemCountHelper.CountProductLines(
                quotation.Items, i => i.ProductId));
            return quotation;
        }

        /// <summary>
        /// Copies header fields and totals from a freshly built quotation onto the tracked one.
        /// Items are not touched here, and the caller replaces them separately.
        /// </summary>
        private static void MapSalesQuotationHeader(SalesQuotation target, SalesQuotation source)
        {
            target.QuotationDate = source.QuotationDate;
            target.ValidUntilDate = source.ValidUntilDate;
            target.DueDate = source.DueDate;
            target.PartyId = source.PartyId;
            target.SalesmanId = source.SalesmanId;
            target.DocumentSeriesId = source.DocumentSeriesId;
            target.Transport = source.Transport;
            target.DispatchThrough = source.DispatchThrough;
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
    }
}
