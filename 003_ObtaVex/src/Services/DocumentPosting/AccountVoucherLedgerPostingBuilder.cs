/*
 * Turns account credit notes, account debit notes and purchase expense vouchers into lists of
 * double-entry ledger postings. Each public builder adds party, system-account and GST lines,
 * choosing the debit or credit side from whether the note is for a customer, or from the expense
 * voucher's RCM flag and payment mode. It then adds a footer rounding line from the document's
 * rounding amount, and last a balancing line for whatever difference is left. System ledger roles
 * are resolved to party ids through the injected service each time a system posting is created.
 */
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.DocumentPosting;

public sealed class AccountVoucherLedgerPostingBuilder
{
    /// <summary>
    /// Resolves system ledger roles (GST, rounding, cash, bank, freight and note accounts) to party
    /// ids for every system posting and for the freight fallback.
    /// </summary>
    private readonly ISystemLedgerAccountService _systemLedgerAccounts;

    public AccountVoucherLedgerPostingBuilder(ISystemLedgerAccountService systemLedgerAccounts)
    {
        _systemLedgerAccounts = systemLedgerAccounts ?? throw new ArgumentNullException(nameof(systemLedgerAccounts));
    }

    /// <summary>
    /// For a customer the party is credited with NetAmount while the credit note account and GST
    /// are debited; for a supplier every side is reversed. Example: SubTotal 100, CGST 9, SGST 9,
    /// NetAmount 118 gives debits 100+9+9 against a credit of 118, so neither rounding step adds a
    /// line.
    /// </summary>
    public LedgerPostingBuildResult BuildAccountCreditNotePostings(AccountCreditNote note)
    {
        var narration = $"Account Credit Note {note.NoteNo}";
        var postings = new List<LedgerPosting>();
        var gst = BuildGst(note.CGSTAmount, note.SGSTAmount, note.IGSTAmount, note.IsGSTApplicable);

        if (note.IsForCustomer)
        {
            postings.Add(CreatePartyPosting(note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, note.PartyId, 0m, note.NetAmount, narration));
            postings.Add(CreateSystemPosting(note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, SystemLedgerRole.CreditNoteAccount, note.SubTotal, 0m, narration));
            AddGstDebitPostings(postings, note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, gst, narration);
        }
        else
        {
            postings.Add(CreatePartyPosting(note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, note.PartyId, note.NetAmount, 0m, narration));
            postings.Add(CreateSystemPosting(note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, SystemLedgerRole.SupplierCreditNoteAccount, 0m, note.SubTotal, narration));
            AddGstCreditPostings(postings, note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, gst, narration);
        }

        // The party sits on the debit side only for supplier notes, so the flag is the negation of
        // IsForCustomer here.
        PostFooterRoundOff(postings, note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, note.RoundingAmount, partyNetOnDebitSide: !note.IsForCustomer, narration);
        // Must run after every other posting because it sums the whole list.
        PostBalancingRoundOff(postings, note.NoteDate, "AccountCreditNote", note.Id, note.NoteNo, narration);

        return new LedgerPostingBuildResult { Postings = postings };
    }

    /// <summary>
    /// Mirrors the credit note: a customer party is debited with NetAmount and the debit note
    /// account and GST are credited, while a supplier note reverses the sides.
    /// </summary>
    public LedgerPostingBuildResult BuildAccountDebitNotePostings(AccountDebitNote note)
    {
        var narration = $"Account Debit Note {note.NoteNo}";
        var postings = new List<LedgerPosting>();
        var gst = BuildGst(note.CGSTAmount, note.SGSTAmount, note.IGSTAmount, note.IsGSTApplicable);

        if (note.IsForCustomer)
        {
            postings.Add(CreatePartyPosting(note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, note.PartyId, note.NetAmount, 0m, narration));
            postings.Add(CreateSystemPosting(note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, SystemLedgerRole.DebitNoteAccount, 0m, note.SubTotal, narration));
            AddGstCreditPostings(postings, note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, gst, narration);
        }
        else
        {
            // For suppliers the party line comes last rather than first; only list order changes,
            // not the totals.
            postings.Add(CreateSystemPosting(note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, SystemLedgerRole.SupplierDebitNoteAccount, note.SubTotal, 0m, narration));
            AddGstDebitPostings(postings, note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, gst, narration);
            postings.Add(CreatePartyPosting(note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, note.PartyId, 0m, note.NetAmount, narration));
        }

        // Here the party is debited only for customers, so the flag follows IsForCustomer
        // directly.
        PostFooterRoundOff(postings, note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, note.RoundingAmount, partyNetOnDebitSide: note.IsForCustomer, narration);
        PostBalancingRoundOff(postings, note.NoteDate, "AccountDebitNote", note.Id, note.NoteNo, narration);

        return new LedgerPostingBuildResult { Postings = postings };
    }

