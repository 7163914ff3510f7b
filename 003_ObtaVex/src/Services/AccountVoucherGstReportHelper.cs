/*
 * Gathers GST lines for a date range from GST-applicable credit notes, debit notes and purchase
 * expense vouchers in the year database, reading them untracked with their items loaded. Credit
 * note lines are negated and flagged as reductions. Debit note and purchase expense lines keep
 * their sign. Notes go to the output or input side according to IsForCustomer, while purchase
 * expense lines are always input.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>One GST tax line taken from an account voucher item.</summary>
public sealed class AccountVoucherGstLine
{
    public string HsnCode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string DocumentNo { get; init; } = string.Empty;
    public decimal TaxableAmount { get; init; }
    public decimal GstAmount { get; init; }
    public decimal CgstAmount { get; init; }
    public decimal SgstAmount { get; init; }
    public decimal IgstAmount { get; init; }
    public decimal GstRate { get; init; }
    public decimal Qty { get; init; }
    public int PartyId { get; init; }
    public GstReportSide Side { get; init; }
    public bool IsReduction { get; init; }
    public DateTime? DocumentDate { get; init; }
}

public static class AccountVoucherGstReportHelper
{
    public static IReadOnlyList<AccountVoucherGstLine> LoadLines(YearDbContext year, DateTime from, DateTime to)
    {
        // End is exclusive midnight after the to day, so a to value of day D at 15:00 still takes
        // every voucher on day D; time parts of both bounds are dropped.
        var end = to.Date.AddDays(1);
        var start = from.Date;
        var lines = new List<AccountVoucherGstLine>();

        foreach (var n in year.AccountCreditNotes.AsNoTracking().Include(n => n.Items)
                     .Where(n => n.IsGSTApplicable && n.NoteDate >= start && n.NoteDate < end).ToList())
        {
            var side = n.IsForCustomer ? GstReportSide.Output : GstReportSide.Input;
            foreach (var item in n.Items)
                lines.Add(MapItem(item.TaxableAmount, item.GSTAmount, item.CGSTAmount, item.SGSTAmount, item.IGSTAmount,
                    item.GSTRate, item.HSNCode, item.Description, item.Qty, n.PartyId, side, true, n.NoteNo, n.NoteDate));
        }

        foreach (var n in year.AccountDebitNotes.AsNoTracking().Include(n => n.Items)
                     .Where(n => n.IsGSTApplicable && n.NoteDate >= start && n.NoteDate < end).ToList())
        {
            var side = n.IsForCustomer ? GstReportSide.Output : GstReportSide.Input;
            foreach (var item in n.Items)
                lines.Add(MapItem(item.TaxableAmount, item.GSTAmount, item.CGSTAmount, item.SGSTAmount, item.IGSTAmount,
                    item.GSTRate, item.HSNCode, item.Description, item.Qty, n.PartyId, side, false, n.NoteNo, n.NoteDate));
        }

        foreach (var v in year.PurchaseExpenseVouchers.AsNoTracking().Include(v => v.Items)
                     .Where(v => v.IsGSTApplicable && v.VoucherDate >= start && v.VoucherDate < end).ToList())
        {
            foreach (var item in v.Items)
                lines.Add(MapItem(item.TaxableAmount, item.GSTAmount, item.CGSTAmount, item.SGSTAmount, item.IGSTAmount,
                    item.GSTRate, item.HSNCode, item.Description, item.Qty, v.PartyId, GstReportSide.Input, false,
                    v.VoucherNo, v.VoucherDate));
        }

        return lines;
    }

    private static AccountVoucherGstLine MapItem(decimal taxable, decimal gst, decimal cgst, decimal sgst, decimal igst,
        decimal gstRate, string hsn, string description, decimal qty, int partyId, GstReportSide side, bool isReduction,
        string documentNo, DateTime documentDate)
    {
        // The sign applies to amounts only; rate and quantity keep their sign. For example, a
        // credit note item with taxable 1000 and GST 180 becomes -1000 and -180.
        var sign = isReduction ? -1m : 1m;
        return new AccountVoucherGstLine
        {
            TaxableAmount = taxable * sign,
            GstAmount = gst * sign,
            CgstAmount = cgst * sign,
            SgstAmount = sgst * sign,
            IgstAmount = igst * sign,
            GstRate = gstRate,
            HsnCode = hsn,
            Description = description,
            Qty = qty,
            PartyId = partyId,
            Side = side,
            IsReduction = isReduction,
            DocumentNo = documentNo ?? string.Empty,
            DocumentDate = documentDate
        };
    }

    /// <summary>
    /// Applies the same reduction rule for callers outside this class; for example, 50 with
    /// isReduction true gives -50.
    /// </summary>
    public static decimal SignedAmount(decimal amount, bool isReduction) => isReduction ? -amount : amount;
}
