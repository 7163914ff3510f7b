/*
 * Supplies rate precision from StockBillingSettings.RateDecimalPlaces clamped to 0–3 and read on
 * every call, recognises rate columns by header text, binding path or sort member path, and rounds
 * half away from zero. ApplyGridFormats rebinds matching text columns to RateDisplayConverter,
 * which formats for display and rounds parsed input to the same places on write-back.
 * QtyDecimalEntryGuard calls ApplyGridFormats for every loaded grid and uses IsRateColumn and
 * Places to police entry.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObtaVex.Services;

/// <summary>
/// Central rate decimal rules: default 3 places, max 3, whole numbers when 0.
/// Settings key <see cref="SettingKey"/> (0–3).
/// </summary>
public static class RateDecimalPolicy
{
    public const int DefaultPlaces = 3;
    public const int MaxPlaces = 3;
    public const string SettingKey = "RateDecimalPlaces";

    /// <summary>
    /// Out-of-range settings are pulled in, e.g. 5 gives 3 and −1 gives 0.
    /// </summary>
    public static int Places => Clamp(StockBillingSettings.RateDecimalPlaces);

    public static int Clamp(int places) => Math.Clamp(places, 0, MaxPlaces);

    /// <summary>
    /// Null or non-integer text falls back to the default of 3; "7" clamps to 3.
    /// </summary>
    public static int Clamp(string? text)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return DefaultPlaces;
        return Clamp(n);
    }

    /// <summary>
    /// Outer brackets are trimmed and the last dotted segment kept, so "Item.[SaleRate]" becomes
    /// "SaleRate". Exclusion words run first, so "RateAfterDisc1" matches but "RateAfterDiscount"
    /// and "MrpRate" do not.
    /// </summary>
    public static bool IsRateValue(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var t = name.Trim().Trim('[', ']');
        var dot = t.LastIndexOf('.');
        if (dot >= 0 && dot < t.Length - 1)
            t = t[(dot + 1)..].Trim('[', ']');

        if (t.Contains("Mrp", StringComparison.OrdinalIgnoreCase)
            || t.Contains("MRP", StringComparison.Ordinal)
            || t.Contains("Gst", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Discount", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Interest", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Amount", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Percent", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Including", StringComparison.OrdinalIgnoreCase))
            return false;

        return t.Equals("Rate", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("RateAfter", StringComparison.OrdinalIgnoreCase)
               || t.Equals("SaleRate", StringComparison.OrdinalIgnoreCase)
               || t.Equals("SaleRate1", StringComparison.OrdinalIgnoreCase)
               || t.Equals("SaleRate2", StringComparison.OrdinalIgnoreCase)
               || t.Equals("SaleRate3", StringComparison.OrdinalIgnoreCase)
               || t.Equals("SaleRate4", StringComparison.OrdinalIgnoreCase)
               || t.Equals("PurchaseRate", StringComparison.OrdinalIgnoreCase)
               || t.Equals("EffectivePurchaseRate", StringComparison.OrdinalIgnoreCase)
               || t.Equals("NetPurchaseRate", StringComparison.OrdinalIgnoreCase)
               || t.Equals("EPR", StringComparison.OrdinalIgnoreCase)
               || t.Equals("NPR", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Epr", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Npr", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Ptr", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Pts", StringComparison.OrdinalIgnoreCase)
               || t.Equals("BilledRate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Column headers that should use rate decimals when bound via DataGrid (not only MemberName).</summary>
    public static bool IsRateHeader(string? header) =>
        header is "Rate" or "Sale Rate" or "Sale Rate 1" or "Sale Rate 2" or "Sale Rate 3" or "Sale Rate 4"
            or "PTR" or "PTS" or "EPR" or "NPR" or "Pur.Rate" or "Purchase" or "Purchase Rate"
            or "Rate After Disc Rs" or "Rate After Disc1" or "Rate After Disc2" or "Rate After Disc4";

    /// <summary>
    /// Header strings must match exactly, including case. Unlike IsQtyOrFreeColumn, a bound path
    /// that is not a rate still falls through to the sort member path check.
    /// </summary>
    public static bool IsRateColumn(DataGridColumn? column)
    {
        if (column == null)
            return false;
        if (IsRateHeader(column.Header?.ToString()))
            return true;

        if (column is DataGridBoundColumn { Binding: Binding binding })
        {
            var path = binding.Path?.Path;
            if (!string.IsNullOrWhiteSpace(path) && IsRateValue(path))
                return true;
        }

        return IsRateValue(column.SortMemberPath);
    }

    /// <summary>
    /// Rounds half away from zero, then formats with exactly Places decimals: with 2 places 10.455
    /// shows as "10.46" and 3 as "3.00"; with 0 places 12.5 shows as "13".
    /// </summary>
    public static string Format(decimal value, CultureInfo? culture = null)
    {
        var places = Places;
        var fmt = places == 0 ? "0" : "0." + new string('0', places);
        var rounded = decimal.Round(value, places, MidpointRounding.AwayFromZero);
        return rounded.ToString(fmt, culture ?? CultureInfo.CurrentCulture);
    }

    public static decimal Round(decimal value) =>
        decimal.Round(value, Places, MidpointRounding.AwayFromZero);

    public static void ApplyGridFormats(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            if (column is not DataGridTextColumn text)
                continue;
            if (text.Binding is not Binding binding)
                continue;

            var path = binding.Path?.Path;
            if (string.IsNullOrWhiteSpace(path))
                continue;
            var isRate = IsRateValue(path)
                         || IsRateValue(text.SortMemberPath)
                         || IsRateHeader(text.Header?.ToString());
            if (!isRate)
                continue;
            // Any other converter, including the qty converter, is replaced; an existing
            // RateDisplayConverter is kept even if the binding also has a StringFormat.
            if (binding.Converter is RateDisplayConverter)
                continue;

            // As in the qty pass, only path, mode (OneWay for read-only columns) and update
            // trigger carry over to the new binding.
            text.Binding = new Binding(path)
            {
                Mode = text.IsReadOnly ? BindingMode.OneWay : binding.Mode,
                UpdateSourceTrigger = binding.UpdateSourceTrigger,
                Converter = RateDisplayConverter.Instance
            };
        }
    }
}

/// <summary>
/// WPF display/parse for rate columns (safe even if <see cref="RateDecimalPolicy.ApplyGridFormats"/> ran after load).
/// </summary>
public sealed class RateDisplayConverter : IValueConverter
{
    public static readonly RateDisplayConverter Instance = new();

    /// <summary>
    /// Formats with the culture WPF passes to the binding, whereas QtyDisplayConverter always uses
    /// the current culture.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
            return string.Empty;
        if (value is decimal d)
            return RateDecimalPolicy.Format(d, culture);
        if (value is double dbl)
            return RateDecimalPolicy.Format((decimal)dbl, culture);
        return value;
    }

    /// <summary>
    /// Blank writes 0; text is parsed in the binding culture then invariant, both allowing group
    /// separators, and a failure leaves the source unchanged via Binding.DoNothing. The stored
    /// value is rounded to Places, e.g. "10.456" with 2 places stores 10.46.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString();
        if (string.IsNullOrWhiteSpace(text))
            return 0m;
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, culture, out var parsed)
            && !decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
        {
            return Binding.DoNothing;
        }

        return RateDecimalPolicy.Round(parsed);
    }
}