    public LedgerPostingBuildResult BuildPurchaseExpenseVoucherPostings(PurchaseExpenseVoucher voucher)
    {
        var narration = $"Purchase Expense {voucher.VoucherNo}";
        var postings = new List<LedgerPosting>();
        var gst = BuildGst(voucher.CGSTAmount, voucher.SGSTAmount, voucher.IGSTAmount, voucher.IsGSTApplicable);

        // Lines with a zero taxable amount are skipped; negative amounts pass the filter and are
        // posted as a negative debit.
        foreach (var item in voucher.Items.Where(i => i.TaxableAmount != 0m))
        {
            // An ExpenseAccountId of zero or less falls back to the freight charges system
            // account.
            var expenseAccountId = item.ExpenseAccountId > 0
                ? item.ExpenseAccountId
                : _systemLedgerAccounts.GetPartyId(SystemLedgerRole.FreightChargesAccount);
            postings.Add(CreatePartyPosting(voucher.VoucherDate, "PurchaseExpense", voucher.Id, voucher.VoucherNo, expenseAccountId,
                item.TaxableAmount, 0m, narration + (item.Description.Length == 0 ? string.Empty : " - " + item.Description)));
        }

        // Under RCM the GST is both debited and credited, so it nets to zero and the supplier side
        // is not charged the tax; otherwise GST is only debited and is covered by the NetAmount
        // credit below.
        if (voucher.IsRCM && voucher.IsGSTApplicable)
        {
            AddGstDebitPostings(postings, voucher.VoucherDate, "PurchaseExpense", voucher.Id, voucher.VoucherNo, gst, narration);
            AddGstCreditPostings(postings, voucher.VoucherDate, "PurchaseExpense", voucher.Id, voucher.VoucherNo, gst, narration + " (RCM)");
        }
        else if (voucher.IsGSTApplicable)
        {
            AddGstDebitPostings(postings, voucher.VoucherDate, "PurchaseExpense", voucher.Id, voucher.VoucherNo, gst, narration);
        }

        // Under RCM the rounding is already folded into the credit amount, so the footer step
        // below gets zero. Example: SubTotal 1000, GST 90+90, RoundingAmount 0.40 gives a credit
        // of 1000.40 against debits of 1180 and credits of 180 for GST, leaving 0.40 for the
        // balancing round-off to debit.
        var creditAmount = voucher.IsRCM ? voucher.SubTotal + voucher.RoundingAmount : voucher.NetAmount;
        AddExpenseCreditPosting(postings, voucher, "PurchaseExpense", creditAmount, narration);
        PostFooterRoundOff(postings, voucher.VoucherDate, "PurchaseExpense", voucher.Id, voucher.VoucherNo,
            voucher.IsRCM ? 0m : voucher.RoundingAmount, partyNetOnDebitSide: false, narration);
        PostBalancingRoundOff(postings, voucher.VoucherDate, "PurchaseExpense", voucher.Id, voucher.VoucherNo, narration);

        return new LedgerPostingBuildResult { Postings = postings };
    }

    /// <summary>
    /// Picks the credit account from the payment mode: Cash goes to the cash system account, Bank
    /// goes to CashBankPartyId when set or else to the bank system account, and any other mode
    /// credits the voucher's own party.
    /// </summary>
    private void AddExpenseCreditPosting(
        List<LedgerPosting> postings,
        PurchaseExpenseVoucher voucher,
        string voucherType,
        decimal creditAmount,
        string narration)
    {
        if (voucher.PaymentMode == PurchaseInvoicePaymentMode.Cash)
        {
            postings.Add(CreateSystemPosting(
                voucher.VoucherDate,
                voucherType,
                voucher.Id,
                voucher.VoucherNo,
                SystemLedgerRole.CashAccount,
                0m,
                creditAmount,
                narration + " (Cash)"));
            return;
        }

        if (voucher.PaymentMode == PurchaseInvoicePaymentMode.Bank)
        {
            // Matches only when the nullable id has a value, binding it as an int.
            if (voucher.CashBankPartyId is { } bankPartyId)
            {
                postings.Add(CreatePartyPosting(
                    voucher.VoucherDate,
                    voucherType,
                    voucher.Id,
                    voucher.VoucherNo,
                    bankPartyId,
                    0m,
                    creditAmount,
                    narration + " (Bank)"));
            }
            else
            {
                postings.Add(CreateSystemPosting(
                    voucher.VoucherDate,
                    voucherType,
                    voucher.Id,
                    voucher.VoucherNo,
                    SystemLedgerRole.BankAccount,
                    0m,
                    creditAmount,
                    narration + " (Bank)"));
            }

            return;
        }

        postings.Add(CreatePartyPosting(
            voucher.VoucherDate,
            voucherType,
            voucher.Id,
            voucher.VoucherNo,
            voucher.PartyId,
            0m,
            creditAmount,
            narration));
    }

    /// <summary>
    /// Returns all-zero amounts when GST does not apply, so the GST posting helpers then add
    /// nothing.
    /// </summary>
    private static GstAmounts BuildGst(decimal cgst, decimal sgst, decimal igst, bool isGstApplicable)
    {
        if (!isGstApplicable)
        {
            return new GstAmounts();
        }

        return new GstAmounts
        {
            CGSTAmount = cgst,
            SGSTAmount = sgst,
            IGSTAmount = igst
        };
    }

