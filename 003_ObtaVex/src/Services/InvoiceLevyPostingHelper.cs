using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Shared helper that resolves levy breakdown amounts from an invoice,
/// checking the levy collection first and falling back to the legacy scalar columns.
///
/// Optionally accepts a sign override map keyed by levy code.
/// When supplied, the config-driven sign overrides any per-line sign stored
/// on the levy row, and sign is also stamped in for legacy-column fallback
/// levies.
/// </summary>
internal static class InvoiceLevyPostingHelper
{
    /// <summary>
    /// Resolves levy amounts from a <see cref="SalesInvoice"/>.
    /// </summary>
    internal static LevyAmounts Resolve(SalesInvoice invoice, IReadOnlyDictionary<string, LevySign>? masterSigns = null)
    {
        // Projects the rows to plain tuples so sales and purchase bills share one resolver; a null
        // collection goes straight to the legacy columns.
        var levyLines = invoice.LevyLines?.Select(l => (l.LevyCode, l.Amount, l.GstAmount, l.Sign));
        return ResolveInternal(levyLines, invoice.FooterDiscount,
            invoice.OtherCharges, invoice.OtherChargesGst,
            invoice.TcsTds, invoice.Adjustment, masterSigns);
    }

    /// <summary>
    /// Resolves levy amounts from a <see cref="PurchaseInvoice"/>.
    /// </summary>
    internal static LevyAmounts Resolve(PurchaseInvoice invoice, IReadOnlyDictionary<string, LevySign>? masterSigns = null)
    {
        // Same projection as the sales overload, so both bill kinds resolve identically.
        var levyLines = invoice.LevyLines?.Select(l => (l.LevyCode, l.Amount, l.GstAmount, l.Sign));
        return ResolveInternal(levyLines, invoice.FooterDiscount,
            invoice.OtherCharges, invoice.OtherChargesGst,
            invoice.TcsTds, invoice.Adjustment, masterSigns);
    }

    /// <summary>
    /// Splits a total GST amount into CGST + SGST or IGST.
    /// Non-positive totals yield an empty split.
    /// </summary>
    internal static GstSplit SplitGstAmount(decimal totalGst, bool isInterState)
    {
        // Zero and negative GST both return all three parts as zero, so a negative total is
        // dropped rather than split.
        if (totalGst <= 0) return new GstSplit();
        if (isInterState) return new GstSplit { Igst = totalGst };
        // Rounds half to two places and gives SGST the remainder so CGST + SGST always equals the
        // total; e.g. 10.01 gives CGST 5.00 (banker's rounding of 5.005) and SGST 5.01.
        var half = Math.Round(totalGst / 2, 2);
        return new GstSplit { Cgst = half, Sgst = totalGst - half };
    }

    private static LevyAmounts ResolveInternal(
        IEnumerable<(string Code, decimal Amount, decimal GstAmount, LevySign Sign)>? levyLines,
        decimal footerDiscount, decimal otherCharges, decimal otherChargesGst,
        decimal tcsTds, decimal adjustment,
        IReadOnlyDictionary<string, LevySign>? masterSigns)
    {
        // Any levy row at all switches to the collection path, and the legacy scalar columns are
        // then ignored entirely, even for codes that have no row.
        if (levyLines != null && levyLines.Any())
        {
            // Only this path fills the credit and debit note fields; the fallback leaves them as
            // zero amounts with the default sign.
            return new LevyAmounts
            {
                BillDiscount          = SumCode(levyLines, "BILL_DISC"),
                Freight               = GetSignedLevy(levyLines, "FREIGHT", masterSigns),
                FreightGst            = SumGst(levyLines, "FREIGHT"),
                Tcs                   = GetSignedLevy(levyLines, "TCS", masterSigns),
                CreditNote            = GetSignedLevy(levyLines, "CREDIT_NOTE", masterSigns),
                DebitNote             = GetSignedLevy(levyLines, "DEBIT_NOTE", masterSigns),
                SupplierCreditNote    = GetSignedLevy(levyLines, "SUPPLIER_CREDIT_NOTE", masterSigns),
                SupplierCreditNoteGst = SumGst(levyLines, "SUPPLIER_CREDIT_NOTE"),
                SupplierDebitNote     = GetSignedLevy(levyLines, "SUPPLIER_DEBIT_NOTE", masterSigns),
                SupplierDebitNoteGst  = SumGst(levyLines, "SUPPLIER_DEBIT_NOTE"),
                Adjustment            = GetSignedLevy(levyLines, "ADJ", masterSigns),
            };
        }

        // Fallback: derive from legacy scalar columns. No Sign is available on
        // these legacy inputs, so prefer the config-provided sign if the map
        // covers the code; otherwise fall back to Add (or Subtract for a
        // negative adjustment).
        return new LevyAmounts
        {
            BillDiscount = footerDiscount,
            Freight      = Signed(otherCharges, "FREIGHT", LevySign.Add, masterSigns),
            FreightGst   = otherChargesGst,
            Tcs          = Signed(tcsTds,       "TCS",     LevySign.Add, masterSigns),
            Adjustment   = Signed(Math.Abs(adjustment),
                                  "ADJ",
                                  adjustment < 0 ? LevySign.Subtract : LevySign.Add,
                                  masterSigns),
        };
    }

