/*
 * Computes a document's footer totals from line totals that are already summed, plus header levy
 * lines. Each levy line is matched to a configured levy type by id and then by code, and filtered
 * by document scope. Before-GST levies change the taxable amount and the GST total, and after-GST
 * levies are added on top. The net is rounded to whole units, with the difference reported as
 * rounding. Legacy fixed fields are then refilled from the computed lines, and
 * FromLegacyFooterFields turns those fixed fields back into levy line DTOs.
 */
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Header levies only — does not touch line item rows.
/// </summary>
public class TransactionFooterCalculator
{
    private readonly IGSTEngine _gstEngine;

    public TransactionFooterCalculator(IGSTEngine gstEngine)
    {
        _gstEngine = gstEngine;
    }

    public FooterCalculationResult Calculate(
        FooterCalculationInput input,
        IReadOnlyList<LevyType> levyTypes)
    {
        // ToDictionary on Id throws if two levy types share an id. Codes are grouped
        // case-insensitively first, so a duplicate code keeps the first type instead of throwing.
        var typeById = levyTypes.ToDictionary(t => t.Id);
        var typeByCode = levyTypes.GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var resolved = ResolveLevyLines(input, typeById, typeByCode);

        // Each group runs in DisplayOrder. A resolved line whose Effect is neither BeforeGst nor
        // AfterGst produces no computed line.
        var pre = resolved.Where(l => l.Effect == LevyEffect.BeforeGst)
            .OrderBy(l => l.DisplayOrder).ToList();
        var post = resolved.Where(l => l.Effect == LevyEffect.AfterGst)
            .OrderBy(l => l.DisplayOrder).ToList();

        var taxable = input.LineTaxableTotal;
        var levyGstSum = 0m;
        var computedLines = new List<ComputedLevyLine>();

        foreach (var line in pre)
        {
            // The sign of the entered amount is dropped and direction comes only from Sign, so an
            // Amount of -50 with Sign Add adds 50.
            var amt = Math.Abs(line.Amount);
            // Zero-amount lines are skipped unless they carry a GST override, so an override-only
            // line still shows up.
            if (amt == 0 && line.GstAmountOverride is null)
                continue;

            var gstRate = line.GstRate;
            decimal gst;
            if (line.GstAmountOverride.HasValue)
                gst = line.GstAmountOverride.Value;
            else if (line.GstApplicable && amt > 0 && gstRate > 0)
                gst = _gstEngine.ComputeGST(amt, gstRate, input.IsInterState).TotalTax;
            else
                gst = 0m;

            var signed = line.Sign == LevySign.Subtract ? -amt : amt;
            taxable += signed;
            // Taxable is clamped after every line. With taxable 100 and a 150 discount it becomes
            // 0, and a later Add line builds on 0 rather than -50.
            if (taxable < 0) taxable = 0m;
            // Levy GST is summed as computed, without applying the line's Sign.
            levyGstSum += gst;

            var lineTotal = signed + gst;
            computedLines.Add(ToComputed(line, amt, gstRate, gst, lineTotal));
        }

        var totalGst = input.LineGstTotal + levyGstSum;
        // This is the base for percent-mode after-GST lines. With taxable 1000 and GST 180 it is
        // 1180, and a 1% rate gives 11.80.
        var runningTotal = taxable + totalGst;

        var postSignedSum = 0m;
        var postGstSum = 0m;

        foreach (var line in post)
        {
            decimal amt;
            // Only this mode derives the amount from the rate. Every other mode uses the magnitude
            // of the entered amount.
            if (line.CalculationMode == LevyCalculationMode.PercentOfTaxablePlusGst)
                amt = line.DefaultRate > 0 ? Math.Round(runningTotal * line.DefaultRate / 100m, 2) : 0m;
            else
                amt = Math.Abs(line.Amount);

            if (amt == 0 && line.GstAmountOverride is null)
                continue;

            decimal gst;
            var gstRate = line.GstRate;
            if (line.GstAmountOverride.HasValue)
                gst = line.GstAmountOverride.Value;
            else if (line.GstApplicable && amt > 0 && gstRate > 0)
                gst = _gstEngine.ComputeGST(amt, gstRate, input.IsInterState).TotalTax;
            else
                gst = 0m;

            var signed = line.Sign == LevySign.Subtract ? -amt : amt;
            // For after-GST lines the GST takes the line's sign too, both in the running sums and
            // in the line total.
            var signedGst = line.Sign == LevySign.Subtract ? -gst : gst;
            postSignedSum += signed;
            postGstSum += signedGst;

            computedLines.Add(ToComputed(line, amt, gstRate, gst, signed + signedGst));
        }

        // TotalGst covers line and before-GST levy GST only, floored at zero. After-GST GST
        // reaches the net only through postGstSum.
        totalGst = Math.Max(0m, input.LineGstTotal + levyGstSum);

        var netBeforeRound = taxable + totalGst + postSignedSum + postGstSum;
        // Math.Round with no mode uses banker's rounding, so 1180.50 becomes 1180 and 1181.50
        // becomes 1182. A net of 1191.80 becomes 1192, giving a rounding of 0.20.
        var netTotal = Math.Round(netBeforeRound, 0);
        var rounding = netTotal - netBeforeRound;

        var result = new FooterCalculationResult
        {
            SubTotal = input.LineGrossTotal,
            LineDiscount = input.LineDiscountTotal,
            TaxableAmount = taxable,
            TotalGst = totalGst,
            NetBeforeRound = netBeforeRound,
            RoundingAmount = rounding,
            NetTotal = netTotal,
            LevyLines = computedLines,
            TotalDiscount = input.LineDiscountTotal + GetLegacyAmount(computedLines, "BILL_DISC")
        };

        // Runs after LevyLines is assigned because every legacy field is read back from those
        // lines.
        SyncLegacyFields(result);
        return result;
    }