    /// <summary>
    /// Only strictly positive components are posted, each on the credit side of its own GST
    /// account; zero or negative amounts add no line.
    /// </summary>
    private void AddGstCreditPostings(List<LedgerPosting> postings, DateTime postingDate, string voucherType, int voucherId, string voucherNo, GstAmounts gst, string narration)
    {
        if (gst.CGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.CgstAccount, 0m, gst.CGSTAmount, narration));
        }

        if (gst.SGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.SgstAccount, 0m, gst.SGSTAmount, narration));
        }

        if (gst.IGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.IgstAccount, 0m, gst.IGSTAmount, narration));
        }
    }

    /// <summary>
    /// Same rule as the credit helper, with each positive component placed on the debit side.
    /// </summary>
    private void AddGstDebitPostings(List<LedgerPosting> postings, DateTime postingDate, string voucherType, int voucherId, string voucherNo, GstAmounts gst, string narration)
    {
        if (gst.CGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.CgstAccount, gst.CGSTAmount, 0m, narration));
        }

        if (gst.SGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.SgstAccount, gst.SGSTAmount, 0m, narration));
        }

        if (gst.IGSTAmount > 0m)
        {
            postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.IgstAccount, gst.IGSTAmount, 0m, narration));
        }
    }

    /// <summary>
    /// The rounding line goes on the side opposite to the party's net amount when the rounding is
    /// positive, and on the same side when it is negative. Example: a customer credit note credits
    /// the party 118.30 against debits of 118, and a rounding of +0.30 with the flag false becomes
    /// a 0.30 debit, balancing the voucher.
    /// </summary>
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
        // Rounded to two places first so a sub-cent amount is treated as zero and adds no line.
        var rounded = decimal.Round(roundingAmount, 2);
        if (rounded == 0m)
        {
            return;
        }

        decimal debit;
        decimal credit;

        if (partyNetOnDebitSide)
        {
            debit = rounded < 0m ? Math.Abs(rounded) : 0m;
            credit = rounded > 0m ? rounded : 0m;
        }
        else
        {
            debit = rounded > 0m ? rounded : 0m;
            credit = rounded < 0m ? Math.Abs(rounded) : 0m;
        }

        postings.Add(CreateSystemPosting(postingDate, voucherType, voucherId, voucherNo, SystemLedgerRole.RoundingAccount, debit, credit, narration + " (Round Off)"));
    }

    /// <summary>
    /// Posts whatever debit-minus-credit difference remains, to two places, on the rounding account
    /// so the voucher balances. A positive balance is credited and a negative one debited. Example:
    /// debits 100.01 and credits 100.00 give a balance of 0.01, posted as a 0.01 credit.
    /// </summary>
    private void PostBalancingRoundOff(List<LedgerPosting> postings, DateTime postingDate, string voucherType, int voucherId, string voucherNo, string narration)
    {
        var totalDebit = postings.Sum(p => p.DebitAmount);
        var totalCredit = postings.Sum(p => p.CreditAmount);
        // Each posting was already rounded to two places, so this rounding keeps the comparison
        // with zero exact.
        var balance = decimal.Round(totalDebit - totalCredit, 2);

        if (balance == 0m)
        {
            return;
        }

        postings.Add(CreateSystemPosting(
            postingDate,
            voucherType,
            voucherId,
            voucherNo,
            SystemLedgerRole.RoundingAccount,
            balance < 0m ? Math.Abs(balance) : 0m,
            balance > 0m ? balance : 0m,
            narration + " (Balance Round Off)"));
    }

    /// <summary>
    /// Looks up the role's party id on every call, so a missing role mapping surfaces from the
    /// service at the point the posting is built.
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
        => CreateLedgerPosting(postingDate, voucherType, voucherId, voucherNo, _systemLedgerAccounts.GetPartyId(role), debitAmount, creditAmount, narration);

    private static LedgerPosting CreatePartyPosting(
        DateTime postingDate,
        string voucherType,
        int voucherId,
        string voucherNo,
        int partyId,
        decimal debitAmount,
        decimal creditAmount,
        string narration)
        => CreateLedgerPosting(postingDate, voucherType, voucherId, voucherNo, partyId, debitAmount, creditAmount, narration);

    /// <summary>
    /// Amounts are rounded to two places with decimal.Round's default banker's rounding, so 0.125
    /// becomes 0.12 and 0.135 becomes 0.14.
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
            DebitAmount = decimal.Round(debitAmount, 2),
            CreditAmount = decimal.Round(creditAmount, 2),
            Narration = narration
        };

    /// <summary>
    /// Holds the three GST components; any property not set in the initializer stays zero, which is
    /// what BuildGst relies on when GST does not apply.
    /// </summary>
    private sealed class GstAmounts
    {
        public decimal CGSTAmount { get; init; }

        public decimal SGSTAmount { get; init; }

        public decimal IGSTAmount { get; init; }
    }
}
