/*
 * Builds GST return data for the active firm over an inclusive date range: an HSN-wise purchase
 * summary, a list of GSTR-2 credit notes, a B2C small sales summary, GSTR-2 annexure rows and a
 * single-value return-period flag. Each method reads firm records through ActiveDb.Context, or
 * through a context opened for a named firm database. Shared records such as HSN masters, settings
 * and stored GSTR2 notes come from a MasterDbContext that each method creates and disposes itself.
 * All queries are no-tracking and nothing is written back. Several steps check
 * GSTR2CreditDebitNotes already stored in the master database so a return recorded there is not
 * reported twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class GSTEngine : IGSTEngine
    {
        /// <summary>
        /// Totals purchase-side taxable value and tax per HSN code, GST rate and party
        /// registration. Purchase invoices in range are added unless their return settlement is
        /// already stored as a GSTR2 credit note, and debit notes and expense vouchers linked to
        /// each invoice are added with it. Debit notes dated in range are then subtracted, and
        /// expense vouchers dated in range are added line by line. Every amount goes through
        /// AddLine, which books tax as IGST or as CGST plus SGST depending on the party's state.
        /// </summary>
        public async Task<List<HSNSummaryRow>> GenerateHSNSummaryAsync(DateTime fromDate, DateTime toDate)
        {
            // One row per (HSN code, rate, registered) triple, so the same code at the same rate
            // appears twice when both registered and unregistered parties supplied it, e.g.
            // ("UNKNOWN", 0, true) and ("UNKNOWN", 0, false).
            var rows = new Dictionary<(string Code, decimal Rate, bool Registered), HSNSummaryRow>();
            // The master context stays open to the end of the method because the purchase loop
            // still queries GSTR2CreditDebitNotes through it.
            using var masterContext = new MasterDbContext();

            // Active firm's GSTIN decides inter-state vs intra-state routing
            var activeFirm = ActiveDb.CurrentFirm;
            // With no active firm this is an empty string, and that is what
            // IsInterStateTransaction then receives for every registered party.
            var firmGstin = activeFirm?.GSTIN ?? string.Empty;

            // Both date bounds are inclusive and compared as full DateTime values, so the
            // time-of-day parts of fromDate and toDate decide which invoices at the edges are
            // included.
            var purchases = await ActiveDb.Context.PurchaseInvoices.AsNoTracking()
                .Include(p => p.Items)
                .Include(p => p.ChargeLines)
                .Where(p => p.InvoiceDate >= fromDate && p.InvoiceDate <= toDate)
                .ToListAsync();

            // Maps product id to its HSN id and primary unit; items whose product is absent here
            // end up under the code "UNKNOWN".
            var productLookup = await ActiveDb.Context.Products.AsNoTracking()
                .ToDictionaryAsync(p => p.Id, p => new { p.HSNId, p.PrimaryUnit });
            // HSN masters live in the master database, so the product-to-HSN link is resolved in
            // memory through this dictionary rather than by a query join.
            var hsns = await masterContext.HSNs.AsNoTracking().ToDictionaryAsync(h => h.Id, h => h);
            // Party id to GSTIN; a party missing from this map, or with a blank GSTIN, is treated
            // as unregistered and therefore intra-state.
            var parties = await ActiveDb.Context.Parties.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.GSTIN);

            // These three lists are loaded without a date filter and only need a purchase-invoice
            // link, so notes and vouchers of any date attach to the in-range invoices in the loop
            // below.
            IEnumerable<AccountCreditNote> supplierCredits = await ActiveDb.Context.AccountCreditNotes.AsNoTracking()
                .Where(n => n.PurchaseInvoiceId != null)
                .ToListAsync();
            IEnumerable<AccountDebitNote> supplierDebits = await ActiveDb.Context.AccountDebitNotes.AsNoTracking()
                .Where(n => n.PurchaseInvoiceId != null)
                .ToListAsync();
            IEnumerable<PurchaseExpenseVoucher> purchaseExpenses = await ActiveDb.Context.PurchaseExpenseVouchers.AsNoTracking()
                .Where(n => n.PurchaseInvoiceId != null)
                .ToListAsync();

            // Adds one contribution to the row for (code, rate, registered) and creates the row on
            // first use; description and unit come only from the call that creates it, and a blank
            // unit becomes "NOS". Quantity and taxable value add directly. Tax goes wholly to IGST
            // when inter is true and is otherwise split in half, e.g. gst 18 intra-state adds 9 to
            // CGST and 9 to SGST. Negative arguments reduce the row, which is how returns are
            // netted.
            void AddLine(string code, string description, string unit, decimal rate, bool registered, bool inter, decimal quantity, decimal taxable, decimal gst)
            {
                // inter is not part of the key, so one row can hold both IGST from out-of-state
                // parties and CGST/SGST from local ones.
                var key = (code, rate, registered);
                if (!rows.TryGetValue(key, out var row))
                {
                    row = new HSNSummaryRow { HSNCode = code, Description = description, UQC = string.IsNullOrWhiteSpace(unit) ? "NOS" : unit, GSTRate = rate, RegisteredSupply = registered };
                    rows[key] = row;
                }
                row.TotalQuantity += quantity;
                row.TaxableValue += taxable;
                if (inter) row.IGSTAmount += gst; else { row.CGSTAmount += gst / 2m; row.SGSTAmount += gst / 2m; }
            }

            // ── PARTY-WISE HSN ARCHITECTURE ─────────────────────────────────
            // Enforce strict inter-state IGST vs intra-state CGST/SGST routing
            void AddPartyRows(int partyId, decimal taxable, decimal gst, decimal sign,
                IEnumerable<(int ProductId, decimal Rate, decimal Taxable, decimal Qty)> items,
                IEnumerable<string>? codes = null)
            {
                // Turns one document into rows. It classifies the party, groups the items by
                // resolved HSN code and rate, and lets AllocateHeader spread the document's header
                // taxable and GST across those groups. Each group is then passed to AddLine
                // multiplied by sign (+1 adds, -1 subtracts). Quantity comes from the item sums,
                // while taxable value and tax come from the header allocation.
                var gstin = parties.TryGetValue(partyId, out var g) ? g : null;
                // A registered party needs a non-blank GSTIN of at least two characters; only
                // registered parties can be inter-state, so unregistered supplies always split
                // into CGST and SGST.
                bool registered = !string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2;
                bool inter = registered && IsInterStateTransaction(gstin, firmGstin);

                // codes holds per-item HSN overrides matched to items by position; an item past
                // the end of codes, or with a blank code, falls back to its product's HSN.
                var coded = codes?.ToList();
                var resolved = items.Select((item, index) => (
                    Item: item,
                    OverrideCode: coded != null && index < coded.Count ? coded[index] : null))
                    .ToList()
                    .GroupBy(entry =>
                    {
                        // An override code ignores the product entirely, so the group carries no
                        // HSN id, the row gets no description and the unit defaults to "NOS".
                        if (!string.IsNullOrWhiteSpace(entry.OverrideCode))
                            return (Code: entry.OverrideCode!, Rate: entry.Item.Rate, HSNId: (int?)null, PrimaryUnit: (string?)null);
                        var product = productLookup.TryGetValue(entry.Item.ProductId, out var p) ? p : null;
                        // A product without an HSN id, or whose HSN id is not in the master list,
                        // is filed under "UNKNOWN".
                        string code = product?.HSNId != null && hsns.TryGetValue(product.HSNId.Value, out var h) ? h.Code : "UNKNOWN";
                        return (Code: code, Rate: entry.Item.Rate, HSNId: product?.HSNId, PrimaryUnit: product?.PrimaryUnit);
                    })
                    .Select(grp => (Key: (grp.Key.Code, grp.Key.Rate), Taxable: grp.Sum(x => x.Item.Taxable), Qty: grp.Sum(x => x.Item.Qty), grp.Key.HSNId, grp.Key.PrimaryUnit))
                    .ToList();

                // The tuples returned are read below as (key, taxable, gst): Item2 becomes the
                // group's taxable value and Item3 its tax.
                var headerParts = AllocateHeader(
                    resolved.Select(p => (p.Key, p.Taxable)).ToList(), taxable, gst);

                // With no items to spread over, any non-zero header is booked as a single
                // "UNKNOWN" line at rate 0 with zero quantity, using the same registered and
                // inter-state flags.
                if (resolved.Count == 0)
                {
                    if (taxable != 0 || gst != 0)
                        AddLine("UNKNOWN", null, "NOS", 0m, registered, inter, 0m, sign * taxable, sign * gst);
                    return;
                }

                foreach (var part in resolved)
                {
                    // AllocateHeader must return a part for every (code, rate) pair it was given,
                    // because First throws when none matches.
                    var h = headerParts.First(a => a.Item1.Item1 == part.Item1.Item1 && a.Item1.Item2 == part.Item1.Item2);
                    // The description is looked up only for product-resolved groups; groups built
                    // from an override code carry a null HSNId.
                    string? desc = part.HSNId != null && hsns.TryGetValue(part.HSNId.Value, out var hh) ? hh.Description : null;
                    AddLine(part.Item1.Item1, desc, part.PrimaryUnit ?? "NOS", part.Item1.Item2, registered, inter,
                        sign * part.Item3, sign * h.Item2, sign * h.Item3);
                }
            }

            // An invoice with items goes through settlement checks and item grouping. An invoice
            // without items but with a positive header is booked through "UNKNOWN" lines. An
            // item-less invoice whose header is zero or negative adds nothing, not even its linked
            // debit notes or vouchers.
            foreach (var inv in purchases)
            {
                if (inv.Items.Count > 0)
                {
                    int invId = inv.Id;
                    // One settlement query per invoice, run synchronously inside the loop.
                    IEnumerable<PurchaseReturnChallanSettlement> settlements = ActiveDb.Context.PurchaseReturnChallanSettlements.AsNoTracking()
                        .Where(s => s.PurchaseInvoiceId == invId)
                        .ToList<PurchaseReturnChallanSettlement>();
                    // Because settlements are already filtered to this invoice, this set is either
                    // empty or holds just invId.
                    var creatorIds = settlements
                        .Where(s => s.PurchaseInvoiceId.HasValue)
                        .Select(s => s.PurchaseInvoiceId ?? 0)
                        .Where(id => id != 0)
                        .Distinct()
                        .ToHashSet();
                    // Credit notes, debit notes and expense vouchers attached to this invoice are
                    // picked from the lists loaded before the loop.
                    IEnumerable<AccountCreditNote> notesOnThisInvoice = supplierCredits.Where(n => n.PurchaseInvoiceId == invId).ToList<AccountCreditNote>();
                    IEnumerable<AccountCreditNote> notesCreatedByThisInvoice = supplierCredits
                        .Where(n => n.PurchaseInvoiceId != invId && creatorIds.Contains(n.PurchaseInvoiceId ?? 0))
                        .ToList<AccountCreditNote>();
                    IEnumerable<AccountDebitNote> debitsOnThisInvoice = supplierDebits.Where(n => n.PurchaseInvoiceId == invId).ToList<AccountDebitNote>();
                    IEnumerable<PurchaseExpenseVoucher> expensesOnThisInvoiceId = purchaseExpenses.Where(n => n.PurchaseInvoiceId == invId).ToList<PurchaseExpenseVoucher>();

                    // True when the invoice has a challan settlement, or when a credit note on it
                    // has an invoice id that is in creatorIds.
                    bool HasSettlementLink() =>
                        settlements.Any(s => s.PurchaseInvoiceId == invId) ||
                        notesOnThisInvoice.Any(n => creatorIds.Contains(n.PurchaseInvoiceId ?? 0));

                    // Unsettled invoices are counted in full, and each item's own HSNCode is used
                    // as an override ahead of the product's HSN.
                    if (!HasSettlementLink())
                        AddPartyRows(inv.SupplierId, inv.TaxableAmount, inv.GSTAmount, +1,
                            inv.Items.Select(x => (x.ProductId, (decimal)x.GSTRate, x.TaxableValue, (decimal)x.Qty)),
                            inv.Items.Select(i => i.HSNCode));
                    else
                    {
                        // A settled invoice is dropped when its return is already stored as a
                        // GSTR2 credit note. The first check uses the first settlement's original
                        // invoice number; the second uses the invoice numbers of linked credit
                        // notes. If neither matches, the invoice is counted exactly like an
                        // unsettled one.
                        bool skip = false;
                        string noteCandidateInv = settlements.FirstOrDefault(s => s.PurchaseInvoiceId.HasValue)?.OriginalInvoiceNo ?? "";
                        int link = notesOnThisInvoice.FirstOrDefault(n => creatorIds.Contains(n.PurchaseInvoiceId ?? 0))?.PurchaseInvoiceId ?? 0;
                        if (settlements.Any(s => s.PurchaseInvoiceId.HasValue && s.OriginalInvoiceNo != null))
                        {
                            string q = noteCandidateInv;
                            // Queries the master database once per settled invoice; an empty
                            // original invoice number never triggers the skip.
                            if (!string.IsNullOrEmpty(q) && masterContext.GSTR2CreditDebitNotes.AsNoTracking().Any(n => n.NoteType == "Credit" && n.OriginalInvoiceNo == q)) { skip = true; }
                        }
                        // Evaluated only when the first check did not already skip and a credit
                        // note on this invoice links back through creatorIds.
                        if (!skip && link > 0 && notesCreatedByThisInvoice.Any(n => n.PurchaseInvoiceId == link && !string.IsNullOrEmpty(n.InvoiceNo) &&
                            masterContext.GSTR2CreditDebitNotes.AsNoTracking().Any(m => m.NoteType == "Credit" && m.OriginalInvoiceNo == n.InvoiceNo)))
                            skip = true;
                        if (!skip)
                            AddPartyRows(inv.SupplierId, inv.TaxableAmount, inv.GSTAmount, +1,
                                inv.Items.Select(x => (x.ProductId, (decimal)x.GSTRate, x.TaxableValue, (decimal)x.Qty)),
                                inv.Items.Select(i => i.HSNCode));
                    }

                    // Debit notes — restore the original input credit in the same fiscal year; inherit the parent purchase's HSN/GST lines.
                    foreach (var dn in debitsOnThisInvoice)
                        AddPartyRows(dn.PartyId, dn.TaxableAmount, dn.GSTAmount, +1,
                            inv.Items.Select(x => (x.ProductId, (decimal)x.GSTRate, x.TaxableValue, (decimal)x.Qty)),
                            inv.Items.Select(i => i.HSNCode));

                    // Expense vouchers settled directly against the purchase invoice carry their own taxable + tax (none → still records them)
                    foreach (var ev in expensesOnThisInvoiceId)
                        AddPartyRows(ev.PartyId, ev.TaxableAmount, ev.TaxAmount, +1, Array.Empty<(int ProductId, decimal Qty, decimal Taxable, decimal Gst)>());
                }
                else if (inv.TaxableAmount > 0 || inv.GSTAmount > 0)
                {
                    // For an item-less invoice, the header amount is booked only when no challan
                    // settlement and no supplier credit note refer to the invoice.
                    int invId = inv.Id;
                    IEnumerable<PurchaseReturnChallanSettlement> settlementsZeroItem = ActiveDb.Context.PurchaseReturnChallanSettlements.AsNoTracking()
                        .Where(s => s.PurchaseInvoiceId == invId)
                        .ToList<PurchaseReturnChallanSettlement>();
                    IEnumerable<AccountCreditNote> notesOnThisInvoiceZeroItem = supplierCredits.Where(n => n.PurchaseInvoiceId == invId).ToList<AccountCreditNote>();
                    if (!(settlementsZeroItem.Any() || notesOnThisInvoiceZeroItem.Any()))
                        AddPartyRows(inv.SupplierId, inv.TaxableAmount, inv.GSTAmount, +1, Array.Empty<(int ProductId, decimal Qty, decimal Taxable, decimal Gst)>());
                    // Debit notes and expense vouchers can legitimately exist on a 0-item PI too — record them even when untaxed
                    foreach (var dn2 in supplierDebits.Where(n => n.PurchaseInvoiceId == invId))
                        AddPartyRows(dn2.PartyId, dn2.TaxableAmount, dn2.GSTAmount, +1, Array.Empty<(int ProductId, decimal Qty, decimal Taxable, decimal Gst)>());
                    // Expense vouchers here, like the debit notes above, are passed with no items,
                    // so each becomes an "UNKNOWN" rate-0 line when its amounts are non-zero.
                    foreach (var ev in purchaseExpenses.Where(n => n.PurchaseInvoiceId == invId))
                        AddPartyRows(ev.PartyId, ev.TaxableAmount, ev.TaxAmount, +1, Array.Empty<(int ProductId, decimal Qty, decimal Taxable, decimal Gst)>());
                }

            }

            // Debit notes (purchase returns): negative HSN lines, inheriting the original purchase's HSN
            var debits = await ActiveDb.Context.AccountDebitNotes.AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.Date >= fromDate && n.Date <= toDate)
                .ToListAsync();
            // Debit notes dated in range are subtracted (sign -1). Each item line resolves its HSN
            // code, description and unit from the product, defaulting to "UNKNOWN" and "NOS". Its
            // taxable value is quantity times rate, and its tax is the item's own GST amount.
            foreach (var dn in debits)
            {
                (string Code, string? Description, string Unit, decimal Rate, decimal Taxable, decimal Gst)[] cnLines =
                    dn.Items.Select(i => (
                        Code: productLookup.ContainsKey(i.ProductId) ? (hsns.TryGetValue(productLookup[i.ProductId].HSNId ?? 0, out var h) ? h.Code : "UNKNOWN") : "UNKNOWN",
                        Description: productLookup.ContainsKey(i.ProductId) && productLookup[i.ProductId].HSNId != null
                            && hsns.TryGetValue(productLookup[i.ProductId].HSNId!.Value, out var hh) ? hh.Description : null,
                        Unit: productLookup.ContainsKey(i.ProductId) ? (productLookup[i.ProductId].PrimaryUnit ?? "NOS") : "NOS",
                        Rate: (decimal)i.GSTRate, Taxable: i.Qty * i.Rate, Gst: i.GSTAmount)).ToArray();
                if (cnLines.Length > 0)
                {
                    // Lines are grouped by code, unit and rate. Each group is sent as one
                    // placeholder item (product 0, rate 0, zero taxable and zero quantity) with
                    // the group's code as the override. The allocation therefore books the whole
                    // group total under that code at rate 0, with zero quantity and unit "NOS".
                    foreach (var g in cnLines.GroupBy(x => (x.Code, x.Unit, x.Rate)))
                    {
                        decimal t = g.Sum(x => x.Taxable); decimal gst = g.Sum(x => x.Gst);
                        // Groups whose taxable value and tax both sum to zero are skipped.
                        if (t != 0 || gst != 0)
                            AddPartyRows(dn.PartyId, t, gst, -1, new[] { (0, 0m, 0m, 0m) }, new[] { g.Key.Code });
                    }
                }
                else if (dn.TaxableAmount > 0 || dn.GSTAmount > 0)
                    AddPartyRows(dn.PartyId, dn.TaxableAmount, dn.GSTAmount, -1, new[] { (0, 0m, 0m, 0m) });
            }

            // Purchase expense vouchers: HSN summary keyed by the voucher's expense account.
            var pevs = await ActiveDb.Context.PurchaseExpenseVouchers.AsNoTracking()
                .Include(p => p.ChargeLines)
                .Where(p => p.Date >= fromDate && p.Date <= toDate)
                .ToListAsync();
            // Expense vouchers dated in range are added directly through AddLine with positive
            // amounts and zero quantity. The party's registration and inter-state flags are worked
            // out the same way as in AddPartyRows.
            foreach (var p in pevs)
            {
                var gstin = parties.TryGetValue(p.PartyId, out var g) ? g : null;
                bool registered = !string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2;
                bool inter = registered && IsInterStateTransaction(gstin, firmGstin);
                // Only charge lines with both taxable value and tax above zero are kept, e.g. a
                // line with taxable 500 and tax 0 is dropped. A voucher with no kept lines but a
                // positive header becomes one "UNKNOWN" rate-0 line; with neither, it adds
                // nothing.
                var lines = p.ChargeLines.Where(c => c.TaxableAmount > 0 && c.TaxAmount > 0).ToList();
                if (lines.Count == 0 && (p.TaxableAmount > 0 || p.TaxAmount > 0))
                    AddLine("UNKNOWN", null, "NOS", 0m, registered, inter, 0, p.TaxableAmount, p.TaxAmount);
                else
                    foreach (var line in lines)
                        AddLine(string.IsNullOrWhiteSpace(line.HSNCode) ? "UNKNOWN" : line.HSNCode.Trim(), null, "NOS",
                            line.GstRate, registered, inter, 0, line.TaxableAmount, line.TaxAmount);
            }

            // Rows whose taxable value and all three tax heads net to zero are dropped unless they
            // carry a SAC code; the rest are ordered by rate, then by HSN code.
            return rows.Values.Where(r => r.SACCode != null || r.TaxableValue != 0 || r.IGSTAmount != 0 || r.CGSTAmount != 0 || r.SGSTAmount != 0)
                .OrderBy(r => r.GSTRate).ThenBy(r => r.HSNCode).ToList();
        }

        /// <summary>
        /// Builds a flat list of GSTR-2 credit-note rows from three sources in turn:
        /// purchase-return challan settlements, supplier credit notes and customer sales returns,
        /// all dated within the range. Each source yields one row per item whose product has an HSN
        /// master, or one header-level row when no item qualifies. Every row has NoteType "Credit".
        /// </summary>
        public async Task<List<GSTR2CreditDebitNote>> GetCreditDebitNotesForGSTR2Async(DateTime fromDate, DateTime toDate)
        {
            var list = new List<GSTR2CreditDebitNote>();

            // The firm name prefixes the settings key used below to read the default GST rate.
            var brand = ActiveDb.CurrentFirmName;

            using var masterContext = new MasterDbContext();
            
            // Pre-load products for HSN code and rate mapping
            var productLookup = await ActiveDb.Context.Products.AsNoTracking()
                .Join(masterContext.HSNs.AsNoTracking(),
                    p => p.HSNId,
                    h => (int?)h.Id,
                    (p, h) => new { p.Id, h.Code, h.Rate })
                .ToDictionaryAsync(p => p.Id);

            // A. Fetch Supplier Credit Notes (ITC Reversal)
            var settlements = await ActiveDb.Context.PurchaseReturnChallanSettlements.AsNoTracking()
                .Where(s => s.SettlementDate >= fromDate && s.SettlementDate <= toDate)
                .ToListAsync();

            foreach (var s in settlements)
            {
                // ── DEDUPLICATION GUARD ──────────────────────────────────────
                // If this settlement is already recorded as a GSTR2 document (Original C if it points to a PI, or Predicted C if it just created one),
                // skip the legacy generation path to prevent double reporting.
                if (s.PurchaseInvoiceId.HasValue && 
                    masterContext.GSTR2CreditDebitNotes.AsNoTracking().Any(n => n.NoteType == "Credit" && n.OriginalInvoiceNo == s.OriginalInvoiceNo))
                    continue;

                // The setting is read again for every settlement. A missing, blank or non-integer
                // value gives a fallback rate of 5, e.g. "18" gives 18 and "12.5" gives 5.
                var defaultGst = await masterContext.Settings.AsNoTracking()
                    .Where(x => x.Key == (brand + "_Misc_DefaultGST"))
                    .Select(x => x.Value).FirstOrDefaultAsync();
                int fallbackRate = !string.IsNullOrWhiteSpace(defaultGst) && int.TryParse(defaultGst, out int r) ? r : 5;

                bool hasItems = false;
                // Item rows need the settlement's purchase invoice and its items to be present on
                // the loaded entity; otherwise the header-level branch below runs.
                if (s.PurchaseInvoice != null && s.PurchaseInvoice.Items.Count > 0)
                {
                    foreach (var item in s.PurchaseInvoice.Items)
                    {
                        if (!productLookup.TryGetValue(item.ProductId, out var meta)) continue;
                        hasItems = true;

                        // Rate precedence: the item's own rate, then the HSN master's rate, then
                        // the fallback.
                        int gst = item.GSTRate > 0 ? item.GSTRate : (meta.Rate > 0 ? meta.Rate : fallbackRate);
                        // Strips and loose units are added as they are, while free units are
                        // scaled by UnitMultiplier, e.g. 10 strips, 2 loose and 1 free at
                        // multiplier 10 give 22. Anything at or below 0.0001 left after SettledQty
                        // is treated as fully matched.
                        decimal totalQty = item.QtyStrips + item.QtyLoose + (item.QtyFree * item.UnitMultiplier);
                        decimal remainingQty = totalQty - item.SettledQty;
                        if (remainingQty <= 0.0001m) continue; // Already fully matched in ledger

                        // A full reversal takes the item's taxable value and its stored tax if
                        // positive. A partial one prices the remaining quantity, e.g. 4 remaining
                        // × multiplier 10 × rate 2.50 = 100 taxable, which at 12% gives tax of
                        // 12.00.
                        decimal actualReversedTaxable = s.IsFullReversal ? item.TaxableValue : remainingQty * item.StripToBaseMultiplier * item.UnitPurchaseRate;
                        decimal actualReversedGst = s.IsFullReversal ? (item.TaxAmount > 0 ? item.TaxAmount : Math.Round(actualReversedTaxable * gst / 100m, 2)) 
                                                                    : Math.Round(actualReversedTaxable * gst / 100m, 2);
                        // Round-off is carried only on full reversals.
                        decimal proportionalRoundOff = s.IsFullReversal ? item.RoundOff : 0m;

                        // The note number falls back from the party debit note's number, to the
                        // original invoice number, to a generated "RET-CHL-" number. The row
                        // counts as reconciled when a supplier credit-note number is recorded on
                        // the settlement or on its debit note.
                        list.Add(new GSTR2CreditDebitNote
                        {
                            PurchaseInvoiceId = s.PurchaseInvoiceId ?? 0, // Populate for missing ID unification guard
                            SupplierId = s.PartyId,
                            NoteType = "Credit",
                            ReasonCode = "Purchase Return Debit Note (Challan Settled)",
                            InvoiceNo = s.PartyDebitNote?.DNNo ?? s.OriginalInvoiceNo ?? $"RET-CHL-{s.OriginalChallanNo}",
                            InvoiceDate = s.PartyDebitNote?.DocumentDate ?? s.SettlementDate,
                            OriginalInvoiceNo = s.OriginalInvoiceNo,
                            HSNCode = meta.Code,
                            NoteTaxableValue = actualReversedTaxable,
                            VariationRoundOff = proportionalRoundOff,
                            NoteGSTAmount = actualReversedGst,
                            FiscalYear = s.FiscalYear,
                            IsReconciled = s.SupplierCNNo != null || (s.PartyDebitNote?.SupplierAckCNNo != null)
                        });
                    }
                }

                // A header-level row is used when no item had an HSN-mapped product. A full
                // reversal uses the debit note's taxable value, GST and round-off. A partial one
                // uses SettledQty itself as the taxable value, with unrounded tax at the fallback
                // rate. A row where both are zero is not added.
                if (!hasItems)
                {
                    decimal actualReversedTaxable = s.IsFullReversal ? (s.PartyDebitNote?.TaxableAmount ?? 0M) : s.SettledQty;
                    decimal actualReversedGst = actualReversedTaxable * fallbackRate / 100m;
                    if (actualReversedTaxable == 0 && actualReversedGst == 0) continue;

                    list.Add(new GSTR2CreditDebitNote
                    {
                            PurchaseInvoiceId = s.PurchaseInvoiceId ?? 0, // Populate for missing ID unification guard
                        SupplierId = s.PartyId,
                        NoteType = "Credit",
                        ReasonCode = "Purchase Return Debit Note (Challan Settled)",
                        InvoiceNo = s.PartyDebitNote?.DNNo ?? s.OriginalInvoiceNo ?? $"RET-CHL-{s.OriginalChallanNo}",
                        InvoiceDate = s.PartyDebitNote?.DocumentDate ?? s.SettlementDate,
                        OriginalInvoiceNo = s.OriginalInvoiceNo,
                        HSNCode = null,
                        NoteTaxableValue = actualReversedTaxable,
                        VariationRoundOff = s.IsFullReversal ? (s.PartyDebitNote?.RoundOff ?? 0m) : 0m,
                        NoteGSTAmount = s.IsFullReversal ? (s.PartyDebitNote?.GSTAmount ?? 0m) : actualReversedGst,
                        FiscalYear = s.FiscalYear,
                        IsReconciled = s.SupplierCNNo != null || (s.PartyDebitNote?.SupplierAckCNNo != null)
                    });
                }
            }

            // Supplier credit notes dated in range are loaded with their items.
            var supplierCredits = await ActiveDb.Context.AccountCreditNotes.AsNoTracking()
                .Include(n => n.Items)
                .Where(c => c.Date >= fromDate && c.Date <= toDate)
                .ToListAsync();

            foreach (var cn in supplierCredits)
            {
                // ── DEDUPLICATION GUARD ──────────────────────────────────────
                // If this note is linked to a PI, and that PI is already recorded as a Predicted Credit GSTR2 document, skip it.
                if (cn.PurchaseInvoiceId.HasValue && 
                    masterContext.GSTR2CreditDebitNotes.AsNoTracking().Any(n => n.NoteType == "Credit" && n.OriginalInvoiceNo == cn.InvoiceNo))
                    continue;

                // Same per-note setting lookup and fallback rate as for settlements.
                var defaultGst = await masterContext.Settings.AsNoTracking()
                    .Where(x => x.Key == (brand + "_Misc_DefaultGST"))
                    .Select(x => x.Value).FirstOrDefaultAsync();
                int fallbackRate = !string.IsNullOrWhiteSpace(defaultGst) && int.TryParse(defaultGst, out int r) ? r : 5;

                bool hasItems = false;
                if (cn.Items.Count > 0)
                {
                    foreach (var item in cn.Items)
                    {
                        if (!productLookup.TryGetValue(item.ProductId, out var meta)) continue;
                        hasItems = true;
                        int gst = item.GSTRate > 0 ? item.GSTRate : (meta.Rate > 0 ? meta.Rate : fallbackRate);

                        // Taxable value is quantity times rate. Tax is the item's stored GST if
                        // positive, else it is computed and rounded to two places, e.g. 5 × 40 =
                        // 200 at 12% gives 24.00. These rows have no original invoice and are
                        // always marked reconciled.
                        list.Add(new GSTR2CreditDebitNote
                        {
                            PurchaseInvoiceId = cn.PurchaseInvoiceId ?? 0, 
                            SupplierId = cn.PartyId,
                            NoteType = "Credit",
                            ReasonCode = "Purchase Return Credit Note",
                            InvoiceNo = cn.InvoiceNo,
                            InvoiceDate = cn.Date,
                            OriginalInvoiceNo = null,
                            HSNCode = meta.Code,
                            NoteTaxableValue = item.Qty * item.Rate,
                            VariationRoundOff = 0m,
                            NoteGSTAmount = item.GSTAmount > 0 ? item.GSTAmount : Math.Round((item.Qty * item.Rate) * gst / 100m, 2),
                            FiscalYear = cn.FiscalYear,
                            IsReconciled = true
                        });
                    }
                }

                // When no item maps to an HSN, the note's header taxable value is used with its
                // stored GST, or with unrounded fallback-rate tax when the stored GST is not
                // positive.
                if (!hasItems)
                {
                    decimal actualReversedGst = cn.TaxableAmount * fallbackRate / 100m;
                    list.Add(new GSTR2CreditDebitNote
                    {
                        PurchaseInvoiceId = cn.PurchaseInvoiceId ?? 0, 
                        SupplierId = cn.PartyId,
                        NoteType = "Credit",
                        ReasonCode = "Purchase Return Credit Note",
                        InvoiceNo = cn.InvoiceNo,
                        InvoiceDate = cn.Date,
                        OriginalInvoiceNo = null,
                        HSNCode = null,
                        NoteTaxableValue = cn.TaxableAmount,
                        VariationRoundOff = 0m,
                        NoteGSTAmount = cn.GSTAmount > 0 ? cn.GSTAmount : actualReversedGst,
                        FiscalYear = cn.FiscalYear,
                        IsReconciled = true
                    });
                }
            }

            // B. Fetch Customer Sales Returns (Credit Notes)
            var salesReturns = ActiveDb.Context.SalesReturns.AsNoTracking()
                .Include(s => s.Items)
                .Where(r => r.ReturnDate >= fromDate && r.ReturnDate <= toDate)
                .ToList();

            // Customer sales returns in range are added as credit rows too; these rows set no
            // PurchaseInvoiceId, and their query runs synchronously.
            foreach (var sr in salesReturns)
            {
                // Same per-return setting lookup and fallback rate as above.
                var defaultGst = await masterContext.Settings.AsNoTracking()
                    .Where(x => x.Key == (brand + "_Misc_DefaultGST"))
                    .Select(x => x.Value).FirstOrDefaultAsync();
                int fallbackRate = !string.IsNullOrWhiteSpace(defaultGst) && int.TryParse(defaultGst, out int r) ? r : 5;

                bool hasItems = false;
                if (sr.Items.Count > 0)
                {
                    // Only the fractional part of the return's round-off is spread over the items,
                    // rounded to two places away from zero, e.g. 3.47 gives 0.47 and -0.456 gives
                    // -0.46.
                    var roundingFraction = decimal.Round(sr.RoundOff - decimal.Truncate(sr.RoundOff), 2, MidpointRounding.AwayFromZero);

                    foreach (var item in sr.Items)
                    {
                        if (!productLookup.TryGetValue(item.ProductId, out var meta)) continue;
                        hasItems = true;
                        int gst = item.GSTRate > 0 ? item.GSTRate : (meta.Rate > 0 ? meta.Rate : fallbackRate);

                        decimal itemGrossTaxable = item.Qty * item.Rate;
                        // Each item gets a share of the fraction in proportion to its gross value,
                        // e.g. 0.40 with an item worth 250 of a 1,000 gross gives 0.10; a
                        // non-positive GrossAmount gives 0. Item tax is taken as stored, with no
                        // fallback calculation.
                        decimal proportionalRoundOff = sr.GrossAmount > 0 ? Math.Round(roundingFraction * (itemGrossTaxable / sr.GrossAmount), 2) : 0m;

                        list.Add(new GSTR2CreditDebitNote
                        {
                            SupplierId = sr.PartyId,
                            NoteType = "Credit",
                            ReasonCode = "Sales Return Credit Note (Customer Return)",
                            InvoiceNo = sr.CNNo,
                            InvoiceDate = sr.ReturnDate,
                            OriginalInvoiceNo = null,
                            HSNCode = meta.Code,
                            NoteTaxableValue = itemGrossTaxable,
                            VariationRoundOff = proportionalRoundOff,
                            NoteGSTAmount = item.GSTAmount, // Actual calculated sales tax
                            FiscalYear = sr.FiscalYear,
                            IsReconciled = true
                        });
                    }
                }

                // The header-level fallback carries the whole RoundOff, not just its fraction.
                if (!hasItems)
                {
                    decimal actualReversedGst = sr.TaxableAmount * fallbackRate / 100m;
                    list.Add(new GSTR2CreditDebitNote
                    {
                        SupplierId = sr.PartyId,
                        NoteType = "Credit",
                        ReasonCode = "Sales Return Credit Note (Customer Return)",
                        InvoiceNo = sr.CNNo,
                        InvoiceDate = sr.ReturnDate,
                        OriginalInvoiceNo = null,
                        HSNCode = null,
                        NoteTaxableValue = sr.TaxableAmount,
                        VariationRoundOff = sr.RoundOff,
                        NoteGSTAmount = sr.GSTAmount > 0 ? sr.GSTAmount : actualReversedGst,
                        FiscalYear = sr.FiscalYear,
                        IsReconciled = true
                    });
                }
            }

            // Rows from the three sources are interleaved by date, then by note number.
            return list.OrderBy(l => l.InvoiceDate).ThenBy(l => l.InvoiceNo).ToList();
        }

        /// <summary>
        /// Summarises sales to unregistered customers for GSTR-1 B2C small. It takes non-cancelled
        /// invoices in range from parties without a GSTIN and drops inter-state invoices above
        /// 250,000. The rest are grouped by place of supply and split into rate bands. Bands with
        /// the same place and rate are merged into one entry.
        /// </summary>
        public async Task<List<GSTR1B2CSmallEntry>> GenerateB2CSmallSummaryAsync(DateTime fromDate, DateTime toDate)
        {
            var entries = new List<GSTR1B2CSmallEntry>();

            var sales = await ActiveDb.Context.SalesInvoices.AsNoTracking()
                .Include(s => s.Items)
                .Where(s => s.InvoiceDate >= fromDate && s.InvoiceDate <= toDate && s.Status != InvoiceStatus.Cancelled)
                .ToListAsync();

            // Party id to GSTIN, GST status and state id.
            var parties = await ActiveDb.Context.Parties.AsNoTracking().ToDictionaryAsync(p => p.Id, p => new { p.GSTIN, p.GSTStatus, p.StateId });
            var firm = ActiveDb.CurrentFirm;
            // With no active firm the result is empty.
            if (firm == null) return entries;
            int? firmStateId = firm.StateId;

            // Try to filter sales to pure unregistered customers under the ₹2.5 lakh bulk transaction limit
            var eligible = sales.Where(si =>
            {
                // Invoices whose party is missing from the map are left out.
                if (!parties.TryGetValue(si.PartyId, out var p)) return false;
                
                bool hasGstin = !string.IsNullOrWhiteSpace(p.GSTIN) && p.GSTIN.Length >= 2;
                if (hasGstin) return false;

                // The inter-state limit applies only when both states are known; if either is null
                // the invoice stays in regardless of amount. For example, a NetTotal of 300,000 to
                // another state is dropped, while 250,000 exactly is kept.
                if (p.StateId != null && firmStateId != null)
                {
                    bool inter = p.StateId.Value != firmStateId.Value;
                    if (inter && si.NetTotal > 250000m) return false;
                }

                return true;
            }).ToList();

            // Group totals use the invoice headers' TaxableAmount and GSTAmount. Null, empty and
            // whitespace places of supply form separate groups here, but all of them read as
            // "Consumer" below.
            var groups = eligible.GroupBy(s => s.PlaceOfSupply)
                .Select(g => new { Place = g.Key, TaxableAmount = g.Sum(s => s.TaxableAmount), GSTAmount = g.Sum(s => s.GSTAmount) });

            foreach (var g in groups)
            {
                // A blank place of supply is reported as "Consumer".
                string place = string.IsNullOrWhiteSpace(g.Place) ? "Consumer" : g.Place;
                
                decimal totalGrossTaxable = 0m;
                decimal totalGst = 0m;

                // Re-selects the group's invoices by the normalised place name, so items and GST
                // are gathered per reported place.
                var detailed = eligible.Where(s => (string.IsNullOrWhiteSpace(s.PlaceOfSupply) ? "Consumer" : s.PlaceOfSupply) == place);
                foreach (var si in detailed)
                {
                    // Gross taxable value is quantity times rate summed over the items, before any
                    // discount that the header amount reflects.
                    totalGrossTaxable += si.Items.Sum(item => item.Qty * item.Rate);
                    totalGst += si.GSTAmount;
                }

                decimal implicitDiscount = totalGrossTaxable - g.TaxableAmount;

                // Each item gets a share of its invoice's GST in proportion to its gross value
                // over the group's total gross. Items are then banded by share divided by gross,
                // as a whole-number percent. Example with one invoice of GST 90 and items grossing
                // 300 and 200: the shares are 54 and 36, both band at 18, giving one line of
                // taxable 500 and tax 90.
                var lines = detailed
                    .SelectMany(si => si.Items.Select(item => new
                    {
                        Taxable = item.Qty * item.Rate,
                        Gst = si.GSTAmount * (totalGrossTaxable > 0 ? (item.Qty * item.Rate) / totalGrossTaxable : 0m)
                    }))
                    .GroupBy(i => i.Taxable > 0 ? Math.Round((i.Gst / i.Taxable) * 100m, 0) : 0m)
                    .Select(i => new { Rate = i.Key, Taxable = i.Sum(v => v.Taxable), Gst = i.Sum(v => v.Gst) })
                    .ToList();

                // When the group's invoices have no items, one line is built from the header
                // totals, at their implied rate, or at 5 when taxable value is zero.
                if (lines.Count == 0)
                {
                    lines.Add(new
                    {
                        Rate = g.TaxableAmount > 0 ? Math.Round((g.GSTAmount / g.TaxableAmount) * 100m, 0) : 5m,
                        Taxable = g.TaxableAmount,
                        Gst = g.GSTAmount
                    });
                }

                foreach (var line in lines)
                {
                    // Entries are merged on place and rate, so bands from different groups that
                    // resolve to the same place and rate add into one entry.
                    var existing = entries.FirstOrDefault(x => x.PlaceOfSupply == place && x.GSTRate == line.Rate);
                    if (existing != null)
                    {
                        existing.TaxableValue += line.Taxable;
                        existing.TaxAmount += line.Gst;
                    }
                    else
                    {
                        entries.Add(new GSTR1B2CSmallEntry
                        {
                            PlaceOfSupply = place,
                            GSTRate = line.Rate,
                            TaxableValue = line.Taxable,
                            TaxAmount = line.Gst
                        });
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Builds GSTR-2 annexure rows for the active firm's purchases. It adds one aggregate row
        /// for items marked not ITC-eligible, and one negative row per pending supplier credit note
        /// that is not tied to an invoice. It then adds the lines BuildEligibleLines produces for
        /// each non-cancelled invoice, with that invoice's pending credit notes attached. Rows are
        /// returned ordered by date, then invoice number.
        /// </summary>
        public async Task<List<GSTR2B2BEntry>> GenerateGSTR2AnnexureCAsync(DateTime fromDate, DateTime toDate)
        {
            var entries = new List<GSTR2B2BEntry>();
            using var masterContext = new MasterDbContext();

            var purchases = await ActiveDb.Context.PurchaseInvoices.AsNoTracking()
                .Include(p => p.Items)
                .Where(p => p.InvoiceDate >= fromDate && p.InvoiceDate <= toDate && p.Status != InvoiceStatus.Cancelled)
                .OrderBy(p => p.InvoiceDate)
                .ThenBy(p => p.InvoiceNo)
                .ToListAsync();

            // Pending ITC-reversal credit notes come from the master database, filtered only by
            // note date, note type and the pending flag.
            var supplierPending = await masterContext.GSTR2CreditDebitNotes.AsNoTracking()
                .Where(n => n.InvoiceDate >= fromDate && n.InvoiceDate <= toDate && n.NoteType == "Credit" && n.IsPendingITCReversal)
                .ToListAsync();

            var parties = await ActiveDb.Context.Parties.AsNoTracking()
                .ToDictionaryAsync(p => p.Id, p => p.GSTIN);

            // Pending notes with a positive PurchaseInvoiceId are attached to that invoice; the
            // rest become separate rows below.
            var invoicePendingCredits = supplierPending
                .Where(n => n.PurchaseInvoiceId > 0)
                .ToLookup(n => n.PurchaseInvoiceId);
            var pendingWithoutInvoice = supplierPending.Where(n => n.PurchaseInvoiceId <= 0);

            // IMS 2.2: Declared ineligible amounts — items explicitly tagged isItcEligible = false
            if (purchases.Count > 0)
            {
                var piIds = purchases.Select(p => p.Id).ToList();
                // Loads the ineligible items of the loaded invoices; this step is skipped when
                // there are no invoices.
                var items = await ActiveDb.Context.PurchaseInvoiceItems.AsNoTracking()
                    .Where(x => piIds.Contains(x.PurchaseInvoiceId) && !x.IsItcEligible)
                    .ToListAsync();

                // Taxable value is quantity × rate less discount, e.g. 10 × 100 − 50 = 950. With
                // GST of 114, both TotalITCAmount and IneligibleITC come to 1,064, the sum of
                // taxable value and tax.
                decimal taxableDec = items.Sum(x => (decimal)x.Qty * x.Rate - x.DiscountAmount);
                decimal gstDec = items.Sum(x => x.GSTAmount);
                decimal igstDec = items.Sum(x => x.IGSTAmount);
                decimal cgstDec = items.Sum(x => x.CGSTAmount);
                decimal sgstDec = items.Sum(x => x.SGSTAmount);

                if (taxableDec > 0 || gstDec > 0)
                {
                    // A single summary row dated toDate, carrying a fixed marker GSTIN and number
                    // instead of a real supplier.
                    entries.Add(new GSTR2B2BEntry
                    {
                        SupplierId = 0,
                        SupplierGSTIN = "IMS_DECLARED",
                        InvoiceNo = "IMS-DECL-INELIGIBLE",
                        InvoiceDate = toDate,
                        HSNCode = null,
                        TaxableValue = taxableDec,
                        IGSTAmount = igstDec,
                        CGSTAmount = cgstDec,
                        SGSTAmount = sgstDec,
                        TotalITCAmount = taxableDec + gstDec,
                        AdditionalITC = 0m,
                        IneligibleITC = taxableDec + gstDec,
                        ReconciliationType = "Declared",
                        IsReconciled = true
                    });
                }
            }

            // C. Add declared actionable pending supplier credit notes (Requires Reversal on GSTR-2 Summary Sheet)
            var pendingGroups = pendingWithoutInvoice
                .GroupBy(n => new {
                    SupplierGSTIN = n.SupplierId != null && parties.TryGetValue(n.SupplierId.Value, out var gstin) ? gstin : "URP",
                    n.InvoiceNo
                });

            // Each group is one supplier GSTIN and note number. "URP" is used only when the note
            // has no supplier id or the supplier is not among the parties; a known supplier with a
            // null GSTIN keeps that null. A group whose sums are both zero or negative is skipped.
            foreach (var pg in pendingGroups)
            {
                decimal taxableDec = pg.Sum(x => x.NoteTaxableValue);
                decimal gstDec = pg.Sum(x => x.NoteGSTAmount);

                if (taxableDec <= 0 && gstDec <= 0) continue;

                entries.Add(new GSTR2B2BEntry
                {
                    SupplierId = pg.First().SupplierId ?? 0,
                    SupplierGSTIN = pg.Key.SupplierGSTIN,
                    ReferenceInvoiceNo = pg.Key.InvoiceNo,
                    InvoiceNo = "RET-PENDING-" + pg.Key.InvoiceNo,
                    InvoiceDate = pg.First().InvoiceDate,
                    HSNCode = null,
                    TaxableValue = taxableDec,
                    IGSTAmount = 0m, // Tax type is indeterminate on aggregate grouping
                    CGSTAmount = 0m,
                    SGSTAmount = 0m,
                    TotalITCAmount = taxableDec + gstDec,
                    AdditionalITC = -(taxableDec + gstDec), // Renders declared pending credit notes as directly negative distinct lines
                    IneligibleITC = 0m,
                    ReconciliationType = "Manual",
                    IsReconciled = false
                });
            }

            foreach (var inv in purchases)
            {
                AccountCreditNote[]? extraCns = null;
                if (invoicePendingCredits.Contains(inv.Id))
                {
                    // Pending notes become unsaved AccountCreditNote objects carrying the party
                    // and amounts, with the party falling back to the invoice's supplier, for
                    // BuildEligibleLines to fold in.
                    extraCns = invoicePendingCredits[inv.Id]
                        .Select(n => new AccountCreditNote
                        {
                            PartyId = n.SupplierId ?? inv.SupplierId,
                            TaxableAmount = n.NoteTaxableValue,
                            GSTAmount = n.NoteGSTAmount
                        })
                        .ToArray();
                }

                // Queried once per invoice; the result is attached only to lines whose party is
                // the invoice's supplier.
                var xPang = await WrittenOffAdjustmentMath.GetMismatchPangAsync(masterContext, new[] { inv.InvoiceNo }, inv.Id);
                // An invoice not marked ITC-eligible passes a null eligible GSTIN.
                var lines = BuildEligibleLines<PurchaseInvoice>(inv, inv.ItemChargeLines, eligibleGstin: inv.IsItcEligible ? inv.PartyGSTIN : null, extraCreditNotes: extraCns);
                foreach (var l in lines)
                {
                    // Lines without a party take the invoice's supplier, which also makes them
                    // receive xPang below.
                    if (l.PartyId <= 0)
                        l.PartyId = inv.SupplierId;
                }

                foreach (var line in lines)
                {
                    // Lines where all four amounts are zero are left out.
                    if (line.TaxableValue == 0 && line.TotalITCAmount == 0 && line.AdditionalITC == 0 && line.IneligibleITC == 0)
                        continue;

                    // A line is pending when it carries negative additional ITC, or when a pending
                    // note on this invoice has the line's number. Pending lines are "Manual" and
                    // never reconciled; other lines count as reconciled only on confirmed
                    // invoices.
                    bool isPendingLine = line.AdditionalITC < 0m || supplierPending.Any(n => n.PurchaseInvoiceId == inv.Id && n.InvoiceNo == line.InvoiceNo);

                    entries.Add(new GSTR2B2BEntry
                    {
                        GstrCategory = line.GstrCategory,
                        PartyId = line.PartyId,
                        SupplierGSTIN = line.PartyGSTIN,
                        InvoiceNo = line.InvoiceNo,
                        InvoiceDate = line.InvoiceDate,
                        HSNCode = line.HSNCode,
                        TaxableValue = line.TaxableValue,
                        IGSTAmount = line.IGSTAmount,
                        CGSTAmount = line.CGSTAmount,
                        SGSTAmount = line.SGSTAmount,
                        TotalITCAmount = line.TotalITCAmount,
                        AdditionalITC = line.AdditionalITC,
                        IneligibleITC = line.IneligibleITC,
                        XPang = line.PartyId == inv.SupplierId ? xPang : null,
                        ReconciliationType = isPendingLine ? "Manual" : "Direct",
                        IsReconciled = inv.Status == InvoiceStatus.Confirmed && !isPendingLine
                    });
                }
            }

            // Stand-alone, declared and invoice rows are interleaved by date, then invoice number.
            return entries.OrderBy(e => e.InvoiceDate).ThenBy(e => e.InvoiceNo).ToList();
        }

        /// <summary>
        /// Builds the same annexure against a named firm database. The firm context is opened from
        /// firmDb and the current firm name and is disposed at the end, while pending credit notes
        /// and mismatch data still come from the master database. Every step matches the
        /// active-firm overload, so keeping the two results consistent means changing both.
        /// </summary>
        public async Task<List<GSTR2B2BEntry>> GenerateGSTR2AnnexureCAsync(string firmDb, DateTime fromDate, DateTime toDate)
        {
            var entries = new List<GSTR2B2BEntry>();
            var brand = ActiveDb.CurrentFirmName;
            using var ctx = new ObtaVexContext(DbContextOptionsBuilderHelper.Build(firmDb, brand));
            using var masterContext = new MasterDbContext();

            var purchases = await ctx.PurchaseInvoices.AsNoTracking()
                .Include(p => p.Items)
                .Where(p => p.InvoiceDate >= fromDate && p.InvoiceDate <= toDate && p.Status != InvoiceStatus.Cancelled)
                .OrderBy(p => p.InvoiceDate)
                .ThenBy(p => p.InvoiceNo)
                .ToListAsync();

            var supplierPending = await masterContext.GSTR2CreditDebitNotes.AsNoTracking()
                .Where(n => n.InvoiceDate >= fromDate && n.InvoiceDate <= toDate && n.NoteType == "Credit" && n.IsPendingITCReversal)
                .ToListAsync();

            // Parties come from the named firm, so the GSTINs on pending-note groups are resolved
            // against that firm.
            var parties = await ctx.Parties.AsNoTracking()
                .ToDictionaryAsync(p => p.Id, p => p.GSTIN);

            var invoicePendingCredits = supplierPending
                .Where(n => n.PurchaseInvoiceId > 0)
                .ToLookup(n => n.PurchaseInvoiceId);
            var pendingWithoutInvoice = supplierPending.Where(n => n.PurchaseInvoiceId <= 0);

            // IMS 2.2: Declared ineligible amounts — items explicitly tagged isItcEligible = false
            if (purchases.Count > 0)
            {
                var piIds = purchases.Select(p => p.Id).ToList();
                // Ineligible items are read from the named firm's context, matched to its loaded
                // invoices.
                var items = await ctx.PurchaseInvoiceItems.AsNoTracking()
                    .Where(x => piIds.Contains(x.PurchaseInvoiceId) && !x.IsItcEligible)
                    .ToListAsync();

                decimal taxableDec = items.Sum(x => (decimal)x.Qty * x.Rate - x.DiscountAmount);
                decimal gstDec = items.Sum(x => x.GSTAmount);
                decimal igstDec = items.Sum(x => x.IGSTAmount);
                decimal cgstDec = items.Sum(x => x.CGSTAmount);
                decimal sgstDec = items.Sum(x => x.SGSTAmount);

                if (taxableDec > 0 || gstDec > 0)
                {
                    entries.Add(new GSTR2B2BEntry
                    {
                        SupplierId = 0,
                        SupplierGSTIN = "IMS_DECLARED",
                        InvoiceNo = "IMS-DECL-INELIGIBLE",
                        InvoiceDate = toDate,
                        HSNCode = null,
                        TaxableValue = taxableDec,
                        IGSTAmount = igstDec,
                        CGSTAmount = cgstDec,
                        SGSTAmount = sgstDec,
                        TotalITCAmount = taxableDec + gstDec,
                        AdditionalITC = 0m,
                        IneligibleITC = taxableDec + gstDec,
                        ReconciliationType = "Declared",
                        IsReconciled = true
                    });
                }
            }

            // C. Add declared actionable pending supplier credit notes (Requires Reversal on GSTR-2 Summary Sheet)
            var pendingGroups = pendingWithoutInvoice
                .GroupBy(n => new {
                    SupplierGSTIN = n.SupplierId != null && parties.TryGetValue(n.SupplierId.Value, out var gstin) ? gstin : "URP",
                    n.InvoiceNo
                });

            foreach (var pg in pendingGroups)
            {
                decimal taxableDec = pg.Sum(x => x.NoteTaxableValue);
                decimal gstDec = pg.Sum(x => x.NoteGSTAmount);

                if (taxableDec <= 0 && gstDec <= 0) continue;

                entries.Add(new GSTR2B2BEntry
                {
                    SupplierId = pg.First().SupplierId ?? 0,
                    SupplierGSTIN = pg.Key.SupplierGSTIN,
                    ReferenceInvoiceNo = pg.Key.InvoiceNo,
                    InvoiceNo = "RET-PENDING-" + pg.Key.InvoiceNo,
                    InvoiceDate = pg.First().InvoiceDate,
                    HSNCode = null,
                    TaxableValue = taxableDec,
                    IGSTAmount = 0m, // Tax type is indeterminate on aggregate grouping
                    CGSTAmount = 0m,
                    SGSTAmount = 0m,
                    TotalITCAmount = taxableDec + gstDec,
                    AdditionalITC = -(taxableDec + gstDec), // Renders declared pending credit notes as directly negative distinct lines
                    IneligibleITC = 0m,
                    ReconciliationType = "Manual",
                    IsReconciled = false
                });
            }

            foreach (var inv in purchases)
            {
                AccountCreditNote[]? extraCns = null;
                if (invoicePendingCredits.Contains(inv.Id))
                {
                    extraCns = invoicePendingCredits[inv.Id]
                        .Select(n => new AccountCreditNote
                        {
                            PartyId = n.SupplierId ?? inv.SupplierId,
                            TaxableAmount = n.NoteTaxableValue,
                            GSTAmount = n.NoteGSTAmount
                        })
                        .ToArray();
                }

                var xPang = await WrittenOffAdjustmentMath.GetMismatchPangAsync(masterContext, new[] { inv.InvoiceNo }, inv.Id);
                // Same line building and party defaulting as in the active-firm version.
                var lines = BuildEligibleLines<PurchaseInvoice>(inv, inv.ItemChargeLines, eligibleGstin: inv.IsItcEligible ? inv.PartyGSTIN : null, extraCreditNotes: extraCns);
                foreach (var l in lines)
                {
                    if (l.PartyId <= 0)
                        l.PartyId = inv.SupplierId;
                }

                foreach (var line in lines)
                {
                    if (line.TaxableValue == 0 && line.TotalITCAmount == 0 && line.AdditionalITC == 0 && line.IneligibleITC == 0)
                        continue;

                    bool isPendingLine = line.AdditionalITC < 0m || supplierPending.Any(n => n.PurchaseInvoiceId == inv.Id && n.InvoiceNo == line.InvoiceNo);

                    entries.Add(new GSTR2B2BEntry
                    {
                        GstrCategory = line.GstrCategory,
                        PartyId = line.PartyId,
                        SupplierGSTIN = line.PartyGSTIN,
                        InvoiceNo = line.InvoiceNo,
                        InvoiceDate = line.InvoiceDate,
                        HSNCode = line.HSNCode,
                        TaxableValue = line.TaxableValue,
                        IGSTAmount = line.IGSTAmount,
                        CGSTAmount = line.CGSTAmount,
                        SGSTAmount = line.SGSTAmount,
                        TotalITCAmount = line.TotalITCAmount,
                        AdditionalITC = line.AdditionalITC,
                        IneligibleITC = line.IneligibleITC,
                        XPang = line.PartyId == inv.SupplierId ? xPang : null,
                        ReconciliationType = isPendingLine ? "Manual" : "Direct",
                        IsReconciled = inv.Status == InvoiceStatus.Confirmed && !isPendingLine
                    });
                }
            }

            return entries.OrderBy(e => e.InvoiceDate).ThenBy(e => e.InvoiceNo).ToList();
        }

        /// <summary>
        /// Returns a one-element list: 1 when any non-cancelled sale in range has an e-invoice with
        /// a non-empty IRN, otherwise 2 when any has a non-empty e-way bill number, otherwise 0.
        /// Any exception during the checks also yields 0. Nothing is awaited, so the work runs
        /// synchronously on the caller's thread.
        /// </summary>
        public async Task<List<int>> GetAvailableReturnPeriodAsync(DateTime fromDate, DateTime toDate)
        {
            try
            {

            // The master context holds the e-invoice and e-way bill records that are checked
            // against the firm's sale ids.
            using var masterContext = new MasterDbContext();
            
            // Get all sales invoice IDs in the date range
            var salesIds = ActiveDb.Context.SalesInvoices
                .Where(s => s.InvoiceDate >= fromDate && s.InvoiceDate <= toDate && s.Status != InvoiceStatus.Cancelled)
                .Select(s => s.Id)
                .ToList();

            // Check if any are linked in EInvoices with a valid IRN
            var hasEInvoice = salesIds.Any(id => masterContext.EInvoices.Any(e => e.SalesInvoiceId == id && e.IRN != null && e.IRN != ""));
            // Each check runs one master query per sale id and stops at the first match; an
            // e-invoice match returns before e-way bills are examined.
            if (hasEInvoice)
                return new List<int> { 1 };

            // Check if any are linked in EwayBills with a valid EWayBillNo
            var hasEWayBill = salesIds.Any(id => masterContext.EwayBills.Any(e => e.SalesInvoiceId == id && e.EWayBillNo != null && e.EWayBillNo != ""));
            // Reached only when no sale in range has an IRN.
            if (hasEWayBill)
                return new List<int> { 2 };

            // Default fallback
            return new List<int> { 0 };
        }
        catch
        {
            // Safe fallback
                return new List<int> { 0 };
            }
        }
    }
}
