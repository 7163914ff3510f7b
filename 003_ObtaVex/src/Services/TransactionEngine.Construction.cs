/*
 * Turns purchase-challan and sales-return-challan DTOs into new, unsaved entities with per-line
 * discount, GST and header totals already worked out. The header mappers copy those computed
 * values onto an existing challan, and they stamp its modified time. For sales return challans,
 * lines marked for return to the supplier are mirrored into supplier return pool rows, which can
 * be added or removed by challan id. Credit and debit note adjustments on sales and purchase
 * invoices are replaced wholesale: old rows go, positive new amounts are written, and the
 * invoice's applied total is reset to their sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Shared;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// Implements transaction engine for purchases, sales, returns, and payments.
    /// Coordinates statutory numbering, inventory updates, and header/line persistence.
    /// </summary>
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// Initializes a new instance of TransactionEngine.
        /// </summary>
        /// <param name="stockEngine">Stock engine service.</param>
        /// <param name="accountingEngine">Accounting engine service.</param>
        /// <param name="gstEngine">GST engine service.</param>
        /// <param name="databaseManager">Database manager.</param>
        /// <param name="documentNumberService">Statutory document numbering service.</param>
        public TransactionEngine(
            IStockEngine stockEngine,
            IAccountingEngine accountingEngine,
            IGSTEngine gstEngine,
            IDatabaseManager databaseManager,
            DocumentNumberService documentNumberService,
            InventoryPostingCoordinator postingCoordinator,
            TransactionFooterCalculator footerCalculator,
            IFirmContextService firmContext,
            IDocumentConversionService documentConversionService,
            IServiceProvider services)
        {
            // Each dependency is checked once at construction, so a missing registration throws
            // ArgumentNullException here rather than a NullReferenceException at first use.
            _stockEngine = stockEngine ?? throw new ArgumentNullException(nameof(stockEngine));
            _accountingEngine = accountingEngine ?? throw new ArgumentNullException(nameof(accountingEngine));
            _gstEngine = gstEngine ?? throw new ArgumentNullException(nameof(gstEngine));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _documentNumberService = documentNumberService ?? throw new ArgumentNullException(nameof(documentNumberService));
            _postingCoordinator = postingCoordinator ?? throw new ArgumentNullException(nameof(postingCoordinator));
            _footerCalculator = footerCalculator ?? throw new ArgumentNullException(nameof(footerCalculator));
            _firmContext = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
            _documentConversionService = documentConversionService ?? throw new ArgumentNullException(nameof(documentConversionService));
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// These helpers pass the document label straight to UserAuthorization, which decides
        /// whether to allow the action.
        /// </summary>
        private static void EnsureCanCreate(string documentLabel)
        {
            UserAuthorization.EnsureCanCreateTransactions(documentLabel);
        }

        private static void EnsureCanEdit(string documentLabel)
        {
            UserAuthorization.EnsureCanEditTransactions(documentLabel);
        }

        private static void EnsureCanDelete(string documentLabel)
        {
            UserAuthorization.EnsureCanDeleteTransactions(documentLabel);
        }

        /// <summary>
        /// Saving is gated by the create permission, not the edit permission, so any caller using
        /// this check needs create rights whatever the document's state.
        /// </summary>
        private static void EnsureCanSave(string documentLabel)
        {
            EnsureCanCreate(documentLabel);
        }

        /// <summary>
        /// Builds an Open challan from the DTO without touching the database; the caller supplies
        /// the inter-state flag and financial year, and the flag decides how ComputeGST splits tax.
        /// </summary>
        private PurchaseChallan BuildPurchaseChallanEntity(PurchaseChallanDto dto, bool isInterState, int financialYearId)
        {
            var challan = new PurchaseChallan
            {
                ChallanDate = dto.ChallanDate,
                PartyId = dto.PartyId,
                DocumentSeriesId = dto.DocumentSeriesId,
                Remarks = dto.Remarks,
                FinancialYearId = financialYearId,
                IsInterState = isInterState,
                Status = ChallanStatus.Open,
                Items = new List<PurchaseChallanItem>()
            };

            // SubTotal gathers gross Qty × Rate, Discount gathers line discounts and GSTAmount
            // gathers line tax, so NetTotal equals the sum of every line's Amount.
            decimal subTotal = 0, totalDisc = 0, totalGst = 0;
            foreach (var itemDto in dto.Items)
            {
                // Gross value uses Qty only, so FreeQty adds nothing to value or tax.
                decimal lineAmount = itemDto.Qty * itemDto.Rate;
                // All four DTO discounts go into one computed discount, which is stored on the
                // line beside the raw inputs and subtracted to give the taxable base.
                decimal lineDiscount = ComputeLineDiscount(
                    itemDto.Qty, itemDto.Rate,
                    itemDto.Discount1, itemDto.Discount2,
                    itemDto.Discount3, itemDto.Discount4);
                decimal taxableAmount = lineAmount - lineDiscount;
                // Worked example: Qty 10 at Rate 50 gives 500. A computed discount of 25 leaves
                // 475 taxable, and if ComputeGST returns TotalTax T, the line Amount is 475 + T.
                GSTResult gst = _gstEngine.ComputeGST(taxableAmount, itemDto.GSTRate, isInterState);

                // Line values come from the DTO, except for the computed discount, GST amount,
                // Amount, normalized conversion factor, pending/converted counters and scheme
                // fallbacks.
                challan.Items.Add(new PurchaseChallanItem
                {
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
                    Amount = taxableAmount + gst.TotalTax,
                    Mrp = itemDto.Mrp,
                    PurchaseRate = itemDto.PurchaseRate,
                    EffectivePurchaseRate = itemDto.EffectivePurchaseRate,
                    NetPurchaseRate = itemDto.NetPurchaseRate,
                    SaleRate1 = itemDto.SaleRate1,
                    SaleRate2 = itemDto.SaleRate2,
                    SaleRate3 = itemDto.SaleRate3,
                    SaleRate4 = itemDto.SaleRate4,
                    PendingQty = itemDto.Qty,
                    ConvertedQty = 0,
                    SchemeQty = itemDto.SchemeQty > 0 ? itemDto.SchemeQty : (itemDto.FreeQty > 0 ? itemDto.Qty : 0),
                    SchemeFreeQty = itemDto.SchemeFreeQty > 0 ? itemDto.SchemeFreeQty : itemDto.FreeQty,
                    SchemeApplicationMode = itemDto.SchemeApplicationMode,
                    IsSchemeClaim = itemDto.IsSchemeClaim,
                    SchemeDiscountAmount = itemDto.SchemeDiscountAmount
                });

                subTotal += lineAmount;
                totalDisc += lineDiscount;
                totalGst += gst.TotalTax;
            }

            challan.SubTotal = subTotal;
            challan.Discount = totalDisc;
            challan.GSTAmount = totalGst;
            challan.NetTotal = subTotal - totalDisc + totalGst;
            // ItemCount is stamped on the header from the product-line count, with ProductId
            // passed as the key to count by.
            TransactionLineItemCountHelper.StampHeader(challan,
                TransactionLineItemCountHelper.CountProductLines(challan.Items, i => i.ProductId));
            return challan;
        }

        /// <summary>
        /// Copies header fields and computed totals from a freshly built challan onto an existing
        /// one. FinancialYearId, Status and Items are left alone, and ModifiedDate is set from
        /// local time.
        /// </summary>
        private static void MapPurchaseChallanHeader(PurchaseChallan target, PurchaseChallan source)
        {
            target.ChallanDate = source.ChallanDate;
            target.PartyId = source.PartyId;
            target.DocumentSeriesId = source.DocumentSeriesId;
            target.Remarks = source.Remarks;
            target.SubTotal = source.SubTotal;
            target.Discount = source.Discount;
            target.GSTAmount = source.GSTAmount;
            target.NetTotal = source.NetTotal;
            target.IsInterState = source.IsInterState;
            target.ModifiedDate = DateTime.Now;
            target.ItemCount = source.ItemCount;
        }

        /// <summary>
        /// Mirrors the purchase builder, but line pricing comes from ReturnPricingService, where
        /// the third discount is a lump sum rather than a percentage.
        /// </summary>
        private SalesReturnChallan BuildSalesReturnChallanEntity(
            SalesReturnChallanDto dto,
            bool isInterState,
            int financialYearId)
        {
            var challan = new SalesReturnChallan
            {
                ChallanDate = dto.ChallanDate,
                PartyId = dto.PartyId,
                SalesmanId = dto.SalesmanId,
                DocumentSeriesId = dto.DocumentSeriesId,
                Reason = dto.Reason,
                Remarks = dto.Remarks,
                FinancialYearId = financialYearId,
                IsInterState = isInterState,
                Status = ChallanStatus.Open,
                Items = new List<SalesReturnChallanItem>()
            };

            decimal subTotal = 0, totalDisc = 0, totalGst = 0;
            foreach (var itemDto in dto.Items)
            {
                // The DTO holds the scheme mode as a number, and it is cast to the enum so the
                // lump-discount resolver can branch on it.
                var sm = (SchemeApplicationMode)itemDto.SchemeApplicationMode;
                // The scheme mode and scheme discount amount can change the lump sum actually
                // applied. That effective value drives pricing, while the raw Disc3 is still what
                // gets stored in Discount3.
                decimal effLumpD3 = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                    itemDto.Disc3, sm, itemDto.SchemeDiscountAmount);

                var pricing = ReturnPricingService.Calculate(new ReturnPricingInput
                {
                    ReturnQty = itemDto.Qty,
                    Rate = itemDto.Rate,
                    Disc1Percent = itemDto.Disc1,
                    Disc2Percent = itemDto.Disc2,
                    Disc3LumpSum = effLumpD3,
                    Disc4Percent = itemDto.Disc4
                });

                // Tax is computed on the taxable amount that pricing returns, not on Qty × Rate.
                GSTResult gst = _gstEngine.ComputeGST(pricing.TaxableAmount, itemDto.GSTRate, isInterState);

                challan.Items.Add(new SalesReturnChallanItem
                {
                    ProductId = itemDto.ProductId,
                    BatchNo = itemDto.BatchNo,
                    ExpiryDate = itemDto.ExpiryDate,
                    Qty = itemDto.Qty,
                    FreeQty = itemDto.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(itemDto.ConversionFactor),
                    Rate = itemDto.Rate,
                    Discount1 = itemDto.Disc1,
                    Discount2 = itemDto.Disc2,
                    Discount3 = itemDto.Disc3,
                    Discount4 = itemDto.Disc4,
                    SchemeQty = itemDto.SchemeSaleQty,
                    SchemeFreeQty = itemDto.SchemeFreeQty,
                    SchemeApplicationMode = itemDto.SchemeApplicationMode,
                    IsSchemeClaim = itemDto.IsSchemeClaim,
                    SchemeDiscountAmount = itemDto.SchemeDiscountAmount,
                    SchemeDespatchFreeQty = itemDto.SchemeDespatchFreeQty,
                    ClaimFreeQty = itemDto.ClaimFreeQty,
                    Discount = pricing.TotalDiscount,
                    GSTRate = itemDto.GSTRate,
                    GSTAmount = gst.TotalTax,
                    Amount = pricing.TaxableAmount + gst.TotalTax,
                    Mrp = itemDto.Mrp,
                    ReturnDisposition = itemDto.ReturnDisposition,
                    PendingQty = itemDto.Qty,
                    ConvertedQty = 0
                });

                // SubTotal is rebuilt as taxable plus discount instead of Qty × Rate, so it
                // matches whatever gross the pricing service used. For example, taxable 450 with
                // discount 50 adds 500, and NetTotal then reduces to taxable plus tax.
                subTotal += pricing.TaxableAmount + pricing.TotalDiscount;
                totalDisc += pricing.TotalDiscount;
                totalGst += gst.TotalTax;
            }

            challan.SubTotal = subTotal;
            challan.Discount = totalDisc;
            challan.GSTAmount = totalGst;
            challan.NetTotal = subTotal - totalDisc + totalGst;
            TransactionLineItemCountHelper.StampHeader(challan,
                TransactionLineItemCountHelper.CountProductLines(challan.Items, i => i.ProductId));
            return challan;
        }

        /// <summary>
        /// Same as the purchase header mapper, plus SalesmanId and Reason. Status, FinancialYearId
        /// and Items are again left untouched.
        /// </summary>
        private static void MapSalesReturnChallanHeader(SalesReturnChallan target, SalesReturnChallan source)
        {
            target.ChallanDate = source.ChallanDate;
            target.PartyId = source.PartyId;
            target.SalesmanId = source.SalesmanId;
            target.DocumentSeriesId = source.DocumentSeriesId;
            target.Reason = source.Reason;
            target.Remarks = source.Remarks;
            target.SubTotal = source.SubTotal;
            target.Discount = source.Discount;
            target.GSTAmount = source.GSTAmount;
            target.NetTotal = source.NetTotal;
            target.IsInterState = source.IsInterState;
            target.ModifiedDate = DateTime.Now;
            target.ItemCount = source.ItemCount;
        }

        /// <summary>
        /// Adds one pool row per line whose disposition is ReturnToSupplier. Because it reads
        /// challan.Id and each item.Id, those keys must already be generated when this is called.
        /// </summary>
        private async Task AddReturnChallanPoolEntriesAsync(
            YearDbContext context,
            SalesReturnChallan challan,
            int partyId)
        {
            // A null Items collection is treated as empty, so a challan without lines adds
            // nothing.
            List<SalesReturnChallanItem> poolRows = (challan.Items ?? new List<SalesReturnChallanItem>())
                .Where(i => i.ReturnDisposition == SalesReturnDisposition.ReturnToSupplier)
                .ToList();

            // When no line qualifies, the method returns without calling SaveChangesAsync.
            if (poolRows.Count == 0)
            {
                return;
            }

            foreach (var item in poolRows)
            {
                // Each pool row copies product, batch, expiry, quantity and rate from its challan
                // line. A null batch becomes an empty string, and Status starts at 0.
                context.SupplierReturnPoolEntries.Add(new SupplierReturnPoolEntry
                {
                    SalesReturnChallanId = challan.Id,
                    SalesReturnChallanItemId = item.Id,
                    PartyId = partyId,
                    ProductId = item.ProductId,
                    BatchNo = item.BatchNo ?? string.Empty,
                    ExpiryDate = item.ExpiryDate,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    Status = 0,
                    CreatedDate = DateTime.Now
                });
            }

            // This method commits its own additions, so anything else already pending on the same
            // context is saved as well.
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Deletes every pool row linked to the challan id and saves only when at least one row was
        /// found.
        /// </summary>
        private async Task RemoveReturnChallanPoolEntriesAsync(YearDbContext context, int challanId)
        {
            var poolEntries = await context.SupplierReturnPoolEntries
                .Where(e => e.SalesReturnChallanId == challanId)
                .ToListAsync();

            if (poolEntries.Count == 0)
            {
                return;
            }

            context.SupplierReturnPoolEntries.RemoveRange(poolEntries);
            await context.SaveChangesAsync();
        }

        /// <inheritdoc />
        public Task ApplySalesInvoiceCreditAdjustmentsAsync(
            int salesInvoiceId,
            IReadOnlyList<SalesInvoiceCreditAdjustmentDto> adjustments)
        {
            // The public entry points delegate to private savers, each of which replaces the
            // invoice's existing adjustment set rather than adding to it.
            return SaveSalesInvoiceCreditAdjustmentsAsync(salesInvoiceId, adjustments);
        }

        /// <inheritdoc />
        public Task ApplyPurchaseInvoiceCreditAdjustmentsAsync(
            int purchaseInvoiceId,
            IReadOnlyList<PurchaseInvoiceCreditAdjustmentDto> adjustments)
        {
            return SavePurchaseInvoiceCreditAdjustmentsAsync(purchaseInvoiceId, adjustments);
        }

        /// <inheritdoc />
        public Task ApplyPurchaseInvoiceDebitAdjustmentsAsync(
            int purchaseInvoiceId,
            IReadOnlyList<PurchaseInvoiceDebitAdjustmentDto> adjustments)
        {
            return SavePurchaseInvoiceDebitAdjustmentsAsync(purchaseInvoiceId, adjustments);
        }

        /// <summary>
        /// Replaces every credit note adjustment on a sales invoice and sets
        /// AppliedCreditNoteAmount to the sum of the positive new amounts.
        /// </summary>
        private async Task SaveSalesInvoiceCreditAdjustmentsAsync(
            int salesInvoiceId,
            IReadOnlyList<SalesInvoiceCreditAdjustmentDto> adjustments)
        {
            using var context = _databaseManager.GetActiveYearContext();
            var existing = await context.SalesInvoiceCreditAdjustments
                .Where(a => a.SalesInvoiceId == salesInvoiceId)
                .ToListAsync();
            // The deletion is committed on its own before the new rows are added, so if a later
            // step throws, the invoice is left with no adjustment rows.
            if (existing.Count > 0)
            {
                context.SalesInvoiceCreditAdjustments.RemoveRange(existing);
                await context.SaveChangesAsync();
            }

            // A null or empty list just clears the adjustments, and it also resets
            // AppliedCreditNoteAmount to 0 if the invoice exists.
            if (adjustments == null || adjustments.Count == 0)
            {
                var emptyInvoice = await context.SalesInvoices.FirstOrDefaultAsync(si => si.Id == salesInvoiceId);
                if (emptyInvoice != null)
                {
                    emptyInvoice.AppliedCreditNoteAmount = 0;
                    await context.SaveChangesAsync();
                }
                return;
            }

            // Zero and negative amounts are skipped. For example, inputs of 300, 0 and 200 store
            // two rows, and the applied amount becomes 500.
            foreach (var adjustment in adjustments.Where(a => a.AdjustedAmount > 0))
            {
                context.SalesInvoiceCreditAdjustments.Add(new SalesInvoiceCreditAdjustment
                {
                    SalesInvoiceId = salesInvoiceId,
                    CreditNoteId = adjustment.CreditNoteId,
                    CreditNoteNo = adjustment.CreditNoteNo,
                    CreditNoteDate = adjustment.CreditNoteDate,
                    AdjustedAmount = adjustment.AdjustedAmount
                });
            }

            // The same positive-only filter is used for the total, so the header always agrees
            // with the stored rows.
            var totalAdjustment = adjustments.Where(a => a.AdjustedAmount > 0).Sum(a => a.AdjustedAmount);
            // If no invoice has this id, the adjustment rows are still added and saved, but no
            // header is updated.
            var invoice = await context.SalesInvoices.FirstOrDefaultAsync(si => si.Id == salesInvoiceId);
            if (invoice != null)
            {
                invoice.AppliedCreditNoteAmount = totalAdjustment;
            }

            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Same replace, filter and total steps as the sales version, applied to purchase invoice
        /// credit adjustments and the purchase invoice's AppliedCreditNoteAmount.
        /// </summary>
        private async Task SavePurchaseInvoiceCreditAdjustmentsAsync(
            int purchaseInvoiceId,
            IReadOnlyList<PurchaseInvoiceCreditAdjustmentDto> adjustments)
        {
            using var context = _databaseManager.GetActiveYearContext();
            var existing = await context.PurchaseInvoiceCreditAdjustments
                .Where(a => a.PurchaseInvoiceId == purchaseInvoiceId)
                .ToListAsync();
            // The removal is saved at once, just as on the sales side, before any new rows are
            // added.
            if (existing.Count > 0)
            {
                context.PurchaseInvoiceCreditAdjustments.RemoveRange(existing);
                await context.SaveChangesAsync();
            }

            // With nothing to apply, only the applied credit amount is reset. The debit note
            // amount on the same invoice is left untouched.
            if (adjustments == null || adjustments.Count == 0)
            {
                var emptyInvoice = await context.PurchaseInvoices.FirstOrDefaultAsync(pi => pi.Id == purchaseInvoiceId);
                if (emptyInvoice != null)
                {
                    emptyInvoice.AppliedCreditNoteAmount = 0;
                    await context.SaveChangesAsync();
                }
                return;
            }

            foreach (var adjustment in adjustments.Where(a => a.AdjustedAmount > 0))
            {
                context.PurchaseInvoiceCreditAdjustments.Add(new PurchaseInvoiceCreditAdjustment
                {
                    PurchaseInvoiceId = purchaseInvoiceId,
                    CreditNoteId = adjustment.CreditNoteId,
                    CreditNoteNo = adjustment.CreditNoteNo,
                    CreditNoteDate = adjustment.CreditNoteDate,
                    AdjustedAmount = adjustment.AdjustedAmount
                });
            }

            // Only positive amounts are totalled. Inputs of 120 and -20, for example, store one
            // row and set the credit total to 120.
            var totalCredit = adjustments.Where(a => a.AdjustedAmount > 0).Sum(a => a.AdjustedAmount);
            var invoice = await context.PurchaseInvoices.FirstOrDefaultAsync(pi => pi.Id == purchaseInvoiceId);
            if (invoice != null)
            {
                invoice.AppliedCreditNoteAmount = totalCredit;
            }

            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Same replace pattern for debit notes, and only AppliedDebitNoteAmount is written, so the
        /// credit side of the purchase invoice is unaffected.
        /// </summary>
        private async Task SavePurchaseInvoiceDebitAdjustmentsAsync(
            int purchaseInvoiceId,
            IReadOnlyList<PurchaseInvoiceDebitAdjustmentDto> adjustments)
        {
            using var context = _databaseManager.GetActiveYearContext();
            var existing = await context.PurchaseInvoiceDebitAdjustments
                .Where(a => a.PurchaseInvoiceId == purchaseInvoiceId)
                .ToListAsync();
            // Existing debit rows for this invoice are removed and committed before the list is
            // inspected, so passing null also wipes them.
            if (existing.Count > 0)
            {
                context.PurchaseInvoiceDebitAdjustments.RemoveRange(existing);
                await context.SaveChangesAsync();
            }

            if (adjustments == null || adjustments.Count == 0)
            {
                var emptyInvoice = await context.PurchaseInvoices.FirstOrDefaultAsync(pi => pi.Id == purchaseInvoiceId);
                if (emptyInvoice != null)
                {
                    emptyInvoice.AppliedDebitNoteAmount = 0;
                    await context.SaveChangesAsync();
                }
                return;
            }

            // Each stored row keeps the debit note id, number and date together with the amount
            // adjusted against this invoice.
            foreach (var adjustment in adjustments.Where(a => a.AdjustedAmount > 0))
            {
                context.PurchaseInvoiceDebitAdjustments.Add(new PurchaseInvoiceDebitAdjustment
                {
                    PurchaseInvoiceId = purchaseInvoiceId,
                    DebitNoteId = adjustment.DebitNoteId,
                    DebitNoteNo = adjustment.DebitNoteNo,
                    DebitNoteDate = adjustment.DebitNoteDate,
                    AdjustedAmount = adjustment.AdjustedAmount
                });
            }

            // Positive amounts of 80 and 70, for example, give AppliedDebitNoteAmount 150, and a
            // missing invoice still leaves the rows saved.
            var totalDebit = adjustments.Where(a => a.AdjustedAmount > 0).Sum(a => a.AdjustedAmount);
            var invoice = await context.PurchaseInvoices.FirstOrDefaultAsync(pi => pi.Id == purchaseInvoiceId);
            if (invoice != null)
            {
                invoice.AppliedDebitNoteAmount = totalDebit;
            }

            await context.SaveChangesAsync();
        }
    }
}
