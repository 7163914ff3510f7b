/*
 * Builds an HSN-wise sales summary for a date range. Parties, products and HSN entries come from
 * the master database, and sales invoices, credit notes and customer account credit and debit
 * notes come from the active year database. Each document's lines are grouped by code and rate,
 * AllocateHeader spreads the header taxable value and GST over those groups, and the results are
 * added into one dictionary of rows shared by the local functions through closure. At the end rows
 * are rounded to two places, sorted by code and rate, and rounding remainders are moved so the tax
 * components match the rounded totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services
{
    public partial class GSTEngine : IGSTEngine
    {
        /// <summary>
        /// Builds one summary row per (HSN code, GST rate, inter-state flag, registered buyer) from
        /// sales invoices, credit notes, and customer account credit/debit notes in the range. Both
        /// date bounds are inclusive, so a toDate carrying a time of day drops later entries on that day.
        /// </summary>
        public async Task<List<HSNSummaryRow>> GenerateHSNSummaryAsync(DateTime fromDate, DateTime toDate)
        {
            // Every query below needs both databases, so the method fails before any work when the
            // manager is absent.
            if (_dbManager == null)
            {
                throw new InvalidOperationException(
                    "Database manager is required for GSTR report generation. Use the constructor that accepts IDatabaseManager.");
            }

            // Both contexts are disposed when the method returns; every query and every local
            // function call happens before that return.
            using var yearDb = _dbManager.GetActiveYearContext();
            using var masterDb = _dbManager.GetMasterContext();

            string firmGstin = GetFirmGstin();

            // Build lookup dictionaries from master DB (Party, Product, HSN are global)
            var partyGstinLookup = (await masterDb.Parties.Select(p => new { p.Id, p.GSTIN })
                .ToListAsync())
                .ToDictionary(p => p.Id, p => p.GSTIN);
            // A party missing here, or one whose state is null, fails the int pattern tests below,
            // so a sale to it counts as intra-state.
            var partyStateLookup = await masterDb.Parties.ToDictionaryAsync(p => p.Id, p => p.StateId);
            var firmStateId = _firmContext?.GetActiveFirm()?.StateId;

            // Only products with an HSN id enter this lookup, so any other product later resolves
            // to the code UNKNOWN and the unit NOS.
            var productHsnLookup = (await masterDb.Products
                .Where(p => p.HSNId != null)
                .Select(p => new { p.Id, p.HSNId, p.PrimaryUnit })
                .ToListAsync())
                .ToDictionary(p => p.Id, p => new { p.HSNId, p.PrimaryUnit });

            var hsnLookup = (await masterDb.HSNs.AsNoTracking().ToListAsync())
                .ToDictionary(h => h.Id, h => h);

            // The invoice query passes the loaded stock-only sales series ids and false to
            // FilterSalesInvoices. It then flattens each invoice into one element per item, so an
            // invoice without items contributes nothing. Item taxable is Amount minus GSTAmount,
            // e.g. 118 − 18 = 100.
            var stockOnly = StockOnlySeriesHelper.Load(yearDb);

            // Sales invoices are per-year — query from year DB
            var invoiceItems = await StockOnlySeriesHelper.FilterSalesInvoices(yearDb.SalesInvoices
                .Where(si => si.InvoiceDate >= fromDate && si.InvoiceDate <= toDate),
                stockOnly.StockOnlySalesSeriesIds, false)
                .SelectMany(si => si.Items, (si, item) => new
                {
                    item.ProductId,
                    item.Qty,
                    InvoiceId = si.Id,
                    HeaderTaxable = si.SubTotal - si.Discount + si.OtherCharges,
                    HeaderGst = si.GSTAmount,
                    item.FreeQty,
                    item.GSTAmount,
                    Taxable = item.Amount - item.GSTAmount,
                    item.GSTRate,
                    PartyId = si.PartyId
                })
                .ToListAsync();

            // Rows are keyed by code, rate, inter-state flag and registered flag, so the same HSN
            // and rate can appear up to four times.
            var rows = new Dictionary<(string HSNCode, decimal GSTRate, bool IsIGST, bool Registered), HSNSummaryRow>();

            foreach (var invoiceGroup in invoiceItems.GroupBy(x => x.InvoiceId))
            {
                // Header fields are copied onto every element of one invoice, so the first element
                // supplies them.
                var invoiceHeader = invoiceGroup.First();

                string? partyGstin = partyGstinLookup.TryGetValue(invoiceHeader.PartyId, out string? _pgt) ? _pgt : null;

                // A party with no GSTIN, or one shorter than two characters, is compared by state
                // with the firm, as GSTR-1 places it; with either state unknown it is intra-state.
                bool partyHasGstin = !string.IsNullOrWhiteSpace(partyGstin) && partyGstin.Length >= 2;
                // Registered parties are placed by GSTIN. Others are inter-state only when both
                // the party's and the firm's state ids are known and differ.
                bool isInterState = partyHasGstin ? IsInterStateTransaction(partyGstin!, firmGstin)
                    : partyStateLookup.GetValueOrDefault(invoiceHeader.PartyId) is int partyState && firmStateId is int firmState && partyState != firmState;

                var itemsWithGstInvoice = invoiceGroup
                    .GroupBy(x =>
                    {
                        // A product absent from the lookup leaves productHsn null, giving hsnId
                        // null and the code UNKNOWN.
                        productHsnLookup.TryGetValue(x.ProductId, out var productHsn);
                        int? hsnId = productHsn?.HSNId;
                        string code = hsnId.HasValue && hsnLookup.TryGetValue(hsnId.Value, out var h) ? h.Code : "UNKNOWN";
                        return new { Code = code, x.GSTRate, HSNId = hsnId, PrimaryUnit = productHsn?.PrimaryUnit };
                    })
                    .Select(g => (Key: (g.Key.Code, g.Key.GSTRate),
                                  Taxable: g.Sum(x => x.Taxable),
                                  GSTAmount: g.Sum(x => x.GSTAmount),
                                  Qty: g.Sum(x => x.Qty + x.FreeQty),
                                  g.Key.HSNId,
                                  g.Key.PrimaryUnit))
                    .ToList();

                // The header taxable value is SubTotal − Discount + OtherCharges, e.g. 1000 − 50 +
                // 20 = 970. It is handed to AllocateHeader with the header GST, and Item2 and
                // Item3 of each result are used as that part's taxable value and GST.
                var allocated = AllocateHeader(itemsWithGstInvoice.Select(p => (p.Key, p.Taxable, p.GSTAmount)).ToList(),
                    invoiceHeader.HeaderTaxable, invoiceHeader.HeaderGst);

                // AllocateHeader returns one entry per part in the parts' order, so each part takes
                // its own entry even when parts of two HSN ids or units share one code and rate.
                foreach (var (part, a) in itemsWithGstInvoice.Zip(allocated))
                {
                    // The description comes from the HSN entry of this part's own HSN id, not from
                    // the code string.
                    string? description = null;
                    if (part.HSNId.HasValue && hsnLookup.TryGetValue(part.HSNId.Value, out var hsn))
                        description = hsn.Description;

                    // A part with no product unit is recorded under NOS. The party's GSTIN status
                    // and inter-state flag pick the row.
                    AddOrUpdateRow_InvoiceHsn(part.Key.Code, description, part.PrimaryUnit ?? "NOS", part.Key.GSTRate, partyHasGstin, isInterState,
                        part.Qty, a.Item2, a.Item3);
                }
            }

            // Sales returns: credit notes in year DB. Negative taxable/tax; qty includes free qty.
                   var creditNotes = await yearDb.CreditNotes.AsNoTracking()
                       .Include(n => n.Items)
                       .Where(n => n.NoteDate >= fromDate && n.NoteDate <= toDate)
                       .ToListAsync();

            // All credit notes in the range are taken, with no customer or GST filter. Passing
            // null for hsnLookup makes each line resolve its code through its product, and
            // quantity adds free quantity.
            foreach (var note in creditNotes)
            {
                AccumulateAccountNoteRows(
                    party: note.PartyId,
                    taxable: NoteGstTaxable(note),
                    month: note.GSTAmount,
                    sign: -1m,
                    lineGst: (note.Items ?? new List<CreditNoteItem>()).Select(i => (i.ProductId, i.GSTRate, i.Amount, i.GSTAmount, i.Qty + i.FreeQty)),
                    hsnLookup: null);
            }

            // Account credit notes for customers with GST: taxable = SubTotal, GST = TotalGSTAmount.
            // Fold into the same (HSN, GSTRate, IsIGST, Registered) rows.
            var accountCreditNotes = await yearDb.AccountCreditNotes.AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.IsForCustomer && n.IsGSTApplicable
                            && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();

            // Every line gets ProductId 0 and the code list has one entry per line, so each line
            // takes its item HSNCode (blank becomes UNKNOWN), the unit NOS and no description.
            foreach (var note in accountCreditNotes)
            {
                AccumulateAccountNoteRows(
                    party: note.PartyId,
                    taxable: note.SubTotal,
                    month: note.TotalGSTAmount,
                    sign: -1m,
                    lineGst: (note.Items ?? new List<AccountCreditNoteItem>())
                        .Select(i => (ProductId: 0, i.GSTRate, i.TaxableAmount, i.GSTAmount, i.Qty)),
                    hsnLookup: (note.Items ?? new List<AccountCreditNoteItem>())
                        .Select(i => string.IsNullOrWhiteSpace(i.HSNCode) ? "UNKNOWN" : i.HSNCode));
            }

            // Account debit notes are outward supplies (added sales).
            var accountDebitNotes = await yearDb.AccountDebitNotes.AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.IsForCustomer && n.IsGSTApplicable
                            && n.NoteDate >= fromDate && n.NoteDate <= toDate)
                .ToListAsync();

            // Sign +1 adds debit notes to the rows, the opposite of both credit note loops above.
            foreach (var note in accountDebitNotes)
            {
                AccumulateAccountNoteRows(
                    party: note.PartyId,
                    taxable: note.SubTotal,
                    month: note.TotalGSTAmount,
                    sign: 1m,
                    lineGst: (note.Items ?? new List<AccountDebitNoteItem>())
                        .Select(i => (ProductId: 0, i.GSTRate, i.TaxableAmount, i.GSTAmount, i.Qty)),
                    hsnLookup: (note.Items ?? new List<AccountDebitNoteItem>())
                        .Select(i => string.IsNullOrWhiteSpace(i.HSNCode) ? "UNKNOWN" : i.HSNCode));
            }

            // Round each row, then push any rounding remainder onto the last row.
            decimal totalComputed = rows.Values.Sum(r => r.CGSTAmount + r.SGSTAmount + r.IGSTAmount);
            var result = rows.Values
                .Select(r =>
                {
                    // lineTax is rounded from the unrounded sum before the components are rounded.
                    // E.g. CGST 0.125 and SGST 0.125 give lineTax 0.25, but each rounds to 0.12
                    // under the default to-even rounding, leaving a drift of 0.01.
                    decimal lineTax = Math.Round(r.CGSTAmount + r.SGSTAmount + r.IGSTAmount, 2);
                    r.TaxableValue = Math.Round(r.TaxableValue, 2);
                    r.CGSTAmount = Math.Round(r.CGSTAmount, 2);
                    r.SGSTAmount = Math.Round(r.SGSTAmount, 2);
                    r.IGSTAmount = Math.Round(r.IGSTAmount, 2);
                    decimal drift = lineTax - (r.CGSTAmount + r.SGSTAmount + r.IGSTAmount);
                    // The drift goes to IGST when the row has IGST, else to SGST. In the example
                    // SGST becomes 0.13, so the components again sum to lineTax.
                    if (r.IGSTAmount != 0m)
                        r.IGSTAmount += drift;
                    else
                        r.SGSTAmount += drift;
                    // After the drift fix, TotalTaxAmount equals the sum of the three rounded
                    // components.
                    r.TotalTaxAmount = lineTax;
                    return r;
                })
                .OrderBy(r => r.HSNCode).ThenBy(r => r.GSTRate)
                .ToList();

            // Rounding per row can still miss the rounded grand total. E.g. two rows of 0.004 each
            // round to 0.00, but the grand total 0.008 rounds to 0.01, leaving 0.01 to place.
            decimal totalStored = Math.Round(totalComputed, 2);
            decimal totalAfterDriftFix = result.Sum(r => r.TotalTaxAmount);
            decimal tailResidual = totalStored - totalAfterDriftFix;
            if (tailResidual != 0m && result.Count > 0)
            {
                // The residual lands on the last row after sorting by code and rate, again on IGST
                // when present, else on SGST.
                var last = result[^1];
                if (last.IGSTAmount != 0m)
                    last.IGSTAmount += tailResidual;
                else
                    last.SGSTAmount += tailResidual;
                last.TotalTaxAmount += tailResidual;
            }

            return result;

            // Adds one HSN/rate part to its (HSN, rate, IGST, registered) row, creating the row on
            // first use. Intra-state tax is split evenly between CGST and SGST.
            void AddOrUpdateRow_InvoiceHsn(string code, string? description, string uqc, decimal gstRate,
                bool registered, bool isIgst, decimal qty, decimal taxable, decimal gst)
            {
                // Description and unit are set only when the row is created, so later parts with
                // other values do not change them.
                var key = (code, gstRate, isIgst, registered);
                if (!rows.TryGetValue(key, out var row))
                {
                    row = new HSNSummaryRow
                    {
                        HSNCode = code,
                        Description = description,
                        UQC = uqc,
                        GSTRate = gstRate,
                        Rate = gstRate,
                        RegisteredSupply = registered
                    };
                    rows[key] = row;
                }
                row.TotalQuantity += qty;
                row.TaxableValue += taxable;
                if (isIgst)
                    row.IGSTAmount += gst;
                else
                {
                    // Each half is stored unrounded, e.g. 10.01 gives 5.005 and 5.005. The final
                    // rounding and drift step settles the odd paisa.
                    row.CGSTAmount += gst / 2m;
                    row.SGSTAmount += gst / 2m;
                }
            }

            // Resolves a product's HSN entry and unit from the master lookups.
            (string Code, string? Description, string Uqc) ResolveProductHsn(int productId)
            {
                // A product absent from the lookup, or one whose HSN id has no entry, yields
                // UNKNOWN with no description.
                productHsnLookup.TryGetValue(productId, out var productHsn);
                int? hsnId = productHsn?.HSNId;
                if (hsnId.HasValue && hsnLookup.TryGetValue(hsnId.Value, out var h))
                    return (h.Code, h.Description, productHsn?.PrimaryUnit ?? "NOS");
                return ("UNKNOWN", null, productHsn?.PrimaryUnit ?? "NOS");
            }

            // Spreads a note's header taxable value and GST over its lines grouped by HSN and
            // rate, with the sign of the caller (-1 reduces the rows, +1 adds to them). Lines
            // take their code from hsnLookup when the note carries codes per line, else from
            // the product.
            void AccumulateAccountNoteRows(int party, decimal taxable, decimal month, decimal sign,
                IEnumerable<(int ProductId, decimal GSTRate, decimal Taxable, decimal GSTAmount, decimal Qty)> lineGst,
                IEnumerable<string>? hsnLookup)
            {
                // Registration and the inter-state test follow the same rules as for invoices,
                // applied to the note's party.
                string? gstin = partyGstinLookup.TryGetValue(party, out string? _g) ? _g : null;
                bool registered = !string.IsNullOrWhiteSpace(gstin) && gstin.Length >= 2;
                bool isIgst = registered ? IsInterStateTransaction(gstin!, firmGstin)
                    : partyStateLookup.GetValueOrDefault(party) is int partyState && firmStateId is int firmState && partyState != firmState;

                var lines = lineGst.ToList();
                var codes = hsnLookup?.ToList();
                var groups = lines
                    .Select((l, i) =>
                    {
                        // A code list shorter than the lines leaves the extra lines to product
                        // resolution; with ProductId 0 those resolve through the product lookup by
                        // id 0.
                        var resolved = codes != null && i < codes.Count
                            ? (Code: codes[i], Description: null, Uqc: "NOS")
                            : ResolveProductHsn(l.ProductId);
                        return (resolved.Code, resolved.Description, resolved.Uqc, l.GSTRate, l.Taxable, l.GSTAmount, l.Qty);
                    })
                    .GroupBy(x => (x.Code, x.GSTRate))
                    .Select(g => (Key: g.Key, Taxable: g.Sum(x => x.Taxable), GSTAmount: g.Sum(x => x.GSTAmount), Qty: g.Sum(x => x.Qty),
                                  Description: g.First().Description, Uqc: g.First().Uqc))
                    .ToList();

                // Taking the absolute value before applying the sign fixes the direction by the
                // caller, whatever sign the note stores.
                decimal headerTaxable = Math.Abs(taxable) * sign;
                decimal headerGst = Math.Abs(month) * sign;
                // A note with no lines still records a nonzero header as an UNKNOWN row at rate 0
                // with zero quantity.
                if (groups.Count == 0)
                {
                    if (headerTaxable != 0 || headerGst != 0)
                        AddOrUpdateRow_InvoiceHsn("UNKNOWN", null, "NOS", 0m, registered, isIgst, 0m, headerTaxable, headerGst);
                    return;
                }

                // Line sums are multiplied by the sign too, so the parts and the header totals
                // given to AllocateHeader share one direction.
                var parts = AllocateHeader(groups.Select(g => (g.Key, g.Taxable * sign, g.GSTAmount * sign)).ToList(), headerTaxable, headerGst);
                foreach (var g in groups)
                {
                    // Group keys are unique because they come from GroupBy on code and rate, so
                    // matching by key finds the entry for this group.
                    var a = parts.First(x => x.Key.Code == g.Key.Code && x.Key.GSTRate == g.Key.GSTRate);
                    AddOrUpdateRow_InvoiceHsn(g.Key.Code, g.Description, g.Uqc, g.Key.GSTRate, registered, isIgst,
                        g.Qty * sign, a.Taxable, a.Gst);
                }
            }
        }
    }
}
