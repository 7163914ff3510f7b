/*
 * Builds a GSTR-3B summary for an inclusive date range from sales, purchase, note and
 * expense-voucher records in the active-year database, using party GST details from the master
 * database. Each document's GST goes either wholly to IGST or half to CGST and half to SGST,
 * depending on whether its party counts as inter-state. Outward totals come from sales net of
 * notes, input tax credit from purchases and inward notes, and reverse-charge totals from RCM
 * expense vouchers. The local helpers at the end update the running totals declared in the method
 * body and read the shared party lookup.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class GSTEngine : IGSTEngine
    {
        public async Task<GSTR3BData> GenerateGSTR3BAsync(DateTime fromDate, DateTime toDate)
        {
            // Throws before any database work, so callers built without a database manager fail
            // immediately.
            if (_dbManager == null)
                throw new InvalidOperationException("Database manager is required for GSTR report generation. Use the constructor that accepts IDatabaseManager.");
            // Two contexts are needed because documents are read from the active-year database and
            // parties from the master database; both are disposed when the method returns.
            using var db = _dbManager.GetActiveYearContext();
            using var masterDb = _dbManager.GetMasterContext();
            var result = new GSTR3BData { FromDate = fromDate, ToDate = toDate };

            var firmGstin = GetFirmGstin();
            // If there is no firm context or no active firm, firmStateId is null, and every party
            // without a GSTIN is then treated as intra-state.
            var firmStateId = _firmContext?.GetActiveFirm()?.StateId;

            var partyRows = await masterDb.Parties
                .Select(p => new { p.Id, p.GSTIN, p.GstStatus, p.StateId }).ToListAsync();
            // All parties are loaded once and keyed by Id, so each document's party check is a
            // dictionary lookup instead of a query.
            var partyLookup = partyRows.ToDictionary(p => p.Id);

            var salesInvoices = await db.SalesInvoices.AsNoTracking()
                .Include(si => si.Items)
                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate)
                .ToListAsync();
            // Called before the totals loop, so whatever it does to salesInvoices is reflected in
            // every outward figure.
            ExcludeStockOnlySales(db, salesInvoices);

            // ── Outward supplies from invoices ──
            decimal outwardTaxable = 0, outwardIGST = 0, outwardCGST = 0, outwardSGST = 0;
            foreach (var inv in salesInvoices)
            {
                var taxable = InvoiceGstTaxable(inv);
                outwardTaxable += taxable;

                // An unknown PartyId leaves party null, which the next expression treats as
                // intra-state.
                partyLookup.TryGetValue(inv.PartyId, out var party);
                // This is the same rule as PartyIsInterState. For example, a party with no GSTIN,
                // StateId 27 and firm state 29 is inter-state, so its GST goes to IGST.
                bool isInterState = party == null || string.IsNullOrWhiteSpace(party.GSTIN)
                    ? (party?.StateId.HasValue == true && firmStateId.HasValue
                        ? party.StateId.Value != firmStateId.Value
                        : false)
                    : IsInterStateTransaction(party.GSTIN, firmGstin);

                if (isInterState)
                    outwardIGST += inv.GSTAmount;
                else
                {
                    // An invoice GST of 181.00 gives 90.50 CGST and 90.50 SGST. Halves are not
                    // rounded here, only the final totals.
                    var half = inv.GSTAmount / 2;
                    outwardCGST += half;
                    outwardSGST += half;
                }
            }

            // ── Outward supplies from credit notes ──
            var salesCreditNotes = await db.CreditNotes.AsNoTracking()
                .Where(cn => cn.NoteDate >= fromDate && cn.NoteDate <= toDate)
                .ToListAsync();
            // A sign of -1 makes each credit note subtract both its taxable value and its GST from
            // the outward totals.
            foreach (var cn in salesCreditNotes)
                AccumulateOutwardSupply(ref outwardTaxable, ref outwardIGST, ref outwardCGST, ref outwardSGST,
                    cn.PartyId, NoteGstTaxable(cn), cn.GSTAmount, -1m);

            // ── Extra credit notes ──
            var extraCreditNotes = await db.AccountCreditNotes.AsNoTracking()
                .Where(n => n.IsForCustomer && n.IsGSTApplicable
                         && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();
            foreach (var n in extraCreditNotes)
                AccumulateOutwardSupply(ref outwardTaxable, ref outwardIGST, ref outwardCGST, ref outwardSGST,
                    n.PartyId, n.SubTotal, n.TotalGSTAmount, -1m);

            // ── Extra debit notes add to outward supplies ──
            var extraDebitNotes = await db.AccountDebitNotes.AsNoTracking()
                .Where(n => n.IsForCustomer && n.IsGSTApplicable
                         && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();
            // These debit notes use a sign of +1, so they add to outward supplies where credit
            // notes subtract.
            foreach (var n in extraDebitNotes)
                AccumulateOutwardSupply(ref outwardTaxable, ref outwardIGST, ref outwardCGST, ref outwardSGST,
                    n.PartyId, n.SubTotal, n.TotalGSTAmount, 1m);

            // The sums are accumulated unrounded and rounded only here to two decimals, so
            // per-document rounding errors do not build up.
            result.OutwardTaxableSupplies = new GSTR3BSupplyDetail
            {
                TaxableValue = Math.Round(outwardTaxable, 2),
                IntegratedTax = Math.Round(outwardIGST, 2),
                CentralTax = Math.Round(outwardCGST, 2),
                StateTax = Math.Round(outwardSGST, 2),
                Cess = 0
            };

            // ── Inward via invoices and adjustment vouchers ──
            var purchaseInvoices = await db.PurchaseInvoices.AsNoTracking()
                .Include(pi => pi.Items)
                .Include(pi => pi.LevyLines)
                .Where(pi => pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
                .ToListAsync();
            // Called before the ITC loop, so whatever it does to purchaseInvoices is reflected in
            // the credit totals.
            ExcludeStockOnlyPurchases(db, purchaseInvoices);

            result.InwardSuppliesReverseCharge = new GSTR3BSupplyDetail();
            decimal itcIGST = 0, itcCGST = 0, itcSGST = 0;

            foreach (var pi in purchaseInvoices)
            {
                // Purchases use the shared helper instead of the inline expression used for sales;
                // both apply the same rule.
                bool isInterState = PartyIsInterState(pi.PartyId);

                // An invoice with no loaded items contributes 0 item GST instead of throwing.
                var itemsGst = pi.Items?.Sum(i => i.GSTAmount) ?? 0;
                // Freight levy GST adds to ITC.
                var freightGst = (pi.LevyLines ?? new System.Collections.Generic.List<ObtaVex.Models.PurchaseInvoiceLevyLine>())
                    .Where(l => string.Equals(l.LevyCode, "FREIGHT", StringComparison.OrdinalIgnoreCase))
                    .Sum(l => l.GstAmount);
                // Supplier credit note levy reduces ITC; supplier debit note levy adds to it.
                var supplierCnGst = (pi.LevyLines ?? new System.Collections.Generic.List<ObtaVex.Models.PurchaseInvoiceLevyLine>())
                    .Where(l => string.Equals(l.LevyCode, "SUPPLIER_CREDIT_NOTE", StringComparison.OrdinalIgnoreCase))
                    .Sum(l => l.GstAmount);
                // Levy codes are matched ignoring case. Lines with any other code do not affect
                // ITC.
                var supplierDnGst = (pi.LevyLines ?? new System.Collections.Generic.List<ObtaVex.Models.PurchaseInvoiceLevyLine>())
                    .Where(l => string.Equals(l.LevyCode, "SUPPLIER_DEBIT_NOTE", StringComparison.OrdinalIgnoreCase))
                    .Sum(l => l.GstAmount);
                // With item GST 1800, freight 90, supplier debit note 50 and supplier credit note
                // 30, the invoice ITC is 1800 + 90 + 50 - 30 = 1910. Intra-state, that gives 955
                // CGST and 955 SGST.
                var invoiceItc = itemsGst + freightGst + supplierDnGst - supplierCnGst;
                if (isInterState) itcIGST += invoiceItc;
                else { itcCGST += invoiceItc / 2; itcSGST += invoiceItc / 2; }
            }

            var debitNotes = await db.DebitNotes.AsNoTracking()
                .Where(dn => dn.NoteDate >= fromDate && dn.NoteDate <= toDate)
                .ToListAsync();
            // Each record from DebitNotes reduces ITC, using a sign of -1.
            foreach (var dn in debitNotes)
                AccumulateItc(dn.PartyId, dn.GSTAmount, -1m);

            // ── Extra supplier credit notes reduce ITC, extra supplier debit notes add to it ──
            var extraCreditVouchersInward = await db.AccountCreditNotes.AsNoTracking()
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable
                         && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();
            foreach (var n in extraCreditVouchersInward)
                AccumulateItc(n.PartyId, n.TotalGSTAmount, -1m);

            var extraDebitVouchersInward = await db.AccountDebitNotes.AsNoTracking()
                .Where(n => !n.IsForCustomer && n.IsGSTApplicable
                         && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();
            // Only notes not marked for a customer reach ITC. The customer ones were already
            // counted in outward supplies.
            foreach (var n in extraDebitVouchersInward)
                AccumulateItc(n.PartyId, n.TotalGSTAmount, 1m);

            decimal rcmTaxable = 0, rcmIGST = 0, rcmCGST = 0, rcmSGST = 0;
            var expenseVouchers = await db.PurchaseExpenseVouchers.AsNoTracking()
                .Where(v => v.IsGSTApplicable && v.VoucherDate >= fromDate && v.VoucherDate <= toDate)
                .ToListAsync();
            foreach (var v in expenseVouchers)
            {
                // Every GST-applicable voucher adds its GST to ITC whether or not it is RCM. RCM
                // vouchers also add to the reverse-charge totals below.
                AccumulateItc(v.PartyId, v.TotalGSTAmount, 1m);
                if (!v.IsRCM) continue;
                rcmTaxable += v.SubTotal;
                // Reverse-charge tax follows the same rule as purchases.
                if (PartyIsInterState(v.PartyId)) rcmIGST += v.TotalGSTAmount;
                else { rcmCGST += v.TotalGSTAmount / 2; rcmSGST += v.TotalGSTAmount / 2; }
            }

            // This replaces the empty detail created before the purchase loop with the
            // reverse-charge totals.
            result.InwardSuppliesReverseCharge = new GSTR3BSupplyDetail
            {
                TaxableValue = Math.Round(rcmTaxable, 2),
                IntegratedTax = Math.Round(rcmIGST, 2),
                CentralTax = Math.Round(rcmCGST, 2),
                StateTax = Math.Round(rcmSGST, 2),
                Cess = 0
            };

            result.InputTaxCredit = new GSTR3BITC
            {
                IGSTAmount = Math.Round(itcIGST, 2),
                CGSTAmount = Math.Round(itcCGST, 2),
                SGSTAmount = Math.Round(itcSGST, 2),
                CessAmount = 0
            };

            // Reverse-charge tax is added to outward tax before ITC is subtracted, one tax head at
            // a time. With outward IGST 1000, RCM IGST 100 and ITC IGST 1300, the result is -200.
            var payableIGST = Math.Round(outwardIGST + rcmIGST - itcIGST, 2);
            var payableCGST = Math.Round(outwardCGST + rcmCGST - itcCGST, 2);
            var payableSGST = Math.Round(outwardSGST + rcmSGST - itcSGST, 2);
            // Each head is floored at zero separately, so the -200 above becomes an IGST payable
            // of 0 and is not set against CGST or SGST. TotalPayable is the sum of the floored
            // heads.
            result.TaxPayable = new GSTR3BTaxPayable
            {
                IGSTPayable = Math.Max(0, payableIGST),
                CGSTPayable = Math.Max(0, payableCGST),
                SGSTPayable = Math.Max(0, payableSGST),
                CessPayable = 0,
                TotalPayable = Math.Max(0, payableIGST) + Math.Max(0, payableCGST) + Math.Max(0, payableSGST)
            };
            // Interest is always reported as zero. Cess is likewise always zero in every section.
            result.InterestPayable = 0;

            return result;

            // One outward note, split the way sales invoices are.
            void AccumulateOutwardSupply(ref decimal taxableTotal, ref decimal igst, ref decimal cgst, ref decimal sgst,
                int partyId, decimal taxable, decimal gst, decimal sign)
            {
                // The taxable value and the GST take the same sign, so a credit note lowers both
                // together.
                taxableTotal += sign * taxable;
                if (PartyIsInterState(partyId)) igst += sign * gst;
                else { cgst += sign * gst / 2; sgst += sign * gst / 2; }
            }

            // One inward note's GST into ITC, split the way purchases are.
            void AccumulateItc(int partyId, decimal gst, decimal sign)
            {
                // This writes straight into the method's ITC totals, so it may only be called
                // after those variables are declared.
                if (PartyIsInterState(partyId)) itcIGST += sign * gst;
                else { itcCGST += sign * gst / 2; itcSGST += sign * gst / 2; }
            }

            // Notes and inward documents are split the way sales are, as the books post them: a
            // party without a GSTIN is inter-state only when its state differs from the firm's.
            bool PartyIsInterState(int partyId)
            {
                // TryGetValue leaves party null for an unknown Id, and that case falls through to
                // the intra-state result unless the firm and party states say otherwise.
                partyLookup.TryGetValue(partyId, out var party);
                return party == null || string.IsNullOrWhiteSpace(party.GSTIN)
                    ? party?.StateId.HasValue == true && firmStateId.HasValue && party.StateId.Value != firmStateId.Value
                    : IsInterStateTransaction(party.GSTIN, firmGstin);
            }
        }
    }
}
