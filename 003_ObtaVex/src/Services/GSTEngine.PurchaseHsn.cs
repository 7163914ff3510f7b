/*
 * Builds HSN-wise purchase summary rows from purchase invoices, supplier credit and debit notes
 * and purchase expense vouchers. Each document whose party has a usable GSTIN becomes one or more
 * intermediate lines keyed by HSN code and GST rate, with the document's header taxable and GST
 * totals spread across its item groups by AllocateHeader. Credit notes enter with negative amounts
 * and quantities, while debit notes and expense vouchers enter positive. All lines are then merged
 * by code and rate, with GST split into IGST or halved into CGST and SGST by the inter-state flag,
 * and the rows are sorted by code and then rate.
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
        public async Task<List<Models.DTOs.HSNSummaryRow>> GetHSNSummaryAsync(
            MasterDbContext masterContext,
            List<ObtaVex.Models.PurchaseInvoice> purchases,
            IEnumerable<ObtaVex.Models.AccountCreditNote> supplierCredits,
            IEnumerable<ObtaVex.Models.AccountDebitNote> supplierDebits,
            IEnumerable<ObtaVex.Models.PurchaseExpenseVoucher> purchaseExpenses,
            string firmGstin)
        {
            // Only products with an HSN link are loaded, so an item whose product has none cannot
            // take a code, description or unit from the master data.
            var productLookup = await masterContext.Products.AsNoTracking()
                .Where(p => p.HSNId != null)
                .Select(p => new { p.Id, p.HSNId, p.PrimaryUnit })
                .ToListAsync();
            var productDict = productLookup.ToDictionary(p => p.Id);

            // Loads HSNs and parties into in-memory dictionaries once, so the per-item lookups
            // below never query the database.
            var hsns = await masterContext.HSNs.AsNoTracking()
                .ToDictionaryAsync(h => h.Id);
            var parties = await masterContext.Parties.AsNoTracking()
                .Select(p => new { p.Id, p.GSTIN })
                .ToDictionaryAsync(p => p.Id, p => p.GSTIN);

            var lines = new List<(string Code, string Description, string UQC, 
                                   decimal Rate, decimal Qty, 
                                   decimal Taxable, decimal Gst, bool IsRegisteredSupply)>();

            foreach (var p in purchases)
            {
                // Invoices from parties that are missing, have a blank GSTIN or have one shorter
                // than two characters add nothing at all, not even header amounts.
                if (!parties.TryGetValue(p.PartyId, out var partyGstin) || 
                    string.IsNullOrWhiteSpace(partyGstin) || 
                    partyGstin.Length < 2) continue;

                // The flag is stored in the IsRegisteredSupply slot and later chooses between IGST
                // and the CGST/SGST halves.
                bool isInter = IsInterStateTransaction(partyGstin, firmGstin);

                // The code comes from the item's own HSNCode, else from the product's HSN, else
                // "UNASSIGNED". Grouping also keys on description and unit, so one code and rate
                // can yield several groups. Taxable is Amount minus GSTAmount (118 and 18 give
                // 100), and quantity adds free units.
                var itemGroups = (p.Items ?? new List<ObtaVex.Models.PurchaseInvoiceItem>())
                    .GroupBy(i => (
                        HSNCode: i.HSNCode ?? (productDict.TryGetValue(i.ProductId, out var ph) && ph.HSNId.HasValue && hsns.TryGetValue(ph.HSNId.Value, out var hc) ? hc.Code : "UNASSIGNED"),
                        GSTRate: i.GSTRate,
                        Description: (productDict.TryGetValue(i.ProductId, out var pd) && pd.HSNId.HasValue && hsns.TryGetValue(pd.HSNId.Value, out var hsn) ? hsn.Description ?? "" : "").Trim(),
                        UQC: (productDict.TryGetValue(i.ProductId, out var pu) ? pu.PrimaryUnit ?? "" : "").Trim().ToUpper()
                    ))
                    .Select(g => (
                        Key: (g.Key.HSNCode, g.Key.GSTRate),
                        TaxableValue: g.Sum(x => x.Amount - x.GSTAmount),
                        Gst: g.Sum(x => x.GSTAmount),
                        Quantity: g.Sum(x => x.Qty + x.FreeQty),
                        Description: g.Key.Description,
                        UQC: g.Key.UQC
                    ))
                    .ToList();

                // The header figures are passed to AllocateHeader so the invoice totals, not the
                // raw item sums, reach the summary.
                decimal invTaxable = InvoiceGstTaxable(p);
                decimal invGstAmt = p.GSTAmount;

                var parts = AllocateHeader(
                    itemGroups.Select(x => (x.Key, x.TaxableValue, x.Gst)).ToList(),
                    invTaxable, invGstAmt);

                // An invoice without items still counts its header amounts under "UNKNOWN" at rate
                // 0, unless both are zero.
                if (itemGroups.Count == 0)
                {
                    if (invTaxable != 0 || invGstAmt != 0)
                        lines.Add(("UNKNOWN", null, "NOS", 0m, 0m, invTaxable, invGstAmt, isInter));
                    continue;
                }

                // AllocateHeader returns one part per group in the groups' order, so each group
                // takes its own part even when several groups share one code and rate.
                foreach (var (part, match) in itemGroups.Zip(parts))
                {
                    lines.Add((part.Key.Item1, part.Description, part.UQC,
                               part.Key.Item2, part.Quantity,
                               match.Item2, match.Item3, isInter));
                }
            }

            // Shared by all three note and voucher kinds. The sign sets direction, and a zero sign
            // is treated as positive.
            void Collect(int partyId, decimal sign,
                IEnumerable<(string Code, decimal Rate, decimal Qty, decimal Taxable, decimal Gst)> noteItems,
                decimal headerTaxable,
                decimal headerGst)
            {
                if (!parties.TryGetValue(partyId, out var partyGstin) || 
                    string.IsNullOrWhiteSpace(partyGstin) || 
                    partyGstin.Length < 2) return;

                bool isInter = IsInterStateTransaction(partyGstin, firmGstin);

                // Null item lists become empty, which sends the header amounts to the "UNKNOWN"
                // line below.
                var items = (noteItems ?? Enumerable.Empty<(string, decimal, decimal, decimal, decimal)>()).ToList();
                // Absolute values force the direction from the sign, so a credit note with
                // SubTotal 500 and GST 90 contributes -500 and -90 whatever signs were stored.
                decimal invTaxable = Math.Abs(headerTaxable) * Math.Sign(sign != 0 ? sign : 1);
                decimal invGstAmt = Math.Abs(headerGst) * Math.Sign(sign != 0 ? sign : 1);

                var parts = AllocateHeader(
                    items.Select(x => ((x.Code, x.Rate), x.Taxable, x.Gst)).ToList(),
                    invTaxable, invGstAmt);

                if (items.Count == 0)
                {
                    if (invTaxable != 0 || invGstAmt != 0)
                        lines.Add(("UNKNOWN", null, "NOS", 0m, 0m, invTaxable, invGstAmt, isInter));
                    return;
                }

                foreach (var (it, match) in items.Zip(parts))
                {
                    // Note items use NOS as the unit with no description. Their quantity takes the
                    // same sign as the header amounts. Each item takes its own allocated part.
                    lines.Add((it.Code, null, "NOS", it.Rate,
                               Math.Abs(it.Qty) * Math.Sign(sign != 0 ? sign : 1),
                               match.Item2, match.Item3, isInter));
                }
            }

            // Supplier credit notes reduce the purchase totals.
            foreach (var n in supplierCredits)
            {
                Collect(n.PartyId, -1m,
                    (n.Items ?? new List<AccountCreditNoteItem>()).Select(i => (i.HSNCode, i.GSTRate, i.Qty, i.TaxableAmount, i.GSTAmount)),
                    n.SubTotal, n.TotalGSTAmount);
            }

            // Debit notes add to purchases, as do expense vouchers below.
            foreach (var n in supplierDebits)
            {
                Collect(n.PartyId, 1m,
                    (n.Items ?? new List<AccountDebitNoteItem>()).Select(i => (i.HSNCode, i.GSTRate, i.Qty, i.TaxableAmount, i.GSTAmount)),
                    n.SubTotal, n.TotalGSTAmount);
            }

            foreach (var v in purchaseExpenses)
            {
                Collect(v.PartyId, 1m,
                    (v.Items ?? new List<PurchaseExpenseVoucherItem>()).Select(i => (i.HSNCode, i.GSTRate, i.Qty, i.TaxableAmount, i.GSTAmount)),
                    v.SubTotal, v.TotalGSTAmount);
            }

            // Merging ignores description and unit. The first non-blank description and the first
            // line's unit win, and a null unit becomes "NOS". Flagged lines sum into IGST. The
            // rest are halved into CGST and SGST, each rounded to two places on its own.
            // RegisteredSupply is set true on every row.
            return lines
                .GroupBy(x => (x.Code, x.Rate))
                .Select(g => new Models.DTOs.HSNSummaryRow
                {
                    HSNCode = g.Key.Code,
                    Description = g.Select(x => x.Description).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)),
                    UQC = g.Select(x => x.UQC).FirstOrDefault() ?? "NOS",
                    TotalQuantity = g.Sum(x => x.Qty),
                    TaxableValue = Math.Round(g.Sum(x => x.Taxable), 2),
                    GSTRate = g.Key.Rate,
                    IGSTAmount = Math.Round(g.Where(x => x.IsRegisteredSupply).Sum(x => x.Gst), 2),
                    CGSTAmount = Math.Round(g.Where(x => !x.IsRegisteredSupply).Sum(x => x.Gst) / 2, 2),
                    SGSTAmount = Math.Round(g.Where(x => !x.IsRegisteredSupply).Sum(x => x.Gst) / 2, 2),
                    TotalTaxAmount = Math.Round(
                        g.Where(x => x.IsRegisteredSupply).Sum(x => x.Gst) +
                        g.Where(x => !x.IsRegisteredSupply).Sum(x => x.Gst), 2),
                    RegisteredSupply = true
                })
                .OrderBy(r => r.HSNCode)
                .ThenBy(r => r.GSTRate)
                .ToList();
        }
    }
}
