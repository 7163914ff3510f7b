using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.GSTReturns;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class GSTEngine : IGSTEngine
    {
        // ─── mirror supplier Bill + supp Credit/Debit into GSTR-2 HSN ───
        private async Task<List<HSNSummaryRow>> BuildPurchaseHsnSummary(MasterDbContext masterContext, List<PurchaseInvoice> purchases, string? firmGstin, IEnumerable<AccountCreditNote> supplierCredits, IEnumerable<AccountDebitNote> supplierDebits, IEnumerable<PurchaseExpenseVoucher>? purchaseExpenses)
        {
            // classify by product.Type: braded Goods/Service → products ; non-branded ServiceExpense → expenses
            var prodIds = purchases.SelectMany(p => p.Items).Where(i => i.ProductId != null).Select(i => i.ProductId!.Value).Concat(supplierCredits.Where(c => c.ProductId != null).Select(c => c.ProductId!.Value)).Concat(supplierDebits.Where(d => d.ProductId != null).Select(d => d.ProductId!.Value)).Distinct().ToList();
            var brandProducts = new Dictionary<int, Product>();  // Inventory Kinds (Stock toggle / Service)
            // Products are loaded with their Brand in a single query. The rest of the method reads
            // only this dictionary, and an id that is not found leaves p as null.
            if (prodIds.Count > 0) brandProducts = await masterContext.Products.AsNoTracking().Include(p => p.Brand).Where(p => prodIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

            var groups = new Dictionary<string, (string? hsn, string? unit, decimal rate, decimal taxable, decimal igst, decimal cgst, decimal sgst)>();
            void Add(string? key, string? hsn, string? unit, decimal rate, decimal taxable, decimal igst, decimal cgst, decimal sgst, string? toggle = null)
            {
                // Only the Inventory Kinds — Stock or Service — are valid GSTR-2 goods/services rows.
                // Expenses (Trading/Manufacturing) are never a stock Product; they live on the expense voucher
                // (PurchaseExpense*), so a "Trading Expenses"-toggle Stock row belongs in the Bill HSN, not here.
                if (toggle != null &&
                    !string.Equals(toggle, "Stock", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(toggle, "Service", StringComparison.OrdinalIgnoreCase))
                    return;
                // A null key creates a fresh group that is never stored. The write-back on the
                // next line then indexes the dictionary with null, which throws.
                if (key == null || !groups.TryGetValue(key, out var g)) { g = (hsn, unit, rate, 0, 0, 0, 0); if (key != null) groups[key] = g; }
                g.taxable += taxable; g.igst += igst; g.cgst += cgst; g.sgst += sgst; groups[key] = g;
            }
            foreach (var inv in purchases)
            {
                // A purchase without a GSTIN counts as intra-state, because
                // IsInterStateTransaction returns false for empty input.
                var inter = IsInterStateTransaction(inv.PartyGSTIN, firmGstin);
                foreach (var it in inv.Items)
                {
                    // A line without a product looks up id 0, which leaves p null, so the line is
                    // not branded and not a service.
                    brandProducts.TryGetValue(it.ProductId ?? 0, out var p); int? brand = p?.BrandId;
                    bool braded = brand != null, isSvc = p?.IsService == true;

                    // braded Stock/Service → products-side HSN ; Trading Expenses/Direct Expenses → expense-side export rows
                    if (braded)
                        Add($"B|{brand}|{it.GSTRate}", p?.Brand?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0m, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2);
                    else if (!isSvc)
                        Add($"P|{it.ProductId}|{it.GSTRate}", p?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0m, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2, p?.Toggle);
                        // non-branded Service → expense table export (ExpNeed)
                        else { var (eh, eu) = it.ProductId != null ? (p?.HSNCode, p?.Unit) : (GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(it.GSTCode, it.GSTRate, it.ProductName), (string?)null);
                                Add($"P|{it.ProductId}|{it.GSTRate}", eh, eu ?? it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0m, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2, p?.Toggle); }
                }
            }
            foreach (var cn in supplierCredits)
            {
                var inter = IsInterStateTransaction(cn.PartyGSTIN, firmGstin);
                brandProducts.TryGetValue(cn.ProductId ?? 0, out var p); int? brand = p?.BrandId;
                bool braded = brand != null, isSvc = p?.IsService == true;
                // Supplier credits go in with negative taxable value and tax, so they net against
                // the bill rows under the same key.
                if (braded) Add($"B|{brand}|{cn.GSTRate}", p?.Brand?.HSNCode, cn.Unit, cn.GSTRate, -NoteGstTaxable(cn), inter ? -cn.GSTAmount : 0, inter ? 0 : -cn.GSTAmount / 2, inter ? 0 : -cn.GSTAmount / 2);
                else if (!isSvc) Add($"P|{cn.ProductId}|{cn.GSTRate}", p?.HSNCode, cn.Unit, cn.GSTRate, -NoteGstTaxable(cn), inter ? -cn.GSTAmount : 0, inter ? 0 : -cn.GSTAmount / 2, inter ? 0 : -cn.GSTAmount / 2);
                else { var (eh, eu) = cn.ProductId != null ? (p?.HSNCode, p?.Unit) : (GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(cn.GSTCode, cn.GSTRate, cn.Particulars), (string?)null);
                        Add($"P|{cn.ProductId}|{cn.GSTRate}", eh, eu ?? cn.Unit, cn.GSTRate, -NoteGstTaxable(cn), inter ? -cn.GSTAmount : 0, inter ? 0 : -cn.GSTAmount / 2, inter ? 0 : -cn.GSTAmount / 2); }
            }
            foreach (var dn in supplierDebits)
            {
                var inter = IsInterStateTransaction(dn.PartyGSTIN, firmGstin);
                brandProducts.TryGetValue(dn.ProductId ?? 0, out var p); int? brand = p?.BrandId;
                bool braded = brand != null, isSvc = p?.IsService == true;
                if (braded) Add($"B|{brand}|{dn.GSTRate}", p?.Brand?.HSNCode, dn.Unit, dn.GSTRate, NoteGstTaxable(dn), inter ? dn.GSTAmount : 0, inter ? 0 : dn.GSTAmount / 2, inter ? 0 : dn.GSTAmount / 2);
                else if (!isSvc) Add($"P|{dn.ProductId}|{dn.GSTRate}", p?.HSNCode, dn.Unit, dn.GSTRate, NoteGstTaxable(dn), inter ? dn.GSTAmount : 0, inter ? 0 : dn.GSTAmount / 2, inter ? 0 : dn.GSTAmount / 2);
                else { var (eh, eu) = dn.ProductId != null ? (p?.HSNCode, p?.Unit) : (GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(dn.GSTCode, dn.GSTRate, dn.Particulars), (string?)null);
                        Add($"P|{dn.ProductId}|{dn.GSTRate}", eh, eu ?? dn.Unit, dn.GSTRate, NoteGstTaxable(dn), inter ? dn.GSTAmount : 0, inter ? 0 : dn.GSTAmount / 2, inter ? 0 : dn.GSTAmount / 2); }
            }

            // Purchase Expense — separate business line, folded into the same HSN/SAC bucket
            // as Bills/Brands (Trading Expenses, Direct Expenses, Service Expense — all go to GSTR-2)
            if (purchaseExpenses != null)
            {
                foreach (var ev in purchaseExpenses)
                {
                    var inter = IsInterStateTransaction(ev.PartyGSTIN, firmGstin);
                    foreach (var it in ev.Items)
                    {
                        // Disabled toggle / not checked for return = skipped from GSTR-2 (no ITC expected)
                        if (it.IncludeInGstr2 != true) continue;

                        // Resolve the Product (stock/service side) — a branded one takes the Brand HSN.
                        brandProducts.TryGetValue(it.ProductId ?? 0, out var p);
                        int? brand = p?.BrandId;
                        // A null product also counts as an expense, so any line without a product
                        // reaches the expense branch and is skipped before the untagged-charge
                        // branch below.
                        var isExpense = !string.Equals(p?.Toggle, "Stock", StringComparison.OrdinalIgnoreCase) &&
                                        !string.Equals(p?.Toggle, "Service", StringComparison.OrdinalIgnoreCase);
                        if (brand != null)
                            Add($"B|{brand}|{it.GSTRate}", p?.Brand?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2);
                        else if (isExpense)
                        {
                            // Expense items are recorded on the expense voucher (PurchaseExpense*), not the
                            // Purchase Bill, so they feed ONLY that export. Keeping them out of the Bill groups
                            // here stops the same expense being counted a second time in GSTR-2.
                        }
                        else if (it.ProductId != null)
                            Add($"P|{it.ProductId}|{it.GSTRate}", p?.HSNCode, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2, p?.Toggle);
                        else
                        {
                            // Untagged historical charges (HSN/Description on MultipleExpense only): guess SAC like Sales NM-linked lines.
                            var gHsn = GstHsnMigrationService.GuessDefaultHsnForLegacyUnknownLine(GstHsnMigrationService.NormalizeDisplayedGstCode(it.GSTCode, it.GSTRate), it.GSTRate, it.Description ?? "");

                            Add($"P|{it.ProductId}|{it.GSTRate}", gHsn, it.Unit, it.GSTRate, it.TaxableValue, inter ? it.GSTAmount : 0, inter ? 0 : it.GSTAmount / 2, inter ? 0 : it.GSTAmount / 2);
                        }
                    }
                }
            }

            var result = new List<HSNSummaryRow>();
            // Every purchase row is labelled "Goods", whatever its product kind.
            foreach (var (k, v) in groups)
                result.Add(new HSNSummaryRow { HSNCode = v.hsn ?? "", Description = "Goods", Rate = v.rate, TaxableValue = v.taxable, IntegratedTax = v.igst, CentralTax = v.cgst, StateTax = v.sgst, UQC = !string.IsNullOrWhiteSpace(v.unit) ? v.unit! : "NOS-NUMBERS" });
            return result;
        }
    }
}
