/*
 * Turns what a user typed into a product's tax field into a tax id, or into an error message.
 * TryResolve tries an exact case-insensitive name or code match first. Failing that, it accepts a
 * percentage rate that must match exactly one active tax, which TryParseRate cleans and parses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ProductTaxSelection
{
    public static bool TryResolve(
        IReadOnlyList<Tax> taxes,
        int? selectedId,
        string? typedText,
        out int? taxId,
        out string? error)
    {
        taxId = null;
        error = null;

        var text = typedText?.Trim() ?? string.Empty;
        // Blank or whitespace-only input succeeds with a null id, meaning no tax.
        if (text.Length == 0) return true;

        // Name and code matching also finds inactive taxes; only the rate path filters on
        // IsActive.
        var byNameOrCode = taxes.FirstOrDefault(tax =>
            string.Equals(tax.Name, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(tax.Code, text, StringComparison.OrdinalIgnoreCase));
        if (byNameOrCode != null)
        {
            taxId = byNameOrCode.Id;
            return true;
        }

        if (selectedId.HasValue)
        {
            var current = taxes.FirstOrDefault(tax => tax.Id == selectedId!.Value);
            if (current != null &&
                (string.Equals(current.Name, text, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(current.Code, text, StringComparison.OrdinalIgnoreCase)))
            {
                taxId = selectedId.Value;
                return true;
            }
        }

        if (TryParseRate(text, out var rate))
        {
            // Rates use exact decimal equality, so 18 matches a stored 18.00 but not 17.99.
            var matches = taxes.Where(tax => tax.IsActive && tax.Rate == rate).ToList();
            if (matches.Count == 1)
            {
                taxId = matches[0].Id;
                return true;
            }

            // A rate matching no active tax falls through to the not-found error below.
            if (matches.Count > 1)
            {
                error = $"More than one tax has rate {rate:0.##}%. " +
                        "Pick the tax from the list.";
                return false;
            }
        }

        error = $"Tax '{text}' was not found. Pick the tax from the list (for example GST 18%).";
        return false;
    }

    private static bool TryParseRate(string text, out decimal rate)
    {
        var numeric = text.Trim();
        // Percent signs are stripped both before and after the GST prefix, so "GST 18%", "GST%18"
        // and "18 %" all reduce to 18.
        if (numeric.EndsWith('%')) numeric = numeric[..^1].Trim();
        if (numeric.StartsWith("GST", StringComparison.OrdinalIgnoreCase))
            numeric = numeric[3..].Trim().TrimStart('%').Trim();
        if (numeric.EndsWith('%')) numeric = numeric[..^1].Trim();

        // Invariant culture without thousands separators goes first, so "18.5" always reads as
        // 18.5; the current culture is the fallback, letting a comma-decimal locale read "18,5".
        return decimal.TryParse(numeric, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out rate)
               || decimal.TryParse(numeric, NumberStyles.Number, CultureInfo.CurrentCulture, out rate);
    }
}
