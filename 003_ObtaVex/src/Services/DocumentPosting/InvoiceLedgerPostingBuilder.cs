/*
 * Turns a sales invoice, purchase invoice, sales return, purchase return or credit note into a
 * flat list of double-entry ledger lines for one voucher. The public methods copy document fields
 * into one of two private builders, one for the sales side and one for the purchase side. An
 * isReturn flag swaps the side of the lines, and a credit note is first reshaped into a
 * SalesInvoice. Each builder works out a goods value and a CGST/SGST/IGST breakdown, then appends
 * party, goods, bill discount, levy, GST and note lines. It ends with a round-off line that makes
 * total debits equal total credits. Levy signs and levy-specific ledger ids are read from the
 * master database on every build, and system roles such as cash, GST and rounding are mapped to
 * ledger ids through the injected role service; nothing is kept between calls.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services.DocumentPosting;

/// <summary>
/// Holds no per-document state, so one instance can build postings for any number of documents in
/// turn; it only returns the lines inside a LedgerPostingBuildResult.
/// </summary>
public sealed class InvoiceLedgerPostingBuilder
{
    /// <summary>
    /// Used only to open a short-lived master context each time the levy type table is read.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Maps a SystemLedgerRole to the ledger id that system postings are booked to; it is called
    /// once per system line.
    /// </summary>
    private readonly ISystemLedgerAccountService _systemLedgerAccounts;

    public InvoiceLedgerPostingBuilder(
        IDatabaseManager databaseManager,
        ISystemLedgerAccountService systemLedgerAccounts)
    {
        // Both dependencies are required, so a null fails here rather than in the middle of a
        // build.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _systemLedgerAccounts = systemLedgerAccounts ?? throw new ArgumentNullException(nameof(systemLedgerAccounts));
    }

    /// <summary>
    /// Sales invoice: DR AR + DISCOUNT_GIVEN, CR SALES_ACCOUNT. Discount eats revenue before GST.
    /// </summary>
    public LedgerPostingBuildResult BuildSalesInvoicePostings(SalesInvoice invoice)
        => BuildSalesSidePostings(
            voucherType: "Sales",
            voucherId: invoice.Id,
            voucherNo: invoice.InvoiceNo,
            postingDate: invoice.InvoiceDate,
            partyId: invoice.PartyId,
            billType: invoice.BillType,
            netTotal: SalesInvoiceGrossAmountHelper.GetLedgerPartyAmount(invoice),
            subTotal: invoice.SubTotal,
            discount: invoice.Discount,
            footerDiscount: invoice.FooterDiscount,
            gstAmount: invoice.GSTAmount,
            roundingAmount: invoice.RoundingAmount,
            items: invoice.Items,
            isInterState: invoice.IsInterState,
            levies: InvoiceLevyPostingHelper.Resolve(invoice, LoadMasterLevySigns()),
            salesAccountRole: SystemLedgerRole.SalesAccount,
            discountRole: SystemLedgerRole.DiscountGivenAccount,
            narration: $"Sales Invoice {invoice.InvoiceNo}",
            isReturn: false,
            ratesIncludeTax: invoice.IsRetailSale,
            paymentLines: invoice.PaymentLines);

    /// <summary>
    /// Purchase invoice: DR PURCHASE_ACCOUNT + DISCOUNT_RECEIVED, CR Supplier / Cash.
    /// </summary>
    public LedgerPostingBuildResult BuildPurchaseInvoicePostings(PurchaseInvoice invoice)
        => BuildPurchaseSidePostings(
            voucherType: "Purchase",
            voucherId: invoice.Id,
            voucherNo: invoice.InvoiceNo,
            postingDate: invoice.InvoiceDate,
            partyId: invoice.PartyId,
            billType: invoice.BillType,
            netTotal: invoice.NetTotal,
            subTotal: invoice.SubTotal,
            discount: invoice.Discount,
            footerDiscount: invoice.FooterDiscount,
            gstAmount: invoice.GSTAmount,
            roundingAmount: invoice.RoundingAmount,
            items: invoice.Items,
            isInterState: invoice.IsInterState,
            levies: InvoiceLevyPostingHelper.Resolve(invoice, LoadMasterLevySigns()),
            purchaseAccountRole: SystemLedgerRole.PurchaseAccount,
            discountRole: SystemLedgerRole.DiscountReceivedAccount,
            narration: $"Purchase Invoice {invoice.InvoiceNo}",
            isReturn: false);

    /// <summary>
    /// Sales return: mirrors sales invoice side (reverses AR + GST + levies accordingly).
    /// </summary>
    public LedgerPostingBuildResult BuildSalesReturnPostings(SalesInvoice reversalShape, bool isInterState)
        => BuildSalesSidePostings(
            voucherType: "CreditNote",
            voucherId: reversalShape.Id,
            voucherNo: reversalShape.InvoiceNo,
            postingDate: reversalShape.InvoiceDate,
            partyId: reversalShape.PartyId,
            billType: BillType.Credit,
            netTotal: reversalShape.NetTotal,
            subTotal: reversalShape.SubTotal,
            discount: reversalShape.Discount,
            footerDiscount: reversalShape.FooterDiscount,
            gstAmount: reversalShape.GSTAmount,
            roundingAmount: reversalShape.RoundingAmount,
            items: reversalShape.Items,
            isInterState: isInterState,
            levies: InvoiceLevyPostingHelper.Resolve(reversalShape, LoadMasterLevySigns()),
            salesAccountRole: SystemLedgerRole.SalesReturnAccount,
            discountRole: SystemLedgerRole.DiscountGivenAccount,
            narration: $"Sales Return {reversalShape.InvoiceNo}",
            isReturn: true,
            ratesIncludeTax: reversalShape.IsRetailSale,
            paymentLines: reversalShape.PaymentLines);

    /// <summary>
    /// Purchase return: mirrors purchase invoice side (debit party, reverse GST on inventory).
    /// </summary>
    public LedgerPostingBuildResult BuildPurchaseReturnPostings(PurchaseInvoice reversalShape, bool isInterState)
        => BuildPurchaseSidePostings(
            voucherType: "DebitNote",
            voucherId: reversalShape.Id,
            voucherNo: reversalShape.InvoiceNo,
            postingDate: reversalShape.InvoiceDate,
            partyId: reversalShape.PartyId,
            billType: BillType.Credit,
            netTotal: reversalShape.NetTotal,
            subTotal: reversalShape.SubTotal,
            discount: reversalShape.Discount,
            footerDiscount: reversalShape.FooterDiscount,
            gstAmount: reversalShape.GSTAmount,
            roundingAmount: reversalShape.RoundingAmount,
            items: reversalShape.Items,
            isInterState: isInterState,
            levies: InvoiceLevyPostingHelper.Resolve(reversalShape, LoadMasterLevySigns()),
            purchaseAccountRole: SystemLedgerRole.PurchaseReturnAccount,
            discountRole: SystemLedgerRole.DiscountReceivedAccount,
            narration: $"Purchase Return {reversalShape.InvoiceNo}",
            isReturn: true);

    /// <summary>
    /// Credit notes reuse the sales-return path: the note is reshaped into a SalesInvoice, so the
    /// same goods, GST and levy logic runs with the sales-return account and swapped sides.
    /// </summary>
    public LedgerPostingBuildResult BuildSalesReturnPostings(CreditNote creditNote, bool isInterState)
    {
        var reversalShape = MapCreditNoteToSalesShape(creditNote);
        return BuildSalesReturnPostings(reversalShape, isInterState);
    }

    /// <summary>
    /// Builds the lines for a sales-side document. On an invoice the party, cash or tender parties
    /// are debited with netTotal, and revenue, freight, GST, TCS and note levies are posted by type
    /// and sign; isReturn mirrors each side. Example: a credit-bill invoice with lines of 1000,
    /// local GST 180, no levies and netTotal 1180 gives party DR 1180, sales CR 1000, and CGST/SGST
    /// credits totalling 180, so no round-off line is needed.
    /// </summary>
    private LedgerPostingBuildResult BuildSalesSidePostings(
        string voucherType,
        int voucherId,
        string voucherNo,
        DateTime postingDate,
        int partyId,
        BillType billType,
        decimal netTotal,
        decimal subTotal,
        decimal discount,
        decimal footerDiscount,
        decimal gstAmount,
        decimal roundingAmount,
        List<SalesInvoiceItem>? items,
        bool isInterState,
        InvoiceLevyPostingHelper.LevyAmounts levies,
        SystemLedgerRole salesAccountRole,
        SystemLedgerRole discountRole,
        string narration,
        bool isReturn,
        bool ratesIncludeTax = false,
        IList<SalesInvoicePaymentLine>? paymentLines = null)
    {
        // Levy code to ledger id map, read once per build and shared by every levy line below.
        var levyAccounts = LoadLevyLedgerAccounts();
        var postings = new List<LedgerPosting>();

        // ratesIncludeTax is passed as the preferHeaderTaxable switch. Retail documents therefore
        // take subTotal less the non-footer discount first, and they only re-sum the lines as
        // tax-inclusive amounts when subTotal is zero or less.
        var lineTaxable = ResolveSalesLineTaxable(subTotal, discount, footerDiscount, items, ratesIncludeTax);
        // The merge treats the document GSTAmount as including levies.FreightGst: header minus
        // freight GST is split as goods GST, and freight GST is split on its own before the two
        // are added together.
        var invoiceGst = ResolveMergedGst(gstAmount, items, isInterState, levies.FreightGst);

        // Party settlement: bill-type driven (Cash vs Credit) with optional split-tender lines
        if (isReturn)
        {
            // A return refunds the customer, so the party, the cash account or each tender party
            // is credited instead of debited.
            AddPartyCreditPosting(postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType, netTotal, narration, paymentLines);
        }
        else
        {
            // Party settlement goes first in the list; the amount is netTotal, or the tender line
            // amounts when split tender lines exist.
            AddPartyDebitPosting(postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType, netTotal, narration, paymentLines);
        }

        // Goods revenue / sales-return recovery (lines only — bill discount posted separately)
        if (isReturn)
        {
            // The goods value is debited to the sales-return account, reversing the revenue credit
            // of the original sale.
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                salesAccountRole, debitAmount: lineTaxable, creditAmount: 0m, narration));
        }
        else
        {
            // Revenue is credited at the line taxable value, not at netTotal; bill discount,
            // levies and GST each get their own lines below.
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                salesAccountRole, debitAmount: 0m, creditAmount: lineTaxable, narration));
        }

        // A zero or negative bill discount posts nothing.
        if (levies.BillDiscount > 0m)
        {
            if (isReturn)
            {
                // On a return the discount given earlier is taken back by crediting the discount
                // account.
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    discountRole, debitAmount: 0m, creditAmount: levies.BillDiscount, narration));
            }
            else
            {
                // Discount given is debited on a sale, so revenue stays at the full line value
                // while the discount appears on its own ledger.
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    discountRole, debitAmount: levies.BillDiscount, creditAmount: 0m, narration));
            }
        }

        // The side of the freight line comes from its master sign; for example, freight 50 with
        // sign Add on a sales invoice is credited 50.
        if (levies.Freight.Amount > 0m)
        {
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "FREIGHT", levyAccounts, SystemLedgerRole.FreightChargesAccount, levies.Freight,
                narration, isSalesSide: true, isReturn: isReturn);
        }

        // Output GST is credited on a sale and debited on a return; only positive components
        // produce lines.
        if (isReturn)
        {
            AddGstDebitPostings(postings, postingDate, voucherType, voucherId, voucherNo, invoiceGst, narration);
        }
        else
        {
            AddGstCreditPostings(postings, postingDate, voucherType, voucherId, voucherNo, invoiceGst, narration);
        }

        if (levies.Tcs.Amount > 0m)
        {
            // TCS on a sale goes to the payable account and on a return to the receivable account,
            // while the debit or credit side still follows the levy sign.
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "TCS", levyAccounts,
                isReturn ? SystemLedgerRole.TcsReceivableAccount : SystemLedgerRole.TcsPayableAccount,
                levies.Tcs, narration, isSalesSide: true, isReturn: isReturn);
        }

        // Credit-note and adjustment levies post to their own master ledger when the levy type has
        // one, else to the given system role.
        if (levies.CreditNote.Amount > 0m)
        {
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "CREDIT_NOTE", levyAccounts, SystemLedgerRole.CreditNoteAccount, levies.CreditNote,
                narration, isSalesSide: true, isReturn: isReturn);
        }

        if (levies.Adjustment.Amount > 0m)
        {
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "ADJ", levyAccounts, SystemLedgerRole.AdjustmentAccount, levies.Adjustment,
                narration, isSalesSide: true, isReturn: isReturn);
        }

        // Footer rounding must NOT balance party A/R alone — use ROUND_OFF on the document only.
        // Override import footers can leave posted lines +1/-1 off party; plug ROUND_OFF to net.
        PostBalancingRoundOff(postings, postingDate, voucherType, voucherId, voucherNo, narration);

        // Lines are in build order; only the final round-off line depends on the ones before it.
        return new LedgerPostingBuildResult { Postings = postings };
    }

    /// <summary>
    /// Builds the lines for a purchase-side document: goods and input GST are debited and the
    /// supplier is credited, with supplier notes grossed up and netted back against the party.
    /// Example: a credit-bill purchase with lines of 1000, line GST 180, netTotal 1180 and no
    /// levies gives purchase DR 1000, GST debits totalling 180 and supplier CR 1180.
    /// </summary>
    private LedgerPostingBuildResult BuildPurchaseSidePostings(
        string voucherType,
        int voucherId,
        string voucherNo,
        DateTime postingDate,
        int partyId,
        BillType billType,
        decimal netTotal,
        decimal subTotal,
        decimal discount,
        decimal footerDiscount,
        decimal gstAmount,
        decimal roundingAmount,
        List<PurchaseInvoiceItem>? items,
        bool isInterState,
        InvoiceLevyPostingHelper.LevyAmounts levies,
        SystemLedgerRole purchaseAccountRole,
        SystemLedgerRole discountRole,
        string narration,
        bool isReturn)
    {
        var levyAccounts = LoadLevyLedgerAccounts();
        var postings = new List<LedgerPosting>();

        // The goods debit is the line value before any bill discount, because the discount
        // received is credited on its own line.
        var lineTaxable = ResolvePurchaseGoodsDebit(subTotal, discount, footerDiscount, items);
        // GST on purchased goods is summed from the item GSTAmount values; a null list gives zero.
        var goodsGst = items != null ? items.Sum(i => i.GSTAmount) : 0m;
        // Passing line GST plus freight GST as the header amount means that, whenever this total
        // is positive, the merge splits it by isInterState instead of reading per-line
        // CGST/SGST/IGST. For example, goods 180 and freight GST 18 make 198, of which 180 is
        // split as goods GST and 18 as freight GST.
        var invoiceGst = ResolveMergedGst(
            Math.Max(0m, goodsGst + levies.FreightGst),
            items,
            isInterState,
            levies.FreightGst);

        var debitNote = levies.DebitNote.Amount;
        // creditNown, as named, grosses the supplier payable up by every amount that is later
        // debited back to the party: the DebitNote levy plus the supplier credit note value and
        // its GST.
        var creditNown = levies.SupplierCreditNote.Amount
                       + levies.SupplierCreditNoteGst + debitNote;
        // The supplier debit note value and its GST are later credited to the party again, so they
        // are taken off the payable here first.
        var debitNoteAmount = levies.SupplierDebitNote.Amount + levies.SupplierDebitNoteGst;
        // Example: netTotal 1000, supplier credit note 100 + GST 18 and supplier debit note 50 +
        // GST 9 give 1000 + 118 − 59 = 1059 credited. The note postings then debit the party 118
        // and credit it 59, so the party nets to a credit of 1000.
        var partyPayableAmount = Math.Round(netTotal + creditNown - debitNoteAmount, 2);
        // A negative result is floored at zero, so the supplier line is never a negative credit;
        // the balancing round-off then takes up the difference.
        if (partyPayableAmount < 0m)
        {
            partyPayableAmount = 0m;
        }

        // Goods cost / purchase-return — credit inventory at invoice line cost (not netTotal after levies)
        if (isReturn)
        {
            // A purchase return sends goods back, so the purchase-return account is credited at
            // line cost.
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                purchaseAccountRole, debitAmount: 0m, creditAmount: lineTaxable, narration));
        }
        else
        {
            // A purchase invoice debits the purchase account at line cost, not at netTotal after
            // levies.
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                purchaseAccountRole, debitAmount: lineTaxable, creditAmount: 0m, narration));
        }

        // Discount received is credited on a purchase invoice and debited on a return; a zero or
        // negative amount posts nothing.
        if (levies.BillDiscount > 0m)
        {
            if (isReturn)
            {
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    discountRole, debitAmount: levies.BillDiscount, creditAmount: 0m, narration));
            }
            else
            {
                postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                    discountRole, debitAmount: 0m, creditAmount: levies.BillDiscount, narration));
            }
        }

        // The freight side comes from its master sign; for example, freight 50 with sign Add on a
        // purchase invoice is debited 50.
        if (levies.Freight.Amount > 0m)
        {
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "FREIGHT", levyAccounts, SystemLedgerRole.FreightChargesAccount, levies.Freight,
                narration, isSalesSide: false, isReturn: isReturn);
        }

        // Input GST is debited on a purchase and credited on a return; only positive components
        // produce lines.
        if (isReturn)
        {
            AddGstCreditPostings(postings, postingDate, voucherType, voucherId, voucherNo, invoiceGst, narration);
        }
        else
        {
            AddGstDebitPostings(postings, postingDate, voucherType, voucherId, voucherNo, invoiceGst, narration);
        }

        if (levies.Tcs.Amount > 0m)
        {
            // On purchases, TCS uses the receivable account for an invoice and the payable account
            // for a return, the reverse of the sales side.
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "TCS", levyAccounts,
                isReturn ? SystemLedgerRole.TcsPayableAccount : SystemLedgerRole.TcsReceivableAccount,
                levies.Tcs, narration, isSalesSide: false, isReturn: isReturn);
        }

        // No payment lines are passed on the purchase side, so the settlement goes to the cash
        // account or the party ledger. Returns come in with BillType.Credit, so they always post
        // to the party.
        if (isReturn)
        {
            AddPartyDebitPosting(postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType,
                partyPayableAmount, narration);
        }
        else
        {
            AddPartyCreditPosting(postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType,
                partyPayableAmount, narration);
        }

        // The DEBIT_NOTE levy is posted as a supplier credit note with no GST, moving its amount
        // between the party and the levy ledger (or the supplier credit note account).
        if (levies.DebitNote.Amount > 0m)
        {
            PostSupplierCreditNoteAgainstParty(
                postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType, levyAccounts,
                "DEBIT_NOTE", SystemLedgerRole.SupplierCreditNoteAccount,
                levies.DebitNote.Amount, 0m, isInterState, narration, isReturn);
        }

        // Runs when either the value or its GST is positive, so a note that carries only GST still
        // posts.
        if (levies.SupplierCreditNote.Amount > 0m || levies.SupplierCreditNoteGst > 0m)
        {
            PostSupplierCreditNoteAgainstParty(
                postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType, levyAccounts,
                "SUPPLIER_CREDIT_NOTE", SystemLedgerRole.SupplierCreditNoteAccount,
                levies.SupplierCreditNote.Amount, levies.SupplierCreditNoteGst, isInterState, narration, isReturn);
        }

        // Same rule for supplier debit notes; their party line undoes the deduction made from
        // partyPayableAmount above.
        if (levies.SupplierDebitNote.Amount > 0m || levies.SupplierDebitNoteGst > 0m)
        {
            PostSupplierDebitNoteAgainstParty(
                postings, postingDate, voucherType, voucherId, voucherNo, partyId, billType, levyAccounts,
                "SUPPLIER_DEBIT_NOTE", SystemLedgerRole.SupplierDebitNoteAccount,
                levies.SupplierDebitNote.Amount, levies.SupplierDebitNoteGst, isInterState, narration, isReturn);
        }

        // The adjustment levy side follows its sign and the purchase-side table in PostSignedLevy.
        if (levies.Adjustment.Amount > 0m)
        {
            PostSignedLevy(postings, postingDate, voucherType, voucherId, voucherNo,
                "ADJ", levyAccounts, SystemLedgerRole.AdjustmentAccount, levies.Adjustment,
                narration, isSalesSide: false, isReturn: isReturn);
        }

        // Must stay the last posting step, because it sums every line added above.
        PostBalancingRoundOff(postings, postingDate, voucherType, voucherId, voucherNo, narration);
        return new LedgerPostingBuildResult { Postings = postings };
    }

    private void PostFooterRoundOff(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        decimal roundingAmount,
        bool partyNetOnDebitSide,
        string narration)
    {
        var rounding = Math.Round(roundingAmount, 2);
        if (rounding == 0m)
        {
            return;
        }

        decimal roundDebit;
        decimal roundCredit;
        if (partyNetOnDebitSide)
        {
            // Party was debited with net payable: DR AR, CR goods, …
            roundDebit = rounding < 0m ? Math.Abs(rounding) : 0m;
            roundCredit = rounding > 0m ? rounding : 0m;
        }
        else
        {
            // Purchase: party credited with net payable: DR inventory, …, CR Supplier.
            roundDebit = rounding > 0m ? rounding : 0m;
            roundCredit = rounding < 0m ? Math.Abs(rounding) : 0m;
        }

        postings.Add(CreateSystemPosting(
            postingDate,
            voucherType,
            voucherId,
            voucherNo,
            SystemLedgerRole.RoundingAccount,
            roundDebit,
            roundCredit,
            $"{narration} (Round Off)"));
    }

    /// <summary>
    /// Final safety net: always make this voucher's ledger lines net to zero.
    /// Catches line/header GST drift, party-only footer plugs, and master not-ready gaps.
    /// </summary>
    private void PostBalancingRoundOff(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        string narration)
    {
        // Sums every line built so far. Example: debits 1180.40 and credits 1180.00 give net 0.40,
        // so the rounding account is credited 0.40 and the voucher then balances.
        var totalDebit = postings.Sum(p => p.DebitAmount);
        var totalCredit = postings.Sum(p => p.CreditAmount);
        // The difference is rounded to two places, so a gap of at most 0.005 rounds to zero and
        // adds no line.
        var net = Math.Round(totalDebit - totalCredit, 2);
        // After the rounding, net is a multiple of 0.01, so this test only lets a zero net
        // through.
        if (Math.Abs(net) < 0.01m)
        {
            return;
        }

        // A net debit excess is balanced by a credit, and a net credit excess by a debit, of the
        // same size.
        var roundDebit = net < 0m ? Math.Abs(net) : 0m;
        var roundCredit = net > 0m ? net : 0m;

        postings.Add(CreateSystemPosting(
            postingDate,
            voucherType,
            voucherId,
            voucherNo,
            SystemLedgerRole.RoundingAccount,
            roundDebit,
            roundCredit,
            $"{narration} (Round Off)"));
    }

    /// <summary>
    /// Picks the sales goods value in this order: positive line sums (skipped when
    /// preferHeaderTaxable is set), then subTotal less the non-footer discount, then the line sums
    /// again using the flag as tax-inclusive mode. Example via the header: subTotal 1000, discount
    /// 60 and footerDiscount 40 give 1000 − 20 = 980.
    /// </summary>
    private static decimal ResolveSalesLineTaxable(
        decimal subTotal,
        decimal discount,
        decimal footerDiscount,
        List<SalesInvoiceItem>? items,
        bool preferHeaderTaxable = false)
    {
        // When the invoice header carries posted totals (edit / credit-note reverse),
        // prefer subTotal − bill discount over lines. Rows often have Amount = 0 while
        // Rate/Value still hold the taxable goods value.
        if (!preferHeaderTaxable)
        {
            var lineSum = SumSalesLineTaxableFromItems(items);
            // Only a positive line total is used; zero, or a net-negative total caused by return
            // lines, falls through to the header.
            if (lineSum > 0m)
            {
                return Math.Round(lineSum, 2);
            }
        }

        if (subTotal > 0m)
        {
            // Only the part of discount above footerDiscount is taken off subTotal; with
            // footerDiscount zero the whole discount comes off.
            var billDiscount = footerDiscount > 0m
                ? Math.Max(0m, discount - footerDiscount)
                : discount;
            // Floored at zero, so a discount larger than subTotal cannot produce a negative
            // revenue line.
            return Math.Round(Math.Max(0m, subTotal - billDiscount), 2);
        }

        // Reached when subTotal is zero or less; the result may be zero, which still produces a
        // zero-value goods line.
        return Math.Round(SumSalesLineTaxableFromItems(items, preferHeaderTaxable), 2);
    }

    /// <summary>
    /// Picks the purchase goods debit: line sums first, header second. Example with no usable
    /// lines: subTotal 500, discount 30 and footerDiscount 0 give 470.
    /// </summary>
    private static decimal ResolvePurchaseGoodsDebit(
        decimal subTotal,
        decimal discount,
        decimal footerDiscount,
        List<PurchaseInvoiceItem>? items)
    {
        var lineSum = SumPurchaseLineTaxableFromItems(items);
        // The header is used only when the lines give zero or less and subTotal is positive.
        if (lineSum <= 0m && subTotal > 0m)
        {
            var itemLevelBillDiscount = footerDiscount > 0m
                ? Math.Max(0m, discount - footerDiscount)
                : discount;
            // As on the sales side, only the part of discount above footerDiscount reduces
            // subTotal.
            lineSum = Math.Max(0m, subTotal - itemLevelBillDiscount);
        }

        // The purchase goods debit is the line value; the bill discount is credited on its own
        // line. Example: lines 1000 with bill discount 50 debit 1000.
        return Math.Round(Math.Max(0m, lineSum), 2);
    }

    /// <summary>
    /// Sums the taxable value of sales rows, subtracting rows marked IsReturnLine so mixed
    /// documents net out. Outside tax-inclusive mode, Qty 2 × Rate 500 with Discount 50 adds 950, a
    /// row with no Qty × Rate but Amount 300 adds 300, and a row with neither adds nothing.
    /// </summary>
    private static decimal SumSalesLineTaxableFromItems(
        List<SalesInvoiceItem>? items,
        bool ratesIncludeTax = false)
    {
        if (items == null || items.Count == 0)
        {
            return 0m;
        }

        var total = 0m;
        foreach (var item in items)
        {
            var sign = item.IsReturnLine ? -1m : 1m;
            if (ratesIncludeTax)
            {
                // In tax-inclusive mode GST is stripped from Amount only when it is positive and
                // below Amount; for example, Amount 1180 with GSTAmount 180 gives 1000, while
                // otherwise Amount is used as it stands.
                var includedTaxable = item.GSTAmount > 0m && item.Amount > item.GSTAmount
                    ? item.Amount - item.GSTAmount
                    : item.Amount;
                // Rows whose inclusive value is zero or negative are skipped.
                if (includedTaxable > 0m)
                {
                    total += sign * includedTaxable;
                }

                continue;
            }

            var qtyRateTaxable = item.Qty * item.Rate;
            if (qtyRateTaxable > 0m)
            {
                // The row discount is taken off Qty × Rate without a floor, so a discount above
                // Qty × Rate lowers the total.
                total += sign * (qtyRateTaxable - item.Discount);
            }
            else if (item.Amount > 0m)
            {
                total += sign * item.Amount;
            }
        }

        return total;
    }

    /// <summary>
    /// Same rules as the sales sum, but with no return-line sign and no tax-inclusive mode.
    /// </summary>
    private static decimal SumPurchaseLineTaxableFromItems(List<PurchaseInvoiceItem>? items)
    {
        if (items == null || items.Count == 0)
        {
            return 0m;
        }

        var total = 0m;
        foreach (var item in items)
        {
            var qtyRateTaxable = item.Qty * item.Rate;
            if (qtyRateTaxable > 0m)
            {
                total += qtyRateTaxable - item.Discount;
            }
            else if (item.Amount > 0m)
            {
                total += item.Amount;
            }
        }

        return total;
    }

    /// <summary>
    /// Both overloads pass the typed item list on as a list of objects, so one core routine serves
    /// sales and purchase items.
    /// </summary>
    private static GstBreakdown ResolveMergedGst(
        decimal headerGstAmount,
        List<SalesInvoiceItem>? salesItems,
        bool isInterState,
        decimal freightGst)
        => ResolveMergedGstCore(
            headerGstAmount,
            salesItems?.Cast<object>().ToList(),
            isInterState,
            freightGst);

    private static GstBreakdown ResolveMergedGst(
        decimal headerGstAmount,
        List<PurchaseInvoiceItem>? purchaseItems,
        bool isInterState,
        decimal freightGst)
        => ResolveMergedGstCore(
            headerGstAmount,
            purchaseItems?.Cast<object>().ToList(),
            isInterState,
            freightGst);

    /// <summary>
    /// A positive header amount wins. Freight GST is taken out of it, goods and freight GST are
    /// split separately by isInterState, and the parts are added per component. Example: header 198
    /// with freight GST 18 splits 180 as goods and 18 as freight.
    /// </summary>
    private static GstBreakdown ResolveMergedGstCore(
        decimal headerGstAmount,
        List<object>? items,
        bool isInterState,
        decimal freightGst)
    {
        if (headerGstAmount > 0m)
        {
            // Max keeps a freight GST larger than the header from yielding negative goods GST.
            var goodsGstHeader = Math.Max(0m, headerGstAmount - freightGst);
            var goodsSplit = InvoiceLevyPostingHelper.SplitGstAmount(goodsGstHeader, isInterState);
            var freightSplit = InvoiceLevyPostingHelper.SplitGstAmount(freightGst, isInterState);
            return new GstBreakdown
            {
                CGSTAmount = goodsSplit.Cgst + freightSplit.Cgst,
                SGSTAmount = goodsSplit.Sgst + freightSplit.Sgst,
                IGSTAmount = goodsSplit.Igst + freightSplit.Igst
            };
        }

        // With no positive header, the per-line components (or their fallback split) are used, and
        // the freight GST split is added on top.
        var goodsBreakdown = ComputeGstBreakdown(items, isInterState);
        var freightFallback = InvoiceLevyPostingHelper.SplitGstAmount(freightGst, isInterState);
        return new GstBreakdown
        {
            CGSTAmount = goodsBreakdown.CGSTAmount + freightFallback.Cgst,
            SGSTAmount = goodsBreakdown.SGSTAmount + freightFallback.Sgst,
            IGSTAmount = goodsBreakdown.IGSTAmount + freightFallback.Igst
        };
    }

    /// <summary>
    /// Reshapes a credit note so it can run through the sales-return builder. Discount and
    /// FooterDiscount both take FooterDiscount, so when the header goods value is used it comes out
    /// as the note's Amount floored at zero. OtherCharges, TcsTds and Adjustment are copied onto
    /// the shape that is later passed to InvoiceLevyPostingHelper.Resolve.
    /// </summary>
    private static SalesInvoice MapCreditNoteToSalesShape(CreditNote creditNote)
    {
        // A null PaymentLines becomes an empty list, so split tender just finds no lines.
        var shape = new SalesInvoice
        {
            Id = creditNote.Id,
            InvoiceNo = creditNote.NoteNo,
            InvoiceDate = creditNote.NoteDate,
            PartyId = creditNote.PartyId,
            IsRetailSale = creditNote.IsRetailSale,
            SubTotal = creditNote.Amount,
            Discount = creditNote.FooterDiscount,
            GSTAmount = creditNote.GSTAmount,
            NetTotal = creditNote.NetAmount,
            FooterDiscount = creditNote.FooterDiscount,
            OtherCharges = creditNote.OtherCharges,
            OtherChargesGst = creditNote.OtherChargesGst,
            TcsTds = creditNote.TcsTds,
            Adjustment = creditNote.Adjustment,
            RoundingAmount = creditNote.RoundingAmount,
            Items = new List<SalesInvoiceItem>(),
            PaymentLines = (creditNote.PaymentLines ?? new List<CreditNotePaymentLine>())
                .Select(l => new SalesInvoicePaymentLine
                {
                    SlotIndex = l.SlotIndex,
                    Label = l.Label,
                    PartyId = l.PartyId,
                    Amount = l.Amount,
                    IsPendingSlot = l.IsPendingSlot,
                    FinancialYearId = l.FinancialYearId
                })
                .ToList()
        };

        // A note without items keeps the empty list, and its goods value then comes from the
        // header Amount.
        if (creditNote.Items == null)
        {
            return shape;
        }

        foreach (var item in creditNote.Items)
        {
            // Copied rows carry Amount and GSTAmount but not IsReturnLine or per-line
            // CGST/SGST/IGST, so any line-based GST goes through the GSTAmount total split.
            shape.Items.Add(new SalesInvoiceItem
            {
                ProductId = item.ProductId,
                BatchNo = item.BatchNo,
                Qty = item.Qty,
                Rate = item.Rate,
                Discount = item.Discount,
                Amount = item.Amount,
                GSTAmount = item.GSTAmount
            });
        }

        return shape;
    }

    /// <summary>
    /// Chooses the side of a levy from its sign. On a sales invoice Add is credited and Subtract is
    /// debited, and a sales return reverses that; on a purchase invoice Add is debited and Subtract
    /// is credited, and a purchase return reverses that. Example: TCS 10 with sign Add on a
    /// purchase invoice is debited 10.
    /// </summary>
    private void PostSignedLevy(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        string levyCode,
        IReadOnlyDictionary<string, int?> levyAccounts,
        SystemLedgerRole fallbackRole,
        InvoiceLevyPostingHelper.SignedLevyAmount levy,
        string narration,
        bool isSalesSide,
        bool isReturn)
    {
        // A zero or negative levy posts nothing, even when a caller has not checked it.
        if (levy.Amount <= 0m)
        {
            return;
        }

        decimal debit;
        decimal credit;
        if (isSalesSide)
        {
            if (isReturn)
            {
                debit = levy.Sign == LevySign.Add ? levy.Amount : 0m;
                credit = levy.Sign == LevySign.Subtract ? levy.Amount : 0m;
            }
            else
            {
                debit = levy.Sign == LevySign.Subtract ? levy.Amount : 0m;
                credit = levy.Sign == LevySign.Add ? levy.Amount : 0m;
            }
        }
        else
        {
            if (isReturn)
            {
                debit = levy.Sign == LevySign.Subtract ? levy.Amount : 0m;
                credit = levy.Sign == LevySign.Add ? levy.Amount : 0m;
            }
            else
            {
                debit = levy.Sign == LevySign.Add ? levy.Amount : 0m;
                credit = levy.Sign == LevySign.Subtract ? levy.Amount : 0m;
            }
        }

        postings.Add(CreateLevyPosting(postingDate, voucherType, voucherId, voucherNo,
            levyCode, levyAccounts, fallbackRole, debit, credit, narration));
    }

    /// <summary>
    /// Posts a supplier credit note against the party. On an invoice the party is debited the
    /// total, the note ledger is credited the taxable part and GST is credited by split; a return
    /// reverses every side. Example: 100 + GST 18 gives party DR 118, note ledger CR 100 and GST
    /// credits of 18, which balance.
    /// </summary>
    private void PostSupplierCreditNoteAgainstParty(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int partyId,
        BillType billType,
        IReadOnlyDictionary<string, int?> levyAccounts,
        string levyCode,
        SystemLedgerRole scnRole,
        decimal taxableAmount,
        decimal gstAmount,
        bool isInterState,
        string narration,
        bool isReturn)
    {
        var totalValue = Math.Round(taxableAmount + gstAmount, 2);
        // Skips only when there is no taxable amount and no positive total; a GST-only note still
        // passes.
        if (totalValue <= 0m && taxableAmount <= 0m)
        {
            return;
        }

        var scnNarration = $"{narration} (Supplier CN)";
        if (isReturn)
        {
            if (totalValue > 0m)
            {
                // The party line goes through the settlement helper without payment lines, so on a
                // Cash bill the amount moves through the cash account and the party gets a zero
                // line.
                AddPartyCreditPosting(postings, postingDate, voucherType, voucherId, voucherNo,
                    partyId, billType, totalValue, scnNarration);
            }

            if (taxableAmount > 0m)
            {
                postings.Add(CreateLevyPosting(postingDate, voucherType, voucherId, voucherNo,
                    levyCode, levyAccounts, scnRole, taxableAmount, 0m, scnNarration));
            }

            if (gstAmount > 0m)
            {
                // The note GST is split by isInterState the same way as document GST.
                var split = InvoiceLevyPostingHelper.SplitGstAmount(gstAmount, isInterState);
                AddGstDebitPostings(postings, postingDate, voucherType, voucherId, voucherNo,
                    new GstBreakdown { CGSTAmount = split.Cgst, SGSTAmount = split.Sgst, IGSTAmount = split.Igst },
                    scnNarration);
            }
            return;
        }

        if (totalValue > 0m)
        {
            AddPartyDebitPosting(postings, postingDate, voucherType, voucherId, voucherNo,
                partyId, billType, totalValue, scnNarration);
        }

        if (taxableAmount > 0m)
        {
            postings.Add(CreateLevyPosting(postingDate, voucherType, voucherId, voucherNo,
                levyCode, levyAccounts, scnRole, 0m, taxableAmount, scnNarration));
        }

        if (gstAmount > 0m)
        {
            var split = InvoiceLevyPostingHelper.SplitGstAmount(gstAmount, isInterState);
            AddGstCreditPostings(postings, postingDate, voucherType, voucherId, voucherNo,
                new GstBreakdown { CGSTAmount = split.Cgst, SGSTAmount = split.Sgst, IGSTAmount = split.Igst },
                scnNarration);
        }
    }

    /// <summary>
    /// Mirrors the supplier credit note. On an invoice the party is credited the total, the note
    /// ledger is debited the taxable part and GST is debited by split; a return reverses every
    /// side. Example: 50 + GST 9 gives party CR 59, note ledger DR 50 and GST debits of 9.
    /// </summary>
    private void PostSupplierDebitNoteAgainstParty(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int partyId,
        BillType billType,
        IReadOnlyDictionary<string, int?> levyAccounts,
        string levyCode,
        SystemLedgerRole sdnRole,
        decimal taxableAmount,
        decimal gstAmount,
        bool isInterState,
        string narration,
        bool isReturn)
    {
        var totalValue = Math.Round(taxableAmount + gstAmount, 2);
        // Same skip rule as the credit note: nothing posts only when neither the taxable amount
        // nor the total is positive.
        if (totalValue <= 0m && taxableAmount <= 0m)
        {
            return;
        }

        var sdnNarration = $"{narration} (Supplier DN)";
        if (isReturn)
        {
            if (totalValue > 0m)
            {
                AddPartyDebitPosting(postings, postingDate, voucherType, voucherId, voucherNo,
                    partyId, billType, totalValue, sdnNarration);
            }

            if (taxableAmount > 0m)
            {
                postings.Add(CreateLevyPosting(postingDate, voucherType, voucherId, voucherNo,
                    levyCode, levyAccounts, sdnRole, 0m, taxableAmount, sdnNarration));
            }

            if (gstAmount > 0m)
            {
                var split = InvoiceLevyPostingHelper.SplitGstAmount(gstAmount, isInterState);
                AddGstCreditPostings(postings, postingDate, voucherType, voucherId, voucherNo,
                    new GstBreakdown { CGSTAmount = split.Cgst, SGSTAmount = split.Sgst, IGSTAmount = split.Igst },
                    sdnNarration);
            }
            return;
        }

        if (totalValue > 0m)
        {
            AddPartyCreditPosting(postings, postingDate, voucherType, voucherId, voucherNo,
                partyId, billType, totalValue, sdnNarration);
        }

        if (taxableAmount > 0m)
        {
            postings.Add(CreateLevyPosting(postingDate, voucherType, voucherId, voucherNo,
                levyCode, levyAccounts, sdnRole, taxableAmount, 0m, sdnNarration));
        }

        if (gstAmount > 0m)
        {
            var split = InvoiceLevyPostingHelper.SplitGstAmount(gstAmount, isInterState);
            AddGstDebitPostings(postings, postingDate, voucherType, voucherId, voucherNo,
                new GstBreakdown { CGSTAmount = split.Cgst, SGSTAmount = split.Sgst, IGSTAmount = split.Igst },
                sdnNarration);
        }
    }

    /// <summary>
    /// Debits the settlement for a document. Tender lines with a positive PartyId and Amount are
    /// debited to their own ledgers in SlotIndex order, and netTotal is not used on that path, so
    /// any gap goes into the balancing round-off. Otherwise a Cash bill debits the cash account,
    /// and any other bill type debits the party with netTotal.
    /// </summary>
    private void AddPartyDebitPosting(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int partyId,
        BillType billType,
        decimal netTotal,
        string narration,
        IList<SalesInvoicePaymentLine>? paymentLines = null)
    {
        // Example: slot 1 for 700 and slot 0 for 480 post 480 first, then 700; lines with no party
        // or no amount are dropped.
        var tenderLines = paymentLines?
            .Where(l => l.PartyId > 0 && l.Amount > 0m)
            .OrderBy(l => l.SlotIndex)
            .ToList();
        if (tenderLines != null && tenderLines.Count > 0)
        {
            foreach (var line in tenderLines)
            {
                postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo,
                    line.PartyId, debitAmount: line.Amount, creditAmount: 0m,
                    narration: $"{narration} ({line.Label})"));
            }

            // A zero-value line records the voucher against the document party while the money
            // sits on the tender ledgers.
            postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo,
                partyId,
                debitAmount: 0m,
                creditAmount: 0m,
                narration: $"{narration} (Split Tender)"));
            return;
        }

        if (billType == BillType.Cash)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.CashAccount, debitAmount: netTotal, creditAmount: 0m, narration: $"{narration} (Cash)"));
            // A cash bill also leaves a zero-value line on the party, so the voucher appears in
            // the party's ledger.
            postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo, partyId,
                debitAmount: 0m, creditAmount: 0m, narration: $"{narration} (Cash Bill)"));
        }
        else
        {
            postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo, partyId,
                debitAmount: netTotal, creditAmount: 0m, narration));
        }
    }

    /// <summary>
    /// The credit-side twin of AddPartyDebitPosting, with the same three branches, the same tender
    /// filtering and ordering, and the same zero-value party lines.
    /// </summary>
    private void AddPartyCreditPosting(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int partyId,
        BillType billType,
        decimal netTotal,
        string narration,
        IList<SalesInvoicePaymentLine>? paymentLines = null)
    {
        var tenderLines = paymentLines?
            .Where(l => l.PartyId > 0 && l.Amount > 0m)
            .OrderBy(l => l.SlotIndex)
            .ToList();
        if (tenderLines != null && tenderLines.Count > 0)
        {
            foreach (var line in tenderLines)
            {
                postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo,
                    line.PartyId, debitAmount: 0m, creditAmount: line.Amount,
                    narration: $"{narration} ({line.Label})"));
            }

            postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo,
                partyId,
                debitAmount: 0m,
                creditAmount: 0m,
                narration: $"{narration} (Split Tender)"));
            return;
        }

        if (billType == BillType.Cash)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.CashAccount, debitAmount: 0m, creditAmount: netTotal, narration: $"{narration} (Cash)"));
            postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo, partyId,
                debitAmount: 0m, creditAmount: 0m, narration: $"{narration} (Cash Bill)"));
        }
        else
        {
            postings.Add(CreatePartyPosting(postingDate, voucherType, voucherId, voucherNo, partyId,
                debitAmount: 0m, creditAmount: netTotal, narration));
        }
    }

    /// <summary>
    /// Only positive components post, so a zero or negative CGST, SGST or IGST produces no line and
    /// the balancing round-off absorbs any gap.
    /// </summary>
    private void AddGstCreditPostings(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        GstBreakdown gst,
        string narration)
    {
        if (gst.CGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.CgstAccount, debitAmount: 0m, creditAmount: gst.CGSTAmount, narration));
        }

        if (gst.SGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.SgstAccount, debitAmount: 0m, creditAmount: gst.SGSTAmount, narration));
        }

        if (gst.IGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.IgstAccount, debitAmount: 0m, creditAmount: gst.IGSTAmount, narration));
        }
    }

    /// <summary>
    /// The debit twin of AddGstCreditPostings, with the same rule for positive components.
    /// </summary>
    private void AddGstDebitPostings(
        List<LedgerPosting> postings,
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        GstBreakdown gst,
        string narration)
    {
        if (gst.CGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.CgstAccount, debitAmount: gst.CGSTAmount, creditAmount: 0m, narration));
        }

        if (gst.SGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.SgstAccount, debitAmount: gst.SGSTAmount, creditAmount: 0m, narration));
        }

        if (gst.IGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
                SystemLedgerRole.IgstAccount, debitAmount: gst.IGSTAmount, creditAmount: 0m, narration));
        }
    }

    /// <summary>
    /// Posts to the ledger configured on the master levy type when the code maps to a positive id
    /// (matched case-insensitively); otherwise it falls back to the given system role.
    /// </summary>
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
        if (levyAccounts.TryGetValue(levyCode, out var partyId) && partyId.HasValue && partyId.Value > 0)
        {
            return CreateLedgerPosting(postingDate, voucherType, voucherId, voucherNo,
                partyId, debitAmount, creditAmount, narration);
        }

        return CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo,
            fallbackRole, debitAmount, creditAmount, narration);
    }

    /// <summary>
    /// Resolves the role to a ledger id through the role service on every call.
    /// </summary>
    private LedgerPosting CreateSystemPosting(
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        SystemLedgerRole role,
        decimal debitAmount,
        decimal creditAmount,
        string narration)
        => CreateLedgerPosting(postingDate, voucherType, voucherId, voucherNo,
            _systemLedgerAccounts.GetPartyId(role), debitAmount, creditAmount, narration);

    /// <summary>
    /// Books straight to a known party ledger id, with no role lookup.
    /// </summary>
    private static LedgerPosting CreatePartyPosting(
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int partyId,
        decimal debitAmount,
        decimal creditAmount,
        string narration)
        => CreateLedgerPosting(postingDate, voucherType, voucherId, voucherNo,
            partyId, debitAmount, creditAmount, narration);

    /// <summary>
    /// Every posting in this class is created here, with the voucher fields copied unchanged onto
    /// each line.
    /// </summary>
    private static LedgerPosting CreateLedgerPosting(
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int? partyId,
        decimal debitAmount,
        decimal creditAmount,
        string narration)
        => new()
        {
            PostingDate = postingDate,
            VoucherType = voucherType,
            VoucherId = voucherId,
            VoucherNo = voucherNo,
            PartyId = partyId,
            DebitAmount = debitAmount,
            CreditAmount = creditAmount,
            Narration = narration
        };

    private static decimal SumSalesItemTaxable(List<SalesInvoiceItem>? items)
    {
        if (items == null || items.Count == 0)
        {
            return 0m;
        }

        var total = 0m;
        foreach (var item in items)
        {
            total += item.Amount > 0m
                ? item.Amount
                : Math.Max(0m, (item.Qty * item.Rate) - item.Discount);
        }

        return total;
    }

    private static decimal SumPurchaseItemTaxable(List<PurchaseInvoiceItem>? items)
    {
        if (items == null || items.Count == 0)
        {
            return 0m;
        }

        var total = 0m;
        foreach (var item in items)
        {
            total += item.Amount > 0m
                ? item.Amount
                : Math.Max(0m, (item.Qty * item.Rate) - item.Discount);
        }

        return total;
    }

    private static GstBreakdown ComputeGstFromSalesItems(List<SalesInvoiceItem>? items, bool isInterState)
        => ComputeGstBreakdown(items?.Cast<object>().ToList(), isInterState);

    private static GstBreakdown ComputeGstFromPurchaseItems(List<PurchaseInvoiceItem>? items, bool isInterState)
        => ComputeGstBreakdown(items?.Cast<object>().ToList(), isInterState);

    /// <summary>
    /// Sums per-line CGST, SGST and IGST first. Only when all three come to zero does it fall back
    /// to the GSTAmount total, which goes wholly to IGST for inter-state supply or is halved
    /// between CGST and SGST otherwise. Items that are neither sales nor purchase rows are ignored.
    /// </summary>
    private static GstBreakdown ComputeGstBreakdown(List<object>? items, bool isInterState)
    {
        var breakdown = new GstBreakdown();
        if (items == null || items.Count == 0)
        {
            return breakdown;
        }

        foreach (var raw in items)
        {
            switch (raw)
            {
                case SalesInvoiceItem sales:
                    breakdown.CGSTAmount += sales.CgstAmount;
                    breakdown.SGSTAmount += sales.SgstAmount;
                    breakdown.IGSTAmount += sales.IgstAmount;
                    break;
                case PurchaseInvoiceItem purchase:
                    breakdown.CGSTAmount += purchase.CgstAmount;
                    breakdown.SGSTAmount += purchase.SgstAmount;
                    breakdown.IGSTAmount += purchase.IgstAmount;
                    break;
            }
        }

        // Any non-zero component means the per-line split is used as it stands, even if one part
        // is negative.
        if (breakdown.CGSTAmount != 0m || breakdown.SGSTAmount != 0m || breakdown.IGSTAmount != 0m)
        {
            return breakdown;
        }

        var totalGst = 0m;
        foreach (var raw in items)
        {
            switch (raw)
            {
                case SalesInvoiceItem sales:
                {
                    // Sales return lines reduce the total; purchase rows have no return flag here.
                    var sign = sales.IsReturnLine ? -1m : 1m;
                    totalGst += sign * sales.GSTAmount;
                    break;
                }
                case PurchaseInvoiceItem purchase:
                    totalGst += purchase.GSTAmount;
                    break;
            }
        }

        // Zero GST leaves an empty breakdown, so no GST lines are posted.
        if (totalGst == 0m)
        {
            return breakdown;
        }

        // Fallback without per-line CGST/SGST splits: inter-state goes wholly to IGST,
        // local supply is halved between CGST and SGST.
        if (isInterState)
        {
            breakdown.IGSTAmount = totalGst;
        }
        else
        {
            // Math.Round uses banker's rounding for decimals: a total of 25.01 gives CGST 12.50
            // (12.505 rounds to even) and SGST 12.51.
            breakdown.CGSTAmount = Math.Round(totalGst / 2m, 2);
            // SGST is taken by subtraction, so CGST and SGST always add up to the total.
            breakdown.SGSTAmount = totalGst - breakdown.CGSTAmount;
        }

        return breakdown;
    }

    /// <summary>
    /// Maps each levy type Code to its LevySign, case-insensitively and without change tracking, on
    /// a context that is disposed when the method returns. Two codes that differ only in case make
    /// ToDictionary throw.
    /// </summary>
    private Dictionary<string, LevySign> LoadMasterLevySigns()
    {
        using var context = _databaseManager.GetMasterContext();
        return context.LevyTypes
            .AsNoTracking()
            .ToDictionary(t => t.Code, t => t.Sign, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only levy types that carry a PartyId are included, so codes without a ledger fall back to
    /// their system role in CreateLevyPosting.
    /// </summary>
    private Dictionary<string, int?> LoadLevyLedgerAccounts()
    {
        using var context = _databaseManager.GetMasterContext();
        return context.LevyTypes
            .AsNoTracking()
            .Where(t => t.PartyId != null)
            .ToDictionary(t => t.Code, t => t.PartyId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A mutable holder for the three GST components; ComputeGstBreakdown accumulates into it, and
    /// the posting helpers read it.
    /// </summary>
    private sealed class GstBreakdown
    {
        public decimal CGSTAmount { get; set; }
        public decimal SGSTAmount { get; set; }
        public decimal IGSTAmount { get; set; }
    }
}