    /// <summary>Convert legacy fixed header fields into generic computed lines (saved documents).</summary>
    public static List<DocumentLevyLineDto> FromLegacyFooterFields(
        decimal footerDiscount,
        decimal otherCharges,
        decimal otherChargesGst,
        decimal tcsTds,
        decimal adjustment,
        IReadOnlyList<LevyType> levyTypes)
    {
        // Lines come out in the order BILL_DISC, FREIGHT, TCS, ADJ. A code with no matching levy
        // type is skipped without error.
        var lines = new List<DocumentLevyLineDto>();

        TryAdd(lines, levyTypes, "BILL_DISC", footerDiscount);
        // Freight is added when either the charge or its GST is nonzero. A GST of zero or less
        // leaves the override null, so GST is later computed from the rate.
        if (otherCharges != 0 || otherChargesGst != 0)
        {
            var freight = FindType(levyTypes, "FREIGHT");
            if (freight != null)
            {
                lines.Add(new DocumentLevyLineDto
                {
                    LevyTypeId = freight.Id,
                    LevyCode = freight.Code,
                    Amount = otherCharges,
                    GstAmountOverride = otherChargesGst > 0 ? otherChargesGst : null,
                    GstRate = freight.DefaultGstRate
                });
            }
        }

        TryAdd(lines, levyTypes, "TCS", tcsTds);
        TryAdd(lines, levyTypes, "ADJ", adjustment);

        return lines;
    }

    private static void TryAdd(
        List<DocumentLevyLineDto> lines,
        IReadOnlyList<LevyType> levyTypes,
        string code,
        decimal amount)
    {
        // A zero amount adds no line. A negative amount is stored with Sign Subtract, while a
        // positive one leaves Sign null so the type's default sign applies when resolved.
        if (amount == 0)
            return;
        var t = FindType(levyTypes, code);
        if (t is null)
            return;
        lines.Add(new DocumentLevyLineDto
        {
            LevyTypeId = t.Id,
            LevyCode = t.Code,
            Amount = amount,
            Sign = amount < 0 ? LevySign.Subtract : null
        });
    }

