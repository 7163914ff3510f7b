/*
 * Finds or builds the cheque record to print for a bank payment, either from a saved payment
 * voucher or from one line of a Multi-Voucher entry that has not been saved. Both entry points
 * reject cash payments, then call FindExisting, and call BuildTransient only when FindExisting
 * returns null. ApplyPayeeName then fills the payee name from the master party list. Every lookup
 * uses AsNoTracking, so the returned instrument is not tracked by either context.
 * PaymentModeResolver separately classifies a cheque or reference text as Cash, Cheque or NEFT.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.ViewModels;

namespace ObtaVex.Services;

/// <summary>
/// Resolves a <see cref="ChequeInstrument"/> for the standalone Cheq Print
/// report from a saved or in-progress bank payment.
///
/// When a payment has no persisted cheque row, a transient one is synthesized
/// for printing only; it is never saved here.
/// </summary>
public static class PaymentChequePrintHelper
{
    /// <summary>Cheque details for an existing bank <see cref="PaymentVoucher"/>.</summary>
    public static ChequeInstrument ResolveForVoucher(
        YearDbContext year,
        MasterDbContext master,
        PaymentVoucher voucher)
    {
        ArgumentNullException.ThrowIfNull(voucher);

        // Either flag alone is enough to refuse, so a voucher whose mode is not Cash is still
        // rejected when it is booked against a cash-mode account.
        if (voucher.Mode == PaymentMode.Cash || voucher.IsCashModeAccount)
        {
            throw new InvalidOperationException("Cheq Print is only for bank payments, not Cash.");
        }

        // The search order inside FindExisting is: the cheque id linked on the voucher, then a
        // cheque linked back to this payment voucher, then the newest issued cheque with the same
        // party and number.
        var instrument = FindExisting(
                             year,
                             voucher.Id,
                             voucher.ChequeInstrumentId,
                             voucher.PartyId,
                             voucher.ChequeNo)
                         ?? BuildTransient(
                             voucher.ChequeNo,
                             voucher.VoucherDate,
                             voucher.NetAmount,
                             voucher.PartyId,
                             voucher.BankPartyId,
                             voucher.PartyBankName,
                             voucher.Id,
                             voucher.VoucherNo);

        // This runs on both the found and the transient instrument, so the payee name is set
        // either way.
        ApplyPayeeName(master, instrument, voucher.PartyId);
        return instrument;
    }

    /// <summary>Cheque details for one line of an unsaved Multi-Voucher payment.</summary>
    public static ChequeInstrument ResolveForLine(
        YearDbContext year,
        MasterDbContext master,
        MultiVoucherLineItem line,
        string? voucherNo = null)
    {
        ArgumentNullException.ThrowIfNull(line);

        if (!line.IsBankMode)
        {
            throw new InvalidOperationException("Cheq Print is only for bank Cash/Bank A/c, not Cash.");
        }

        // A line without a party becomes 0. With 0, FindExisting skips the number search and
        // ApplyPayeeName skips the master lookup, so line.PartyName becomes the name.
        var partyId = line.PartyId ?? 0;
        // Debit wins whenever it is positive; for example Debit 0 and Credit 500 gives 500.
        var amount = line.DebitAmount > 0 ? line.DebitAmount : line.CreditAmount;
        // A line that is not editing a saved voucher gets 0, which skips the linked-cheque query
        // below and leaves LinkedVoucherId null on a transient cheque.
        var voucherId = line.EditingVoucherId ?? 0;

        int? linkedChequeId = null;
        if (voucherId > 0)
        {
            // Returns null both when the voucher has no linked cheque and when no voucher row has
            // this id.
            linkedChequeId = year.PaymentVouchers
                .AsNoTracking()
                .Where(v => v.Id == voucherId)
                .Select(v => v.ChequeInstrumentId)
                .FirstOrDefault();
        }

        // An explicit voucherNo argument takes precedence over the line's OurVoucherNo for the
        // transient cheque.
        var instrument = FindExisting(
                             year,
                             voucherId,
                             linkedChequeId,
                             partyId,
                             line.ChequeNo)
                         ?? BuildTransient(
                             line.ChequeNo,
                             line.EntryDate,
                             amount,
                             partyId,
                             line.ModeAccountId,
                             line.PartyBankName,
                             voucherId,
                             voucherNo ?? line.OurVoucherNo);

        ApplyPayeeName(master, instrument, partyId, line.PartyName);
        return instrument;
    }

    /// <summary>
    /// Returns null only when no step matches. The party-and-number step runs only when neither
    /// linked lookup found a row.
    /// </summary>
    private static ChequeInstrument? FindExisting(
        YearDbContext year,
        int voucherId,
        int? chequeInstrumentId,
        int partyId,
        string? chequeNo)
    {
        ChequeInstrument? instrument = null;

        // This check is skipped for a null or non-positive id.
        if (chequeInstrumentId is { } linkedId && linkedId > 0)
        {
            instrument = year.ChequeInstruments
                .AsNoTracking()
                .FirstOrDefault(c => c.Id == linkedId);
        }

        if (voucherId > 0 && instrument is null)
        {
            instrument = year.ChequeInstruments
                .AsNoTracking()
                .FirstOrDefault(c =>
                    c.LinkedVoucherType == DocumentType.Payment &&
                    c.LinkedVoucherId == voucherId);
        }

        if (instrument is not null)
        {
            return instrument;
        }

        // Matching by number alone could pick another party's cheque, so both a number and a party
        // are required.
        if (string.IsNullOrWhiteSpace(chequeNo) || partyId <= 0)
        {
            return null;
        }

        // For example " ab123 " becomes "AB123". The stored number is upper-cased in the query, so
        // the match ignores case on both sides.
        var number = chequeNo.Trim().ToUpperInvariant();
        return year.ChequeInstruments
            .AsNoTracking()
            .Where(c =>
                c.Direction == ChequeDirection.Issued &&
                c.PartyId == partyId &&
                c.ChequeNo.ToUpper() == number)
            .OrderByDescending(c => c.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// The result exists only in memory. A null cheque number becomes an empty string, and the date
    /// is reduced to its date part.
    /// </summary>
    private static ChequeInstrument BuildTransient(
        string? chequeNo,
        DateTime chequeDate,
        decimal amount,
        int partyId,
        int? bankPartyId,
        string? partyBankName,
        int voucherId,
        string? voucherNo)
    {
        return new ChequeInstrument
               {
                   ChequeNo = (chequeNo ?? string.Empty).Trim().ToUpperInvariant(),
                   ChequeDate = chequeDate.Date,
                   Amount = amount,
                   PartyId = partyId,
                   OurBankLedgerId = bankPartyId,
                   PartyBankName = partyBankName,
                   Direction = ChequeDirection.Issued,
                   Purpose = ChequePurpose.AgainstBills,
                   LinkedVoucherType = DocumentType.Payment,
                   LinkedVoucherId = voucherId > 0 ? voucherId : null,
                   LinkedVoucherNo = voucherNo,
                   Status = ChequeStatus.Deposited
               };
    }

    /// <summary>
    /// A FavouringName already present on the instrument is kept. PartyName then mirrors
    /// FavouringName, or the party name when FavouringName is still blank.
    /// </summary>
    private static void ApplyPayeeName(
        MasterDbContext master,
        ChequeInstrument instrument,
        int partyId,
        string? fallbackName = null)
    {
        // The master party name is preferred, and fallbackName is used only when that lookup finds
        // nothing or a blank name.
        var partyName = partyId > 0
            ? master.Parties
                .AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.Name)
                .FirstOrDefault()
            : null;

        if (string.IsNullOrWhiteSpace(partyName))
        {
            partyName = fallbackName;
        }

        if (string.IsNullOrWhiteSpace(instrument.FavouringName))
        {
            instrument.FavouringName = partyName;
        }

        instrument.PartyName = string.IsNullOrWhiteSpace(instrument.FavouringName)
            ? partyName
            : instrument.FavouringName;
    }
}

/// <summary>
/// Chooses the payment mode from the cash flag first, then from the shape of the cheque or
/// reference text.
/// </summary>
public static class PaymentModeResolver
{
    public static PaymentMode Resolve(bool isCashMode, string? chequeOrReferenceNo)
    {
        if (isCashMode) return PaymentMode.Cash;
        return LooksLikePhysicalChequeLeaf(chequeOrReferenceNo) ? PaymentMode.Cheque : PaymentMode.NEFT;
    }

    public static bool LooksLikePhysicalChequeLeaf(string? chequeOrReferenceNo)
    {
        // Blank text is never treated as a cheque leaf, so a non-cash payment without a number
        // resolves to NEFT.
        if (string.IsNullOrWhiteSpace(chequeOrReferenceNo)) return false;

        var text = chequeOrReferenceNo.Trim().ToUpperInvariant();
        // These exact words, compared after trimming and upper-casing, mark an electronic
        // transfer.
        if (text is "ONLINE" or "NEFT" or "RTGS" or "IMPS" or "BANK" or "UPI" or "NET" or "TRANSFER" or "NETBANKING" or "FT") return false;
        // Text beginning with UPI, or containing NEFT, RTGS, IMPS or ONLINE anywhere, is also
        // treated as electronic.
        if (text.StartsWith("UPI", StringComparison.Ordinal) ||
            text.Contains("NEFT", StringComparison.Ordinal) ||
            text.Contains("RTGS", StringComparison.Ordinal) ||
            text.Contains("IMPS", StringComparison.Ordinal) ||
            text.Contains("ONLINE", StringComparison.Ordinal)) return false;

        // Spaces and punctuation are dropped before counting, so "12-34 56" is checked as
        // "123456".
        var compact = new string(text.Where(char.IsLetterOrDigit).ToArray());
        if (compact.Length < 4) return false;
        var digits = compact.Count(char.IsDigit);
        // The text needs at least 4 digits, and digits must make up at least 70% of the
        // characters, rounded up. "000123" needs 5 digits out of 6 and has 6, so it is a cheque.
        // "CHQ123456" needs 7 digits out of 9 and has 6, so it is not.
        return digits >= 4 && digits >= ((compact.Length * 7) + 9) / 10;
    }
}
