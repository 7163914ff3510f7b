/*
 * Decides which field and column names count as entered Qty or Free, and formats and parses those
 * values under the AllowDecimalQtyAndFree setting, which is read on every call.
 * QtyDisplayConverter sends a binding's display through Format and its write-back through
 * TryParseEntry, so grid cells and commit checks follow one rule.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObtaVex.Services;

/// <summary>
/// Central whole-number vs decimal Qty/Free rules (turn on in File → Settings → Billing).
/// </summary>
public static class QtyDecimalPolicy
{
    /// <summary>When false, Qty and Free must be whole numbers (like rate decimals = off).</summary>
    public static bool AllowDecimals => StockBillingSettings.AllowDecimalQtyAndFree;

    /// <summary>
    /// Reduces the name to its last dotted segment and strips one bracket pair, e.g.
    /// "Line.[FreeQty]" becomes "FreeQty". Stock and balance words are excluded first, so
    /// "OpeningQty" or "ClosingStockQty" are false even though they end in Qty; "Quantity" matches
    /// only exactly.
    /// </summary>
    public static bool IsEnteredQtyOrFree(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var t = name.Trim();
        var dot = t.LastIndexOf('.');
        if (dot >= 0 && dot < t.Length - 1)
            t = t[(dot + 1)..];
        if (t.Length >= 2 && t[0] == '[' && t[^1] == ']')
            t = t[1..^1];

        if (t.Contains("Opening", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Inward", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Outward", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Closing", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Received", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Despatch", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Primary", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Secondary", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Stock", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Balance", StringComparison.OrdinalIgnoreCase)
            || t.Contains("System", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Adjust", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Value", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Available", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Hold", StringComparison.OrdinalIgnoreCase))
            return false;

        return t.Equals("Qty", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Free", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Quantity", StringComparison.OrdinalIgnoreCase)
               || t.EndsWith("Qty", StringComparison.OrdinalIgnoreCase)
               || t.EndsWith("Free", StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasFraction(decimal value) => value != decimal.Truncate(value);

    /// <summary>
    /// With decimals off the value is truncated, not rounded: 4.9 shows as "4". Otherwise up to
    /// four places with trailing zeros dropped, e.g. 2.50 gives "2.5" and 1.23456 gives "1.2346".
    /// </summary>
    public static string Format(decimal value)
    {
        if (!AllowDecimals)
            return decimal.Truncate(value).ToString("0", CultureInfo.CurrentCulture);
        return value.ToString("0.####", CultureInfo.CurrentCulture);
    }

    public static bool TryParseEntry(string? text, out decimal value, out string? error)
    {
        error = null;
        value = 0m;
        // Blank input counts as valid and yields 0.
        if (string.IsNullOrWhiteSpace(text))
            return true;

        // Current culture without group separators first, then invariant culture with them, as in
        // the grid guard.
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
            && !decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        {
            error = "Enter a number for Qty or Free.";
            return false;
        }

        // With decimals off a parsed fraction such as 2.5 fails with the settings hint.
        if (!AllowDecimals && HasFraction(value))
        {
            error = "Decimal Qty and Free are turned off. Turn them on under File → Settings → Billing.";
            return false;
        }

        return true;
    }
}

/// <summary>WPF display/parse for Qty and Free when decimals are off.</summary>
public sealed class QtyDisplayConverter : IValueConverter
{
    public static readonly QtyDisplayConverter Instance = new();

    /// <summary>
    /// Decimals and doubles go through Format; int and long use plain ToString; any other type
    /// passes through unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return string.Empty;
        if (value is decimal d)
            return QtyDecimalPolicy.Format(d);
        if (value is double dbl)
            return QtyDecimalPolicy.Format((decimal)dbl);
        if (value is int or long)
            return value.ToString() ?? string.Empty;
        return value;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An unparseable or disallowed entry returns Binding.DoNothing, leaving the source value
        // as it was; blank writes 0, and the result is a decimal whatever targetType is.
        if (!QtyDecimalPolicy.TryParseEntry(value?.ToString(), out var qty, out _))
            return Binding.DoNothing;
        return qty;
    }
}
