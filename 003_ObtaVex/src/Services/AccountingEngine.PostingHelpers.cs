/*
 * Builds the individual ledger lines that the accounting engine's voucher posting collects into a
 * list: party, cash or bank, GST, levy and round-off lines. Each helper appends to or returns
 * LedgerPosting objects created through CreatePosting, which stamps the voucher fields and
 * truncates the narration. Levy lines go to a ledger taken from the levy-type map built by
 * LoadLevyLedgerAccounts, or else to a system ledger role resolved through _systemLedgerAccounts.
 * The round-off helper sums every line already in the list, so it must be called after all other
 * lines for the voucher have been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    /// <summary>
    /// Central accounting posting engine (Tally/Busy-like).
    /// Every business voucher flows through ledger postings here.
    /// </summary>
    public partial class AccountingEngine : IAccountingEngine
    {
        /// <summary>
        /// Posts optional levy (Add / Subtract).
        /// </summary>
        private void PostSignedLevyForPurchase(
            List<LedgerPosting> postings,
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            string levyCode,
            IReadOnlyDictionary<string, int?> levyAccounts,
            SystemLedgerRole fallbackRole,
            InvoiceLevyPostingHelper.SignedLevyAmount levy,
            string narration)
        {
            // Zero and negative amounts add no line, so a levy can never post a negative debit or
            // credit.
            if (levy.Amount <= 0)
            {
                return;
            }

            // Add puts the amount on the debit side and Subtract on the credit side; only one of
            // the two is non-zero.
            var debit = levy.Sign == LevySign.Add ? levy.Amount : 0m;
            var credit = levy.Sign == LevySign.Subtract ? levy.Amount : 0m;

            postings.Add(CreateLevyPosting(
                postingDate, voucherType, voucherId, voucherNo,
                levyCode, levyAccounts, fallbackRole,
                debit, credit, narration));
        }

        /// <summary>
        /// If total debit != total credit, posts one Round Off line.
        /// </summary>
        private void PostBalancingRoundOff(
            List<LedgerPosting> postings,
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            string narration)
        {
            var totalDebit = postings.Sum(p => p.DebitAmount);
            var totalCredit = postings.Sum(p => p.CreditAmount);
            // Math.Round on decimal uses banker's rounding, so a gap under half a paisa disappears
            // and an exact 0.005 becomes 0.00 with no line posted.
            var diff = Math.Round(totalDebit - totalCredit, 2);
            if (diff == 0)
            {
                return;
            }

            // The line goes on whichever side closes the gap: debits 1000.40 against credits
            // 1000.00 give diff 0.40, posted as a 0.40 credit to the rounding ledger.
            postings.Add(CreateSystemPosting(
                postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.RoundingAccount,
                diff < 0 ? Math.Abs(diff) : 0,
                diff > 0 ? diff : 0,
                narration + " (Round Off)"));
        }

        private Dictionary<string, int?> LoadLevyLedgerAccounts()
        {
            // Levy types are read from the master database, not the company database, and the
            // context is disposed before the map is returned.
            using (var masterContext = _databaseManager.GetMasterContext())
            {
                // Only levy types with a linked party are kept, keyed by code ignoring case;
                // ToDictionary throws if two codes differ only by case or repeat.
                return masterContext.LevyTypes.AsNoTracking()
                    .Where(t => t.PartyId != null)
                    .ToDictionary(
                        t => t.Code,
                        t => t.PartyId,
                        StringComparer.OrdinalIgnoreCase);
            }
        }

        private LedgerPosting CreateLevyPosting(
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            string levyCode,
            IReadOnlyDictionary<string, int?> levyAccounts,
            SystemLedgerRole fallbackRole,
            decimal debitAmount,
            decimal creditAmount,
            string narration)
        {
            // A null party id fails the > 0 test, so a mapped code without a usable party still
            // falls back to the system role.
            if (levyAccounts.TryGetValue(levyCode, out var ledgerPartyId) && ledgerPartyId > 0)
                return CreatePosting(postingDate, voucherType, voucherId, voucherNo,
                    ledgerPartyId, debitAmount, creditAmount, narration);

            return CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                fallbackRole, debitAmount, creditAmount, narration);
        }

        private LedgerPosting CreateSystemPosting(
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            SystemLedgerRole role,
            decimal debitAmount,
            decimal creditAmount,
            string narration)
        {
            // The party id comes from the system ledger role mapping, so every role passed here
            // must resolve there to get a real ledger.
            return CreatePosting(postingDate, voucherType, voucherId, voucherNo,
                _systemLedgerAccounts.GetPartyId(role), debitAmount, creditAmount, narration);
        }

        private void AddGstCreditPostings(
            List<LedgerPosting> postings,
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            GSTBreakdown gstBreakdown,
            string narration)
        {
            // One credit line is posted per non-zero GST component, and zero or negative
            // components are skipped.
            if (gstBreakdown.CGSTAmount > 0)
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    SystemLedgerRole.CgstAccount, 0, gstBreakdown.CGSTAmount, narration));
            if (gstBreakdown.SGSTAmount > 0)
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    SystemLedgerRole.SgstAccount, 0, gstBreakdown.SGSTAmount, narration));
            if (gstBreakdown.IGSTAmount > 0)
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    SystemLedgerRole.IgstAccount, 0, gstBreakdown.IGSTAmount, narration));
        }

        private void AddGstDebitPostings(
            List<LedgerPosting> postings,
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            GSTBreakdown gstBreakdown,
            string narration)
        {
            // Debit-side counterpart of AddGstCreditPostings, with the same
            // one-line-per-positive-component rule.
            if (gstBreakdown.CGSTAmount > 0)
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    SystemLedgerRole.CgstAccount, gstBreakdown.CGSTAmount, 0, narration));
            if (gstBreakdown.SGSTAmount > 0)
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    SystemLedgerRole.SgstAccount, gstBreakdown.SGSTAmount, 0, narration));
            if (gstBreakdown.IGSTAmount > 0)
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    SystemLedgerRole.IgstAccount, gstBreakdown.IGSTAmount, 0, narration));
        }

        private static LedgerPosting CreatePosting(
            DateTime postingDate,
            string voucherType,
            int voucherId,
            string voucherNo,
            int? partyId,
            decimal debitAmount,
            decimal creditAmount,
            string narration)
        {
            // CreatedDate uses local server time, while PostingDate carries the voucher's own
            // date.
            return new LedgerPosting
            {
                PostingDate = postingDate,
                VoucherType = voucherType,
                VoucherId = voucherId,
                VoucherNo = voucherNo,
                PartyId = partyId,
                DebitAmount = debitAmount,
                CreditAmount = creditAmount,
                Narration = TruncateLedgerNarration(narration),
                CreatedDate = DateTime.Now
            };
        }

        /// <summary>
        /// Keeps ledger posting narrations within DB limits (default 500 characters).
        /// </summary>
        private static string TruncateLedgerNarration(string narration, int maxLen = 500)
        {
            // Null and empty narrations are passed through unchanged.
            if (string.IsNullOrEmpty(narration))
            {
                return narration;
            }
            // A 620-character narration keeps its first 500 characters; anything up to the limit
            // is returned as is.
            return narration.Length <= maxLen ? narration : narration.Substring(0, maxLen);
        }

        // ---------- GST split from line items ----------
        // Uses item-level CGST/SGST/IGST; as a last resort falls back to splitting GSTAmount.
        private static decimal SumItemTaxableAmounts<T>(List<T> items) where T : class
        {
            // A null or empty list gives a taxable total of zero.
            if (items == null || items.Count == 0)
            {
                return 0m;
            }

            var taxable = 0m;
            foreach (var item in items)
            {
                switch (item)
                {
                    case SalesInvoiceItem saleItem:
                        // Sales item Amount is treated as tax-inclusive: Amount 1180 with
                        // GSTAmount 180 gives 1000 taxable.
                        taxable += saleItem.Amount - saleItem.GSTAmount;
                        break;
                    case PurchaseInvoiceItem purchaseItem:
                        // Purchase taxable value is built from quantity and rate less the line
                        // discount: 3 × 50 − 10 gives 140; items of any other type add nothing.
                        taxable += purchaseItem.Qty * purchaseItem.Rate - purchaseItem.Discount;
                        break;
                }
            }

            return taxable;
        }

        private static decimal GetFooterDiscount(PurchaseInvoice invoice)
        {
            var itemDiscount = invoice.Items.Sum(i => i.Discount);
            // The footer discount is the invoice discount beyond what the items already carry:
            // invoice 150 with item discounts 100 gives 50.
            var foot = invoice.Discount - itemDiscount;
            // A result at or below zero is returned as zero, so item discounts larger than the
            // invoice discount never produce a negative footer discount.
            return foot > 0 ? foot : 0m;
        }

        private static GSTBreakdown ComputeGSTBreakdownFromItems<T>(List<T> items, bool isInterState)
            where T : class
        {
            var breakdown = new GSTBreakdown();
            if (items == null || items.Count == 0 || !items.Any())
            {
                return breakdown;
            }

            // Item-level CGST, SGST and IGST are summed first and take priority over the single
            // GSTAmount field.
            foreach (var item in items)
            {
                switch (item)
                {
                    case SalesInvoiceItem saleItem:
                        breakdown.CGSTAmount += saleItem.CgstAmount;
                        breakdown.SGSTAmount += saleItem.SgstAmount;
                        breakdown.IGSTAmount += saleItem.IgstAmount;
                        break;
                    case PurchaseInvoiceItem purchaseItem:
                        breakdown.CGSTAmount += purchaseItem.CgstAmount;
                        breakdown.SGSTAmount += purchaseItem.SgstAmount;
                        breakdown.IGSTAmount += purchaseItem.IgstAmount;
                        break;
                }
            }

            // The fallback runs only when all three summed components come out zero.
            if (breakdown.CGSTAmount == 0 && breakdown.SGSTAmount == 0 && breakdown.IGSTAmount == 0)
            {
                var totalGst = 0m;
                foreach (var item in items)
                {
                    if (item is SalesInvoiceItem saleItem)
                    {
                        totalGst += saleItem.GSTAmount;
                    }
                    else if (item is PurchaseInvoiceItem purchaseItem)
                    {
                        totalGst += purchaseItem.GSTAmount;
                    }
                }

                // With no tax at all the empty breakdown is returned.
                if (totalGst == 0)
                {
                    return breakdown;
                }

                if (isInterState)
                {
                    // Inter-state tax goes wholly to IGST.
                    breakdown.IGSTAmount = totalGst;
                }
                else
                {
                    // CGST is rounded to two places with banker's rounding and SGST takes the
                    // remainder, so the halves always add back to the total: 100.05 gives CGST
                    // 50.02 and SGST 50.03.
                    breakdown.CGSTAmount = Math.Round(totalGst / 2m, 2);
                    breakdown.SGSTAmount = totalGst - breakdown.CGSTAmount;
                }
            }

            return breakdown;
        }

        private void AddSalesReceivablePosting(
            List<LedgerPosting> postings,
            SalesInvoice invoice,
            string narration)
        {
            // A cash bill debits the cash ledger with the full net total and adds a zero-amount
            // line against the party, so the party appears on the voucher but its balance does not
            // move.
            if (invoice.BillType == BillType.Cash)
            {
                postings.Add(CreateSystemPosting(invoice.InvoiceDate, "Sales", invoice.Id, invoice.InvoiceNo,
                    SystemLedgerRole.CashAccount, invoice.NetTotal, 0, narration + " (Cash)"));
                postings.Add(CreatePosting(invoice.InvoiceDate, "Sales", invoice.Id, invoice.InvoiceNo,
                    invoice.PartyId, 0, 0, narration + " (Cash Bill)"));
            }
            else
            {
                // A credit bill debits the party with the net total instead.
                postings.Add(CreatePosting(invoice.InvoiceDate, "Sales", invoice.Id, invoice.InvoiceNo,
                    invoice.PartyId, invoice.NetTotal, 0, narration));
            }
        }

        private void AddPurchasePayablePosting(
            List<LedgerPosting> postings,
            PurchaseInvoice invoice,
            string narration)
        {
            // Mirror of the sales case: a cash bill credits the cash ledger and adds a zero-amount
            // party line.
            if (invoice.BillType == BillType.Cash)
            {
                postings.Add(CreateSystemPosting(invoice.InvoiceDate, "Purchase", invoice.Id, invoice.InvoiceNo,
                    SystemLedgerRole.CashAccount, 0, invoice.NetTotal, narration + " (Cash)"));
                postings.Add(CreatePosting(invoice.InvoiceDate, "Purchase", invoice.Id, invoice.InvoiceNo,
                    invoice.PartyId, 0, 0, narration + " (Cash Bill)"));
            }
            else
            {
                // A credit purchase credits the party with the net total.
                postings.Add(CreatePosting(invoice.InvoiceDate, "Purchase", invoice.Id, invoice.InvoiceNo,
                    invoice.PartyId, 0, invoice.NetTotal, narration));
            }
        }

        private static SystemLedgerRole GetCashBankRole(PaymentMode mode)
        {
            // Every payment mode other than Cash is sent to the bank ledger role.
            return mode == PaymentMode.Cash
                ? SystemLedgerRole.CashAccount
                : SystemLedgerRole.BankAccount;
        }
    }
}
