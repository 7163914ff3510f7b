/*
 * Builds the narration text for credit and debit note headers, and reads that text back to
 * classify it. Format joins the "Ag:" bill list from FormatAgainstBills with an advance amount
 * rounded to two places. The checking methods look at prefixes, or split the text on "|" and parse
 * amounts. Amounts are written with en-IN grouping, such as "1,23,456.00", and
 * HasPositiveUnadjustedAmount parses them with the same culture.
 */
using System.Text.RegularExpressions;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

/// <summary>
/// Renders the credit-note / debit-note header narration from the allocations
/// the user made in the + Agst Ref popup. Unadjusted or mixed advance are all listed.
/// </summary>
public static class BillAdjustmentNarrationHelper
{
    public const string NoAdjustmentPrefix = "No Adjustment";
    public const string AdvancePrefix = "Advance";
    public const string AgainstPrefix = "Ag:";

    /// <summary>
    /// Renders <c>No Adjustment / Advance: Y</c> when nothing is allocated and an advance remains.
    /// Renders <c>Ag: BILL1, BILL2 | Advance: Y</c> when some value is allocated.
    /// </summary>
    public static string Format(IEnumerable<BillAllocationDto> allocations, decimal advanceAmount)
    {
        string against = FormatAgainstBills(allocations);
        // Rounding happens before the 0.009 checks, so 0.005 becomes 0.01 and counts as an
        // advance, while 0.004 becomes 0.00 and is dropped. Zero and negative advances are treated
        // as no advance at all.
        decimal advance = Math.Round(advanceAmount, 2, MidpointRounding.AwayFromZero);

        // With no bill numbers and no advance, the narration is an empty string rather than a bare
        // prefix.
        if (string.IsNullOrWhiteSpace(against) && advance <= 0.009m)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(against))
        {
            return $"{NoAdjustmentPrefix} / {AdvancePrefix}: {FormatMoney(advance)}";
        }

        if (advance <= 0.009m)
        {
            return against;
        }

        return $"{against} | {AdvancePrefix}: {FormatMoney(advance)}";
    }

    public static string FormatAgainstBills(IEnumerable<BillAllocationDto>? allocations)
    {
        if (allocations == null)
        {
            return string.Empty;
        }

        // Null and blank bill numbers are skipped. Duplicates and input order are kept.
        var billNos = allocations
            .Select(a => a.BillNumber?.Trim())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Cast<string>()
            .ToList();
        if (billNos.Count == 0)
        {
            return string.Empty;
        }

        var body = string.Join(", ", billNos);
        var header = $"{AgainstPrefix} {body}";
        // Long lists are cut to 497 characters plus "...", so the result is never more than 500
        // characters. The cut can fall in the middle of a bill number.
        if (header.Length > 500)
        {
            return header[..497] + "...";
        }

        return header;
    }

    public static bool LooksUnadjustedOrAdvance(string? narration)
    {
        // A missing or blank narration counts as unadjusted.
        if (string.IsNullOrWhiteSpace(narration))
        {
            return true;
        }

        var t = narration.Trim();
        if (t.StartsWith(NoAdjustmentPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // "Advance" anywhere in the text counts, unless the text starts with "Ag:". In that case
        // only the "| Advance" tail checked next counts. For example, "Ag: B1 | Advance: 5.00"
        // returns true.
        if (t.Contains(AdvancePrefix, StringComparison.OrdinalIgnoreCase)
            && !t.StartsWith(AgainstPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (t.Contains("| Advance", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>True when narration records any amount not fully settled against bills.</summary>
    public static bool HasPositiveUnadjustedAmount(string? narration)
    {
        if (string.IsNullOrWhiteSpace(narration))
        {
            return false;
        }

        foreach (var segment in narration.Split('|'))
        {
            var part = segment.Trim();
            if (!part.StartsWith("No Adjustment / Advance:", StringComparison.OrdinalIgnoreCase)
                && !part.StartsWith("No Adjustment:", StringComparison.OrdinalIgnoreCase)
                && !part.StartsWith("Advance:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The amount is read from after the first colon, with an optional ₹ sign. For example,
            // "Advance: 1,250.00" yields "1,250.00".
            var match = Regex.Match(part.Substring(part.IndexOf(':') + 1), @"^\s*(?:₹\s*)?([+-]?\d[\d,]*(?:\.\d+)?)");
            if (!match.Success)
            {
                continue;
            }

            var raw = match.Groups[1].Value;
            // The first segment above 0.009 returns true. A segment that fails to parse is
            // skipped.
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("en-IN"), out var value)
                && value > 0.009m)
            {
                return true;
            }
        }

        return false;
    }

    public static bool LooksFullyAdjustedAgainstBills(string? narration)
    {
        // "Ag: B1, B2" returns true, and "Ag: B1 | Advance: 5.00" returns false.
        return !string.IsNullOrWhiteSpace(narration)
            && narration.TrimStart().StartsWith(AgainstPrefix, StringComparison.OrdinalIgnoreCase)
            && !LooksUnadjustedOrAdvance(narration);
    }

    private static string FormatMoney(decimal amount)
        => amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
