/*
 * Builds the GSTR-2 purchase report for a date range by reading party GSTIN and state data from
 * the master context and purchase documents from the active-year context. Purchase invoices and
 * GST-applicable expense vouchers become B2B rows, split into one row per GST rate. Supplier
 * credit/debit note levies, debit notes and supplier-side account notes become credit/debit note
 * rows. Documents whose party is missing or has no usable GSTIN are skipped. Supplier credit
 * settlements then rename matching levy-derived credit notes, and an HSN summary is computed last
 * from the same loaded lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    /// <summary>
    /// Service for GST calculations and operations.
    /// Handles GST calculations, validations, and GSTR report generation for Indian pharmaceutical industry.
    /// </summary>
    public partial class GSTEngine : IGSTEngine
    {
        /// <summary>
        /// Generates GSTR-2 report (Purchase Register for B2B transactions)
        /// </summary>
        public async Task<GSTR2Data> GenerateGSTR2ReportAsync(DateTime fromDate, DateTime toDate)
        {
            // The check runs before either context is opened, so a service built without a
            // database manager fails before any query runs.
            if (_dbManager == null)
                throw new InvalidOperationException("Database manager is required for GSTR report generation. Use the constructor that accepts IDatabaseManager.");

            // Get active year context for transactional data
            using var activeContext = _dbManager.GetActiveYearContext();
            // Get master context for firm/setup data
            using var masterContext = _dbManager.GetMasterContext();
            
            // Get firm information
            var firmGstin = GetFirmGstin();

            // Sales-only stock (e.g. "Finished Products from Kit Stock" built from store balance) must not hit GSTR-2 B2B.
            var supplierBySellerId = await masterContext.Parties
                .Select(p => new { p.Id, p.GSTIN, p.StateId })
                .ToListAsync();
            // Parties live in the master context and documents in the active-year context, so a
            // database join is not possible. All parties are loaded once, and every later PartyId
            // lookup is an in-memory dictionary read.
            var sellerMeta = supplierBySellerId.ToDictionary(p => p.Id);

            // Both date bounds are inclusive. Items and levy lines are loaded eagerly because the
            // slab split and the note generation below read them without going back to the
            // database.
            var purchaseTransactions = await activeContext.PurchaseInvoices
                .AsNoTracking()
                .Include(pi => pi.Items)
                .Include(pi => pi.LevyLines)
                .Where(pi => pi.InvoiceDate >= fromDate && pi.InvoiceDate <= toDate)
                .ToListAsync();

            // This must run before anything else reads purchaseTransactions. The B2B rows, the
            // settlement and debit-note lookups of original invoices, and the HSN summary all use
            // this filtered list, so an excluded invoice cannot appear anywhere in the report.
            ExcludeStockOnlyPurchases(activeContext, purchaseTransactions);
            
            // The period bounds are stored on the report. The B2B, credit/debit note and HSN
            // collections are filled by the steps that follow.
            var gstr2Data = new GSTR2Data
            {
                FromDate = fromDate,
                ToDate = toDate
            };
            
            // Generate B2B transactions (purchases from registered suppliers)
            foreach (var transaction in purchaseTransactions)
            {
                // Party is in Master, not ActiveYear
                if (!sellerMeta.TryGetValue(transaction.PartyId, out var party) || string.IsNullOrWhiteSpace(party.GSTIN) || party.GSTIN.Length < 2) 
                {
                    // Skip non-GST transactions in GSTR-2
                    continue;
                }
                    
                // Determine if it's inter-state or intra-state for this party
                bool isInterState = IsInterStateTransaction(party.GSTIN, firmGstin);
                
                // Get place of supply for this transaction (use Party's state)
                string placeOfSupply = GetPlaceOfSupply(party.StateId, masterContext);
                
                // Add to GSTR-2 data — one row per GST slab so GSTR-2B mixed 5%/12% bills reconcile correctly.
                var invoiceGstTaxable = InvoiceGstTaxable(transaction);
                // For each item, the taxable part is Amount minus GSTAmount and is passed with the
                // rate and GST, along with the invoice's taxable and GST header totals. The
                // returned rows carry the rate as key, the taxable value, and the tax amount as
                // igst.
                var invSplits = SplitHeaderByRate(
                    (transaction.Items ?? new List<PurchaseInvoiceItem>()).Select(i => (i.GSTRate, i.Amount - i.GSTAmount, i.GSTAmount)),
                    invoiceGstTaxable,
                    transaction.GSTAmount);
                // If the split yields no rows, one row at rate zero carries the header totals. The
                // invoice still reaches the report, and invSplits is never empty when the levy
                // lines read it below.
                if (invSplits.Count == 0)
                    invSplits.Add((Decimal.Zero, invoiceGstTaxable, transaction.GSTAmount));
                foreach (var sp in invSplits)
                {
                    // Each slab row repeats the whole invoice NetTotal as InvoiceValue. The
                    // supplier's bill number is used when present, otherwise the internal invoice
                    // number. For intra-state supply the slab tax is halved: a slab tax of 90
                    // gives CGST 45 and SGST 45 with IGST 0.
                    gstr2Data.B2B.Add(new GSTR2B2BInvoice
                    {
                        SupplierGstin = party.GSTIN,
                        InvoiceNo = transaction.PartyBillNo ?? transaction.InvoiceNo,
                        InvoiceDate = transaction.InvoiceDate,
                        InvoiceValue = transaction.NetTotal,
                        PlaceOfSupply = placeOfSupply,
                        GstRate = sp.key,
                        TaxableValue = sp.taxable,
                        IgstPaid = isInterState ? sp.igst : Decimal.Zero,
                        CgstPaid = (isInterState ? Decimal.Zero : sp.igst / 2m),
                        SgstPaid = (isInterState ? Decimal.Zero : sp.igst / 2m),
                        CessPaid = Decimal.Zero // Not applicable in pharma
                    });
                }
                
                // Supplier credit/debit note levies become GSTR-2 credit/debit notes.
                var purchaseLevyLines = transaction.LevyLines ?? Enumerable.Empty<PurchaseInvoiceLevyLine>();
                // Only levy lines whose code matches SUPPLIER_CREDIT_NOTE or SUPPLIER_DEBIT_NOTE,
                // in any letter case, are turned into note rows. Every other levy code is ignored.
                foreach (var levyLine in purchaseLevyLines)
                {
                    bool isSupplierCreditNote = string.Equals(levyLine.LevyCode, "SUPPLIER_CREDIT_NOTE", StringComparison.OrdinalIgnoreCase);
                    bool isSupplierDebitNote = string.Equals(levyLine.LevyCode, "SUPPLIER_DEBIT_NOTE", StringComparison.OrdinalIgnoreCase);
                    if (!isSupplierCreditNote && !isSupplierDebitNote) continue;
                    // Zero and negative levy amounts produce no note row.
                    if (levyLine.Amount <= 0m) continue;

                    decimal lineGstAmount = levyLine.GstAmount;
                    // A levy with no rate of its own takes the rate of the invoice's first slab
                    // row. When the invoice fell back to the single zero-rate row, that rate is
                    // zero.
                    decimal noteGstRate = levyLine.GstRate > 0m ? levyLine.GstRate : (invSplits.FirstOrDefault().key);
                    // The note number is the internal invoice number with a "-SCN" or "-SDN"
                    // suffix until a settlement renames it. As an example, an amount of 1000 with
                    // GST of 120 intra-state gives CGST 60, SGST 60 and a note value of 1120.
                    gstr2Data.CreditDebitNotes.Add(new GSTR2CreditDebitNote
                    {
                        NoteType = isSupplierCreditNote ? "Credit" : "Debit",
                        NoteNo = string.Concat(transaction.InvoiceNo, "-", (isSupplierCreditNote ? "SCN" : "SDN")),
                        NoteDate = transaction.InvoiceDate,
                        SupplierGstin = party.GSTIN ?? string.Empty,
                        PartyName = string.Empty,
                        OriginalInvoiceNo = transaction.InvoiceNo,
                        OriginalInvoiceDate = transaction.InvoiceDate,
                        TaxableValue = levyLine.Amount,
                        GstRate = noteGstRate,
                        IgstAmount = isInterState ? lineGstAmount : Decimal.Zero,
                        CgstAmount = (isInterState ? Decimal.Zero : lineGstAmount / 2m),
                        SgstAmount = (isInterState ? Decimal.Zero : lineGstAmount / 2m),
                        NoteValue = (levyLine.Amount) + (lineGstAmount),
                        PlaceOfSupply = GetPlaceOfSupply(party.StateId, masterContext)
                    });
                }
            }

            // Settlements are selected by the supplier's credit note date, not by the date of the
            // invoice they settle.
            var supplierCreditSettlements = await activeContext.PurchaseReturnChallanSettlements
                .AsNoTracking()
                .Where(s => 
                    s.SupplierCreditNoteDate >= fromDate && 
                    s.SupplierCreditNoteDate <= toDate)
                .ToListAsync();

            foreach (var s in supplierCreditSettlements)
            {
                // A settlement without a supplier credit note number has nothing to rename, so it
                // is skipped.
                if (string.IsNullOrWhiteSpace(s.SupplierCreditNoteNo)) continue;

                // Find original invoice if linked
                if (s.PurchaseInvoiceId is int invId)
                {
                    // Only invoices inside this period's filtered list are searched, so a
                    // settlement against an older or excluded invoice changes nothing.
                    var inv = purchaseTransactions.FirstOrDefault(p => p.Id == invId);
                    if (inv != null)
                    {
                        // The first credit note row for that invoice number is renamed to the
                        // supplier's own note number, but only while it still carries the
                        // generated "-SCN" suffix. Once renamed, later settlements for the same
                        // invoice leave it unchanged.
                        var ct = gstr2Data.CreditDebitNotes.FirstOrDefault(n => n.NoteType == "Credit" && n.OriginalInvoiceNo == inv.InvoiceNo);
                        if (ct != null && ct.NoteNo.EndsWith("-SCN", StringComparison.Ordinal))
                            ct.NoteNo = s.SupplierCreditNoteNo;
                    }
                }
            }

            // Debit notes are selected by note date and loaded with their items, which are used
            // only to pick a dominant rate.
            var debitNotes = await activeContext.DebitNotes
                .AsNoTracking()
                .Include(dn => dn.Items)
                .Where(dn =>
                    dn.NoteDate >= fromDate &&
                    dn.NoteDate <= toDate)
                .ToListAsync();

            foreach (var dn in debitNotes)
            {
                // Suppliers and party details live in master context
                if (!sellerMeta.TryGetValue(dn.PartyId, out var dnParty) || string.IsNullOrWhiteSpace(dnParty.GSTIN) || dnParty.GSTIN.Length < 2) continue;

                // The original invoice number and date are filled only when the linked invoice is
                // in this period's list. Otherwise the number is an empty string and the date is
                // null.
                int? invIdForDn = dn.LinkedPurchaseInvoiceId;
                // Original invoice is in active context
                string origNo = invIdForDn.HasValue
                    ? (purchaseTransactions.FirstOrDefault(p => p.Id == invIdForDn.Value)?.InvoiceNo ?? string.Empty)
                    : string.Empty;

                // The GST split uses the note's header GST amount. Intra-state notes carry half in
                // CGST and half in SGST, and inter-state notes carry it all in IGST.
                bool dnInterState = IsInterStateTransaction(dnParty.GSTIN, firmGstin);
                gstr2Data.CreditDebitNotes.Add(new GSTR2CreditDebitNote
                {
                    NoteType = "Credit",
                    NoteNo = dn.NoteNo,
                    NoteDate = dn.NoteDate,
                    SupplierGstin = dnParty.GSTIN,
                    OriginalInvoiceNo = origNo,
                    OriginalInvoiceDate = invIdForDn.HasValue ? purchaseTransactions.FirstOrDefault(p => p.Id == invIdForDn.Value)?.InvoiceDate : null,
                    TaxableValue = NoteGstTaxable(dn),
                    GstRate = GetDominantRate(dn.Items?.Select(i => i.GSTRate)),
                    IgstAmount = dnInterState ? dn.GSTAmount : Decimal.Zero,
                    CgstAmount = (dnInterState ? Decimal.Zero : dn.GSTAmount / 2m),
                    SgstAmount = (dnInterState ? Decimal.Zero : dn.GSTAmount / 2m),
                    NoteValue = dn.NetAmount,
                    PlaceOfSupply = GetPlaceOfSupply(dnParty.StateId, masterContext)
                });
            }

            // Only supplier-side notes are read, excluding customer notes, and only those flagged
            // as GST-applicable within the period.
            var supplierAccountCreditNotes = await activeContext.AccountCreditNotes
                .AsNoTracking()
                .Include(n => n.Items)
                .Where(n => 
                    !n.IsForCustomer && n.IsGSTApplicable && 
                    n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();

            foreach (var n in supplierAccountCreditNotes)
            {
                // Unlike the invoice and debit-note loops, this check skips only missing or blank
                // GSTINs and has no minimum length.
                if (!sellerMeta.TryGetValue(n.PartyId, out var p) || string.IsNullOrWhiteSpace(p.GSTIN)) continue;

                // Subtotal, total GST, net amount, the dominant item rate and the reference are
                // passed to the shared helper, with the note type fixed as "Credit".
                AddSupplierAccountNote(gstr2Data, p.GSTIN, p.StateId, firmGstin, masterContext, "Credit", n.NoteNo, n.NoteDate, n.SubTotal, n.TotalGSTAmount, n.NetAmount, GetDominantRate(n.Items?.Select(i => i.GSTRate)), n.Reference);
            }

            // These are selected the same way as the account credit notes: supplier side,
            // GST-applicable, and within the period.
            var supplierAccountDebitNotes = await activeContext.AccountDebitNotes
                .AsNoTracking()
                .Include(n => n.Items)
                .Where(n => 
                    !n.IsForCustomer && n.IsGSTApplicable && 
                    n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();

            foreach (var n in supplierAccountDebitNotes)
            {
                if (!sellerMeta.TryGetValue(n.PartyId, out var p) || string.IsNullOrWhiteSpace(p.GSTIN)) continue;

                // This is the same helper call as for the credit notes, with the note type set to
                // "Debit".
                AddSupplierAccountNote(gstr2Data, p.GSTIN, p.StateId, firmGstin, masterContext, "Debit", n.NoteNo, n.NoteDate, n.SubTotal, n.TotalGSTAmount, n.NetAmount, GetDominantRate(n.Items?.Select(i => i.GSTRate)), n.Reference);
            }

            // GST-applicable purchase expense vouchers for the period.
            var purchaseExpenseVouchers = await activeContext.PurchaseExpenseVouchers
                .AsNoTracking()
                .Include(v => v.Items)
                .Where(v =>
                    v.IsGSTApplicable &&
                    v.VoucherDate >= fromDate && v.VoucherDate <= toDate)
                .ToListAsync();

            // Party meta lives in master context (reusing mapping from above)

            foreach (var v in purchaseExpenseVouchers)
            {
                // The same party guard as for purchase invoices applies, so vouchers from unknown
                // or unregistered parties stay out of the B2B section.
                if (!sellerMeta.TryGetValue(v.PartyId, out var party) || string.IsNullOrWhiteSpace(party.GSTIN) || party.GSTIN.Length < 2)
                    continue;

                bool isInterState = IsInterStateTransaction(party.GSTIN, firmGstin);
                string placeOfSupply = GetPlaceOfSupply(party.StateId, masterContext);

                // Voucher items already carry a taxable amount, so it is passed directly. The
                // voucher SubTotal and TotalGSTAmount serve as the header totals.
                var vSplits = SplitHeaderByRate(
                    (v.Items ?? new List<PurchaseExpenseVoucherItem>()).Select(i => (i.GSTRate, i.TaxableAmount, i.GSTAmount)),
                    v.SubTotal,
                    v.TotalGSTAmount);
                // If the split yields no rows, one zero-rate row with the voucher's header totals
                // keeps the voucher in the report.
                if (vSplits.Count == 0)
                    vSplits.Add((Decimal.Zero, v.SubTotal, v.TotalGSTAmount));
                foreach (var sp in vSplits)
                {
                    // The voucher number and date stand in the invoice fields, and NetAmount is
                    // repeated on each rate row as the invoice value.
                    gstr2Data.B2B.Add(new GSTR2B2BInvoice
                    {
                        SupplierGstin = party.GSTIN,
                        InvoiceNo = v.VoucherNo,
                        InvoiceDate = v.VoucherDate,
                        InvoiceValue = v.NetAmount,
                        PlaceOfSupply = placeOfSupply,
                        GstRate = sp.key,
                        TaxableValue = sp.taxable,
                        IgstPaid = isInterState ? sp.igst : Decimal.Zero,
                        CgstPaid = (isInterState ? Decimal.Zero : sp.igst / 2m),
                        SgstPaid = (isInterState ? Decimal.Zero : sp.igst / 2m),
                        CessPaid = Decimal.Zero
                    });
                }
            }

            // The HSN summary receives the filtered purchase invoices, both account note lists and
            // the expense vouchers. Debit notes from the DebitNotes set are not passed to it.
            gstr2Data.HSNSummary = await GetHSNSummaryAsync(masterContext, purchaseTransactions, supplierAccountCreditNotes, supplierAccountDebitNotes, purchaseExpenseVouchers, firmGstin);

            return gstr2Data;
        }
    }
}