    /// <summary>
    /// Constructs a legacy-column LevyAmount, overriding the sign with the
    /// config-driven value if the map covers the code.
    /// </summary>
    private static SignedLevyAmount Signed(decimal amount, string code, LevySign fallbackSign,
        IReadOnlyDictionary<string, LevySign>? masterSigns)
        => new() { Amount = amount, Sign = ResolveSign(code, fallbackSign, masterSigns) };

    /// <summary>
    /// Sum the line amounts whose code equals the target (case-insensitive).
    /// Returns amount + sign; sign taken from the first matching line, overridden
    /// by config when the code is in the map.
    /// </summary>
    private static SignedLevyAmount GetSignedLevy(
        IEnumerable<(string Code, decimal Amount, decimal GstAmount, LevySign Sign)> lines,
        string code,
        IReadOnlyDictionary<string, LevySign>? masterSigns)
    {
        var matches = lines.Where(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)).ToList();
        // No matching row gives a zero amount with the default LevySign, so the caller never sees
        // null.
        if (matches.Count == 0) return new SignedLevyAmount();
        return new SignedLevyAmount
        {
            Amount = matches.Sum(l => l.Amount),
            Sign   = ResolveSign(code, matches[0].Sign, masterSigns),
        };
    }

    /// <summary>
    /// The map lookup uses the upper-case code literal as its key; whether a lower-case key matches
    /// depends on the comparer the map was built with, unlike the row matching, which ignores case.
    /// </summary>
    private static LevySign ResolveSign(string code, LevySign lineSign,
        IReadOnlyDictionary<string, LevySign>? masterSigns)
        => masterSigns != null && masterSigns.TryGetValue(code, out var s) ? s : lineSign;

    /// <summary>Sum of `Amount` over lines whose code matches.</summary>
    private static decimal SumCode(
        IEnumerable<(string Code, decimal Amount, decimal GstAmount, LevySign Sign)> lines,
        string code)
        => lines.Where(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)).Sum(l => l.Amount);

    /// <summary>Sum of `GstAmount` over lines whose code matches.</summary>
    private static decimal SumGst(
        IEnumerable<(string Code, decimal Amount, decimal GstAmount, LevySign Sign)> lines,
        string code)
        => lines.Where(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)).Sum(l => l.GstAmount);

    /// <summary>
    /// A levy amount with its add or subtract direction; the amount is summed from row amounts as
    /// stored and is not itself made positive.
    /// </summary>
    internal sealed class SignedLevyAmount
    {
        public decimal     Amount { get; init; }
        public LevySign    Sign   { get; init; }
    }

    /// <summary>
    /// Unset signed fields default to a zero-amount instance rather than null, so readers may
    /// dereference them without checks.
    /// </summary>
    internal sealed class LevyAmounts
    {
        public decimal         BillDiscount          { get; init; }
        public SignedLevyAmount Freight              { get; init; } = new();
        /// <summary>Sum of `GstAmount` across FREIGHT-coded entries in the
        /// invoice's levy lines.</summary>
        public decimal         FreightGst            { get; init; }
        public SignedLevyAmount Tcs                  { get; init; } = new();
        public SignedLevyAmount CreditNote           { get; init; } = new();
        public SignedLevyAmount DebitNote            { get; init; } = new();
        public SignedLevyAmount SupplierCreditNote   { get; init; } = new();
        /// <summary>Sum of `GstAmount` across SUPPLIER_CREDIT_NOTE-coded
        /// entries.</summary>
        public decimal         SupplierCreditNoteGst { get; init; }
        public SignedLevyAmount SupplierDebitNote    { get; init; } = new();
        /// <summary>Sum of `GstAmount` across SUPPLIER_DEBIT_NOTE entries.</summary>
        public decimal         SupplierDebitNoteGst  { get; init; }
        public SignedLevyAmount Adjustment           { get; init; } = new();
    }

    /// <summary>
    /// For an intra-state bill only CGST and SGST are set, and for an inter-state bill only IGST,
    /// so Total equals the input for any positive amount.
    /// </summary>
    internal sealed class GstSplit
    {
        public decimal Cgst { get; set; }
        public decimal Sgst { get; set; }
        public decimal Igst { get; set; }
        public decimal Total => Cgst + Sgst + Igst;
    }
}