    /// <summary>
    /// Case-insensitive first match, the same rule as the code dictionary built in Calculate.
    /// </summary>
    private static LevyType? FindType(IReadOnlyList<LevyType> levyTypes, string code) =>
        levyTypes.FirstOrDefault(t =>
            string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));

    private static void SyncLegacyFields(FooterCalculationResult result)
    {
        // These amounts are stored magnitudes, so a discount line of 40 yields FooterDiscount 40.
        result.FooterDiscount = GetLegacyAmount(result.LevyLines, "BILL_DISC");
        result.OtherCharges = GetLegacyAmount(result.LevyLines, "FREIGHT");
        result.OtherChargesGst = result.LevyLines
            .Where(l => string.Equals(l.LevyCode, "FREIGHT", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.GstAmount);
        result.TcsTds = GetLegacyAmount(result.LevyLines, "TCS");
        // Adjustment alone is given its sign back, so a Subtract ADJ of 25 yields -25, which
        // TryAdd turns back into a Subtract line.
        result.Adjustment = result.LevyLines
            .Where(l => string.Equals(l.LevyCode, "ADJ", StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Sign == LevySign.Subtract ? -l.Amount : l.Amount);
    }

    /// <summary>
    /// Sums the unsigned Amount of every line whose code matches case-insensitively, and returns 0
    /// when none match.
    /// </summary>
    private static decimal GetLegacyAmount(IEnumerable<ComputedLevyLine> lines, string code) =>
        lines.Where(l => string.Equals(l.LevyCode, code, StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount);

    private static ComputedLevyLine ToComputed(
        ResolvedLevyLine line,
        decimal amount,
        decimal gstRate,
        decimal gstAmount,
        decimal lineTotal) => new()
    {
        LevyTypeId = line.LevyTypeId,
        LevyCode = line.LevyCode,
        LevyName = line.LevyName,
        Effect = line.Effect,
        Sign = line.Sign,
        CalculationMode = line.CalculationMode,
        Amount = amount,
        GstRate = gstRate,
        GstAmount = gstAmount,
        LineTotal = lineTotal,
        DisplayOrder = line.DisplayOrder
    };

    /// <summary>
    /// Holds a levy line after the caller's per-line overrides are merged with its levy type's
    /// defaults.
    /// </summary>
    private sealed class ResolvedLevyLine
    {
        public int LevyTypeId { get; set; }
        public string LevyCode { get; set; } = string.Empty;
        public string LevyName { get; set; } = string.Empty;
        public LevyEffect Effect { get; set; }
        public LevySign Sign { get; set; }
        public LevyCalculationMode CalculationMode { get; set; }
        public bool GstApplicable { get; set; }
        public decimal DefaultRate { get; set; }
        public int DisplayOrder { get; set; }
        public decimal Amount { get; set; }
        public decimal GstRate { get; set; }
        public decimal? GstAmountOverride { get; set; }
    }

    private static List<ResolvedLevyLine> ResolveLevyLines(
        FooterCalculationInput input,
        Dictionary<int, LevyType> typeById,
        Dictionary<string, LevyType> typeByCode)
    {
        var resolved = new List<ResolvedLevyLine>();
        foreach (var raw in input.LevyLines)
        {
            LevyType? t = null;
            // The id is tried first. An id of zero or less, or one not found, falls back to the
            // code.
            if (raw.LevyTypeId > 0)
                typeById.TryGetValue(raw.LevyTypeId, out t);
            if (t is null && !string.IsNullOrWhiteSpace(raw.LevyCode))
                typeByCode.TryGetValue(raw.LevyCode, out t);
            // Lines that match no levy type are dropped.
            if (t is null)
                continue;
            // A type scoped to Both passes; otherwise it must match the document's scope.
            if (t.AppliesTo != LevyDocumentScope.Both && t.AppliesTo != input.DocumentScope)
                continue;

            resolved.Add(new ResolvedLevyLine
            {
                LevyTypeId = t.Id,
                LevyCode = t.Code,
                LevyName = t.Name,
                Effect = t.Effect,
                Sign = raw.Sign ?? t.Sign,
                CalculationMode = t.CalculationMode,
                GstApplicable = raw.GstApplicable ?? t.GstApplicable,
                DefaultRate = raw.DefaultRate ?? t.DefaultRate,
                DisplayOrder = t.DisplayOrder,
                Amount = raw.Amount,
                GstRate = raw.GstRate ?? t.DefaultGstRate,
                GstAmountOverride = raw.GstAmountOverride
            });
        }

        return resolved;
    }
}
