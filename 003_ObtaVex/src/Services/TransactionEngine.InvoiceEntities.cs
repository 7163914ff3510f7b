/*
 * Turns invoice DTOs into entities and prepares stock movements for the transaction engine's
 * invoice flows. Sales, purchase, sales-return and purchase-return lines are filtered and their
 * quantities converted to primary units. Each movement is wrapped in a closure that calls the
 * stock engine, and most builders return matching apply and undo lists for the caller to run later
 * or reverse. The entity builders compute each line's discount, taxable amount and GST and keep
 * running totals. Footer calculation then turns those totals into header totals, levy lines and
 * payment lines, and ledger postings can be removed for a voucher type and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Data;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services
{
    public partial class TransactionEngine : ITransactionEngine
    {
        /// <summary>
        /// Nothing touches stock here; the caller decides when to invoke the delegates. Every apply
        /// entry is added together with its undo entry, so both lists have the same count and
        /// entries at the same position reverse each other.
        /// </summary>
        private (List<System.Func<Task>> Apply, List<System.Func<Task>> Undo) BuildSalesInvoiceStockActionPairs(
            IEnumerable<SalesInvoiceItemDto> items,
            bool applyStockEffect)
        {
            var apply = new List<System.Func<Task>>();
            var undo = new List<System.Func<Task>>();
            // With the stock effect off, two empty lists come back rather than null, so callers
            // can iterate them without checks.
            if (!applyStockEffect)
                return (apply, undo);

            // Return lines, and lines with a non-blank SourceChallanNo, are skipped by
            // SalesInvoiceItemNeedsStockOutward, so they produce no reduction.
            foreach (var item in items.Where(SalesInvoiceItemNeedsStockOutward))
            {
                // A line with no batch gets no stock action at all, including no scheme despatch
                // free reduction.
                if (string.IsNullOrEmpty(item.BatchNo)) continue;

                // Values are copied into locals before the lambdas capture them, so each delegate
                // acts on the figures read now, even if the DTO changes before it runs.
                int invoiceStockProdId = item.ProductId;
                string invoiceStockBatch = item.BatchNo;
                // Qty and FreeQty both go through ToPrimary with the same line conversion factor.
                decimal primaryQty = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                decimal primaryFree = ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor);
                // The undo call receives exactly the same product, batch and quantities as the
                // reduction, so running it restores what the apply took out.
                apply.Add(() => _stockEngine.ReduceStockAsync(invoiceStockProdId, invoiceStockBatch, primaryQty, primaryFree));
                undo.Add(() => _stockEngine.RestoreStockFromSaleAsync(invoiceStockProdId, invoiceStockBatch, primaryQty, primaryFree));
                // Scheme despatch free quantity is a separate free-only movement, added only when
                // positive and placed after the line's main reduction in both lists.
                if (item.SchemeDespatchFreeQty > 0)
                {
                    decimal schemeDespatchFree = ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor);
                    apply.Add(() => _stockEngine.ReduceFreeStockOnlyAsync(invoiceStockProdId, invoiceStockBatch, schemeDespatchFree));
                    undo.Add(() => _stockEngine.RestoreFreeStockOnlyAsync(invoiceStockProdId, invoiceStockBatch, schemeDespatchFree));
                }
            }

            return (apply, undo);
        }


        /// <summary>
        /// The DTO and entity overloads apply the same rule and must stay identical, or new and
        /// stored lines would disagree about moving stock.
        /// </summary>
        private static bool SalesInvoiceItemNeedsStockOutward(SalesInvoiceItemDto item) =>
            !item.IsReturnLine && string.IsNullOrWhiteSpace(item.SourceChallanNo);

        private static bool SalesInvoiceItemNeedsStockOutward(SalesInvoiceItem item) =>
            !item.IsReturnLine && string.IsNullOrWhiteSpace(item.SourceChallanNo);

        /// <summary>
        /// ExpiryDateService returns null when every line is acceptable for documentDate; otherwise
        /// its first error message is thrown as an InvalidOperationException, which stops the save.
        /// </summary>
        private static void EnsureNoExpiredSalesBillingItems(
            IEnumerable<(int ProductId, string? BatchNo, DateTime? ExpiryDate)> lines,
            DateTime documentDate)
        {
            string? message = ExpiryDateService.GetFirstExpiredSalesBillingError(lines, documentDate);
            if (message != null)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Purchase lines have no return-line flag, so a blank SourceChallanNo is the only test;
        /// the entity overload below must match it.
        /// </summary>
        private static bool PurchaseInvoiceItemNeedsStockInward(PurchaseInvoiceItemDto item) =>
            string.IsNullOrWhiteSpace(item.SourceChallanNo);

        private static bool PurchaseInvoiceItemNeedsStockInward(PurchaseInvoiceItem item) =>
            string.IsNullOrWhiteSpace(item.SourceChallanNo);

        /// <summary>
        /// Only the apply list is kept; the undo list built alongside it is discarded.
        /// </summary>
        private List<System.Func<Task>> BuildPurchaseStockActions(IEnumerable<PurchaseInvoiceItemDto> items) =>
            BuildPurchaseStockActionPairs(items).Apply;

        private (List<System.Func<Task>> Apply, List<System.Func<Task>> Undo) BuildPurchaseStockActionPairs(
            IEnumerable<PurchaseInvoiceItemDto> items)
        {
            var apply = new List<System.Func<Task>>();
            var undo = new List<System.Func<Task>>();
            // Unlike the sales builders, purchase lines are not skipped when BatchNo is empty; the
            // batch value is passed to the stock engine as it is.
            foreach (var item in items.Where(PurchaseInvoiceItemNeedsStockInward))
            {
                // Stock engine operates in primary units — defensive conversion here is a no-op
                // when the UI has already normalized, but protects against direct engine usage.
                int pProdId = item.ProductId;
                string pBatch = item.BatchNo;
                System.DateTime? pExpiry = item.ExpiryDate;
                decimal pQty = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                decimal pFreeQty = ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor);
                decimal pRate = item.Rate;
                // Rates, discounts, MRP and sale rates are passed through without conversion; only
                // the quantities go through ToPrimary.
                decimal pDisc1 = item.Discount1, pDisc2 = item.Discount2, pDisc3 = item.Discount3, pDisc4 = item.Discount4;
                decimal pMrp = item.Mrp;
                decimal pSaleRate1 = item.SaleRate1, pSaleRate2 = item.SaleRate2, pSaleRate3 = item.SaleRate3, pSaleRate4 = item.SaleRate4;
                bool pIsRepl = item.IsReplacement;
                apply.Add(() => _stockEngine.ProcessPurchaseInwardAsync(
                    pProdId, pBatch, pExpiry, pQty, pFreeQty,
                    pRate, pDisc1, pDisc2, pDisc3, pDisc4, pMrp, pSaleRate1, pSaleRate2, pSaleRate3, pSaleRate4, pIsRepl));
                // Undoing an inward only takes the quantities back; the batch itself is kept.
                undo.Add(() => _stockEngine.RestoreStockFromPurchaseAsync(pProdId, pBatch, pQty, pFreeQty));
            }
            return (apply, undo);
        }

        private List<System.Func<Task>> BuildSalesReturnStockActions(IEnumerable<SalesReturnItemDto> items) =>
            BuildSalesReturnStockActionPairs(items).Apply;

        private (List<System.Func<Task>> Apply, List<System.Func<Task>> Undo) BuildSalesReturnStockActionPairs(
            IEnumerable<SalesReturnItemDto> items)
        {
            var apply = new List<System.Func<Task>>();
            var undo = new List<System.Func<Task>>();
            // Only returns marked Salable go back into stock; lines with any other disposition
            // produce no movement.
            foreach (var item in items.Where(i => i.ReturnDisposition == SalesReturnDisposition.Salable))
            {
                if (string.IsNullOrEmpty(item.BatchNo)) continue;

                int saleRetProdId = item.ProductId;
                string saleRetBatch = item.BatchNo!;
                decimal primaryQty = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                decimal primaryFree = ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor);
                // A sales return is the mirror of a sale: apply restores stock with
                // RestoreStockFromSaleAsync, and undo reduces it again with the same arguments.
                apply.Add(() => _stockEngine.RestoreStockFromSaleAsync(saleRetProdId, saleRetBatch, primaryQty, primaryFree));
                undo.Add(() => _stockEngine.ReduceStockAsync(saleRetProdId, saleRetBatch, primaryQty, primaryFree));

                // Scheme despatch free quantity is restored separately, and only when positive,
                // matching the extra reduction made on the sales invoice side.
                if (item.SchemeDespatchFreeQty > 0)
                {
                    decimal schemeDespatchFree = ProductUnitConversionService.ToPrimary(item.SchemeDespatchFreeQty, item.ConversionFactor);
                    apply.Add(() => _stockEngine.RestoreFreeStockOnlyAsync(saleRetProdId, saleRetBatch, schemeDespatchFree));
                    undo.Add(() => _stockEngine.ReduceFreeStockOnlyAsync(saleRetProdId, saleRetBatch, schemeDespatchFree));
                }
            }

            return (apply, undo);
        }

        /// <summary>
        /// Only an apply list is built, with no undo list. Each delegate calls
        /// RestoreStockFromPurchaseAsync, the same call that undoes a purchase inward, so a return
        /// takes its quantities out the same way.
        /// </summary>
        private List<System.Func<Task>> BuildPurchaseReturnStockActions(IEnumerable<PurchaseReturnItemDto> items)
        {
            var apply = new List<System.Func<Task>>();
            // Only genuine purchase return lines with no source challan number move stock here.
            foreach (var item in items.Where(i =>
                         i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn &&
                         string.IsNullOrWhiteSpace(i.SourceChallanNo)))
            {
                // Lines with no batch are skipped, as in the sales builders.
                if (string.IsNullOrEmpty(item.BatchNo)) continue;

                int prodId = item.ProductId;
                string batchNo = item.BatchNo!;
                decimal primaryQty = ProductUnitConversionService.ToPrimary(item.Qty, item.ConversionFactor);
                decimal primaryFree = ProductUnitConversionService.ToPrimary(item.FreeQty, item.ConversionFactor);
                apply.Add(() => _stockEngine.RestoreStockFromPurchaseAsync(prodId, batchNo, primaryQty, primaryFree));
            }

            return apply;
        }

        /// <summary>
        /// Postings are matched by both voucher type and voucher id. When none match, the method
        /// returns without calling SaveChangesAsync; otherwise the save also commits any other
        /// changes pending on the same context.
        /// </summary>
        private static async Task RemoveLedgerPostingsAsync(YearDbContext context, string voucherType, int voucherId)
        {
            var existing = await context.LedgerPostings
                .Where(p => p.VoucherType == voucherType && p.VoucherId == voucherId)
                .ToListAsync();
            if (existing.Count == 0) return;
            context.LedgerPostings.RemoveRange(existing);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// The master context is opened only to read the current financial year, and the using
        /// declaration disposes it when the method returns. That year's id is stamped on every item
        /// and passed to the footer totals.
        /// </summary>
        private PurchaseInvoice BuildPurchaseInvoiceEntity(PurchaseInvoiceDto dto, bool isInterState)
        {
            using var master = _databaseManager.GetMasterContext();
            var finYear = new FinancialYearService(master).CurrentYear;
            var rateSvc = new RateCalculationService();

            var invoice = new PurchaseInvoice
            {
                InvoiceDate = dto.InvoiceDate,
                IsInterState = isInterState,
                PartyId = dto.PartyId,
                DocumentSeriesId = dto.DocumentSeriesId,
                PartyBillNo = dto.PartyBillNo,
                PartyBillDate = dto.PartyBillDate,
                DueDate = dto.DueDate,
                OrderNo = dto.OrderNo,
                OrderDate = dto.OrderDate,
                Transport = dto.Transport,
                BillType = dto.BillType,
                Remarks = dto.Remarks,
                Items = new List<PurchaseInvoiceItem>()
            };

            decimal grossSub = 0;
            decimal lineDisc = 0;
            decimal lineGst = 0;

            foreach (var m in dto.Items)
            {
                // Gross line value before discounts, for example 10 × 25.50 = 255.00.
                var lineTotal = m.Qty * m.Rate;
                // CalculateEpr and CalculateTaxableAmount both take Discount3 before Discount1,
                // Discount2 and Discount4, so the two stay consistent with each other.
                var epr = TransactionDiscountService.CalculateEpr(m.Qty, m.Rate, m.Discount3, m.Discount1, m.Discount2, m.Discount4);
                // Replacement lines pass zero free quantity to CalculateNPR, so their free goods
                // do not enter the net purchase rate.
                var freeForNpr = m.IsReplacement ? 0m : m.FreeQty;
                var npr = rateSvc.CalculateNPR(epr, m.Rate, m.Qty, freeForNpr);
                var afterDiscount = TransactionDiscountService.CalculateTaxableAmount(m.Qty, m.Rate,
                    m.Discount3, m.Discount1, m.Discount2, m.Discount4);
                // The discount is gross minus taxable, rounded to 2 places; for example 255.00 −
                // 229.50 = 25.50. It is taken before the clamp below, so with a gross of 100 and a
                // taxable of −5 the discount is 105 while the taxable becomes 0.
                var discAmt = System.Math.Round(lineTotal - afterDiscount, 2);
                if (afterDiscount < 0) afterDiscount = 0;
                // GST is computed on the clamped taxable amount, so it is never negative, and
                // isInterState picks the split.
                var gr = _gstEngine.ComputeGST(afterDiscount, m.GSTRate, isInterState);

                // Amount is taxable plus tax, and PurchaseRate falls back to Rate when zero. With
                // no explicit scheme, SchemeQty defaults to Qty when there is free quantity and
                // SchemeFreeQty to FreeQty; for example Qty 10 and FreeQty 1 give 10 and 1.
                invoice.Items.Add(new PurchaseInvoiceItem
                {
                    FinancialYearId = finYear.Id,
                    ProductId = m.ProductId,
                    BatchNo = m.BatchNo,
                    ExpiryDate = m.ExpiryDate,
                    Qty = m.Qty,
                    FreeQty = m.FreeQty,
                    IsReplacement = m.IsReplacement,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(m.ConversionFactor),
                    Rate = m.Rate,
                    Discount1 = m.Discount1,
                    Discount2 = m.Discount2,
                    Discount3 = m.Discount3,
                    Discount4 = m.Discount4,
                    Discount = discAmt,
                    GSTRate = m.GSTRate,
                    GSTAmount = gr.TotalTax,
                    Amount = afterDiscount + gr.TotalTax,
                    Mrp = m.Mrp,
                    PurchaseRate = m.PurchaseRate > 0 ? m.PurchaseRate : m.Rate,
                    EffectivePurchaseRate = epr,
                    NetPurchaseRate = npr,
                    SaleRate1 = m.SaleRate1,
                    SaleRate2 = m.SaleRate2,
                    SaleRate3 = m.SaleRate3,
                    SaleRate4 = m.SaleRate4,
                    SchemeQty = m.SchemeQty > 0 ? m.SchemeQty : (m.FreeQty > 0 ? m.Qty : 0),
                    SchemeFreeQty = m.SchemeFreeQty > 0 ? m.SchemeFreeQty : m.FreeQty,
                    SchemeApplicationMode = m.SchemeApplicationMode,
                    IsSchemeClaim = m.IsSchemeClaim,
                    SchemeDiscountAmount = m.SchemeDiscountAmount
                });

                // Purchase totals are summed unsigned because purchase lines have no return flag.
                grossSub += lineTotal;
                lineDisc += discAmt;
                lineGst += gr.TotalTax;
            }

            // Footer totals are applied only after all items exist, and the product-line count is
            // stamped last from the finished item list.
            ApplyPurchaseFooterTotals(invoice, dto, grossSub, lineDisc, lineGst, isInterState, finYear.Id);
            TransactionLineItemCountHelper.StampHeader(
                invoice,
                TransactionLineItemCountHelper.CountProductLines(invoice.Items, i => i.ProductId));
            return invoice;
        }

        /// <summary>
        /// IsSpecialSale is forced false for retail sales, and the retail patient and doctor ids
        /// are kept only when the sale is retail. The ship-to GSTIN is upper-cased after
        /// normalization, and a null stays null. CreatedDate uses local time.
        /// </summary>
        private SalesInvoice BuildSalesInvoiceEntity(SalesInvoiceDto dto, bool isInterState)
        {
            var invoice = new SalesInvoice
            {
                InvoiceDate = dto.InvoiceDate,
                IsInterState = isInterState,
                PartyId = dto.PartyId,
                SalesmanId = dto.SalesmanId,
                DocumentSeriesId = dto.DocumentSeriesId,
                IsRetailSale = dto.IsRetailSale,
                IsSpecialSale = dto.IsSpecialSale && !dto.IsRetailSale,
                RetailPatientId = dto.IsRetailSale ? dto.RetailPatientId : null,
                RetailDoctorId = dto.IsRetailSale ? dto.RetailDoctorId : null,
                PatientCode = NormalizeOptional(dto.PatientCode),
                PatientName = NormalizeOptional(dto.PatientName),
                PatientMobile = NormalizeOptional(dto.PatientMobile),
                PatientEmail = NormalizeOptional(dto.PatientEmail),
                PatientPlace = NormalizeOptional(dto.PatientPlace),
                DoctorName = NormalizeOptional(dto.DoctorName),
                Transport = dto.Transport,
                DispatchThrough = dto.DispatchThrough,
                ShipToPartyId = dto.ShipToPartyId,
                ShipToName = NormalizeOptional(dto.ShipToName),
                ShipToAddress = NormalizeOptional(dto.ShipToAddress),
                ShipToGstin = NormalizeOptional(dto.ShipToGstin)?.ToUpperInvariant(),
                ShipToPlace = NormalizeOptional(dto.ShipToPlace),
                ChallanNo = dto.ChallanNo,
                ChallanDate = dto.ChallanDate,
                OrderNo = dto.OrderNo,
                OrderDate = dto.OrderDate,
                DueDate = dto.DueDate,
                BillType = dto.BillType,
                Remarks = dto.Remarks,
                CreatedDate = System.DateTime.Now,
                Items = new List<SalesInvoiceItem>()
            };

            decimal grossSub = 0;
            decimal lineDisc = 0;
            decimal lineGst = 0;

            foreach (var m in dto.Items)
            {
                var lineTotal = m.Qty * m.Rate;
                // The DTO stores the scheme mode as a number; it is cast to the enum only to
                // resolve the discount.
                var lineMode = (SchemeApplicationMode)m.SchemeApplicationMode;
                // The resolved lump discount is used in the calculations in place of Discount3,
                // but the stored Discount3 keeps the raw DTO value.
                decimal effDisc = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                    m.Discount3,
                    lineMode,
                    m.SchemeDiscountAmount);
                decimal discAmt;
                decimal taxable;
                decimal gstAmt;
                decimal amount;

                // Retail lines are priced tax-inclusive and isInterState is not consulted.
                // lineTotal is replaced with the taxable gross, so the footer receives
                // tax-exclusive figures.
                if (dto.IsRetailSale)
                {
                    TaxInclusiveLineAmounts incl = TaxInclusivePricingService.Calculate(
                        m.Qty,
                        m.Rate,
                        effDisc,
                        m.Discount1,
                        m.Discount2,
                        m.GSTRate,
                        m.Discount4);
                    lineTotal = incl.TaxableGross;
                    discAmt = incl.TaxableDiscount;
                    taxable = incl.TaxableAmount;
                    gstAmt = incl.GstAmount;
                    amount = incl.InclusiveNetAmount;
                }
                else
                {
                    // Wholesale lines subtract the discount from gross and add GST on top; unlike
                    // the purchase path, the taxable amount is not clamped at zero.
                    discAmt = ComputeLineDiscount(m.Qty, m.Rate, m.Discount1, m.Discount2, effDisc, m.Discount4);
                    taxable = lineTotal - discAmt;
                    var gr = _gstEngine.ComputeGST(taxable, m.GSTRate, isInterState);
                    gstAmt = gr.TotalTax;
                    amount = taxable + gstAmt;
                }

                // Return lines are stored with positive amounts but subtract from the header
                // totals; for example a 200.00 sale line and a 50.00 return line give a grossSub
                // of 150.00.
                var sign = m.IsReturnLine ? -1m : 1m;

                // The purchase-rate fields are copied from the DTO rather than recomputed, unlike
                // the purchase builder, and no FinancialYearId is set on these items here.
                invoice.Items.Add(new SalesInvoiceItem
                {
                    ProductId = m.ProductId,
                    BatchNo = m.BatchNo,
                    ExpiryDate = m.ExpiryDate,
                    Qty = m.Qty,
                    FreeQty = m.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(m.ConversionFactor),
                    Rate = m.Rate,
                    Discount1 = m.Discount1,
                    Discount2 = m.Discount2,
                    Discount3 = m.Discount3,
                    Discount4 = m.Discount4,
                    Discount = discAmt,
                    GSTRate = m.GSTRate,
                    GSTAmount = gstAmt,
                    Amount = amount,
                    Mrp = m.Mrp,
                    PurchaseRate = m.PurchaseRate,
                    EffectivePurchaseRate = m.EffectivePurchaseRate,
                    NetPurchaseRate = m.NetPurchaseRate,
                    SaleRate1 = m.SaleRate1,
                    SaleRate2 = m.SaleRate2,
                    SaleRate3 = m.SaleRate3,
                    SaleRate4 = m.SaleRate4,
                    Ptr = m.Ptr,
                    SourceItemId = m.SourceItemId,
                    SourceDocumentId = m.SourceDocumentId,
                    SourceChallanNo = m.SourceChallanNo,
                    SourceChallanDate = m.SourceChallanDate,
                    IsReturnLine = m.IsReturnLine,
                    SchemeQty = m.SchemeQty,
                    SchemeFreeQty = m.SchemeFreeQty,
                    SchemeApplicationMode = m.SchemeApplicationMode,
                    IsSchemeClaim = m.IsSchemeClaim,
                    SchemeDiscountAmount = m.SchemeDiscountAmount,
                    ClaimFreeQty = m.ClaimFreeQty,
                    SchemeDespatchFreeQty = m.SchemeDespatchFreeQty
                });

                grossSub += sign * lineTotal;
                lineDisc += sign * discAmt;
                lineGst += sign * gstAmt;
            }

            // The financial year is read only after the line loop; here it feeds only the footer's
            // levy and payment lines.
            using var master = _databaseManager.GetMasterContext();
            var finYear = new FinancialYearService(master).CurrentYear;
            ApplySalesFooterTotals(invoice, dto, grossSub, lineDisc, lineGst, isInterState, finYear.Id);
            TransactionLineItemCountHelper.StampHeader(
                invoice,
                TransactionLineItemCountHelper.CountProductLines(invoice.Items, i => i.ProductId));
            return invoice;
        }

        private void ApplySalesFooterTotals(
            SalesInvoice invoice,
            SalesInvoiceDto dto,
            decimal grossSubTotal,
            decimal lineDiscount,
            decimal lineGst,
            bool isInterState,
            int financialYearId)
        {
            // The Sales levy scope selects which levy rules CalculateFooterTotals applies to
            // dto.LevyLines alongside the footer amounts.
            FooterCalculationResult footer = CalculateFooterTotals(
                grossSubTotal,
                lineDiscount,
                lineGst,
                isInterState,
                LevyDocumentScope.Sales,
                dto.LevyLines,
                dto.FooterDiscount,
                dto.OtherCharges,
                dto.OtherChargesGst,
                dto.TcsTds,
                dto.Adjustment);

            // Header fields come from the footer result, not the raw inputs; for example Discount
            // is the footer's total discount rather than lineDiscount.
            invoice.SubTotal = footer.SubTotal;
            invoice.Discount = footer.TotalDiscount;
            invoice.GSTAmount = footer.TotalGst;
            invoice.FooterDiscount = footer.FooterDiscount;
            invoice.OtherCharges = footer.OtherCharges;
            invoice.OtherChargesGst = footer.OtherChargesGst;
            invoice.TcsTds = footer.TcsTds;
            invoice.Adjustment = footer.Adjustment;
            invoice.RoundingAmount = footer.RoundingAmount;
            invoice.NetTotal = footer.NetTotal;
            // Levy lines are rebuilt from the footer result and each is stamped with the financial
            // year.
            invoice.LevyLines = footer.LevyLines
                .Select(line => new SalesInvoiceLevyLine
                {
                    FinancialYearId = financialYearId,
                    LevyTypeId = line.LevyTypeId,
                    LevyCode = line.LevyCode,
                    LevyName = line.LevyName,
                    Effect = line.Effect,
                    Sign = line.Sign,
                    CalculationMode = line.CalculationMode,
                    Amount = line.Amount,
                    GstRate = line.GstRate,
                    GstAmount = line.GstAmount,
                    LineTotal = line.LineTotal,
                    DisplayOrder = line.DisplayOrder
                })
                .ToList();
            invoice.PaymentLines = MapSalesPaymentLines(dto.PaymentLines, financialYearId);
        }

        /// <summary>
        /// Null or empty input gives a new empty list. A line is kept only with a positive PartyId
        /// and either a positive amount or a pending slot, so zero-amount pending slots survive. A
        /// blank label becomes "Pay n" with a 1-based number, so SlotIndex 0 gives "Pay 1".
        /// </summary>
        private static List<SalesInvoicePaymentLine> MapSalesPaymentLines(
            List<RetailPaymentLineDto>? paymentLines,
            int financialYearId)
        {
            if (paymentLines == null || paymentLines.Count == 0)
                return new List<SalesInvoicePaymentLine>();

            return paymentLines
                .Where(l => l.PartyId > 0 && (l.Amount > 0m || l.IsPendingSlot))
                .Select(l => new SalesInvoicePaymentLine
                {
                    FinancialYearId = financialYearId,
                    SlotIndex = l.SlotIndex,
                    Label = string.IsNullOrWhiteSpace(l.Label) ? $"Pay {l.SlotIndex + 1}" : l.Label.Trim(),
                    PartyId = l.PartyId,
                    Amount = System.Math.Round(l.Amount, 2, System.MidpointRounding.AwayFromZero),
                    IsPendingSlot = l.IsPendingSlot
                })
                .ToList();
        }

        /// <summary>
        /// This applies the same filter, label and rounding rules as MapSalesPaymentLines, only
        /// producing credit note lines; the two should change together.
        /// </summary>
        private static List<CreditNotePaymentLine> MapCreditNotePaymentLines(
            List<RetailPaymentLineDto>? paymentLines,
            int financialYearId)
        {
            if (paymentLines == null || paymentLines.Count == 0)
                return new List<CreditNotePaymentLine>();

            return paymentLines
                .Where(l => l.PartyId > 0 && (l.Amount > 0m || l.IsPendingSlot))
                .Select(l => new CreditNotePaymentLine
                {
                    FinancialYearId = financialYearId,
                    SlotIndex = l.SlotIndex,
                    Label = string.IsNullOrWhiteSpace(l.Label) ? $"Pay {l.SlotIndex + 1}" : l.Label.Trim(),
                    PartyId = l.PartyId,
                    Amount = System.Math.Round(l.Amount, 2, System.MidpointRounding.AwayFromZero),
                    IsPendingSlot = l.IsPendingSlot
                })
                .ToList();
        }
    }
}
