/*
 * Formats decimals with Indian digit grouping, three digits and then pairs, for report text, and
 * supplies matching Excel format strings; text output goes through one cached en-IN culture clone.
 */
using System.Globalization;

namespace ObtaVex.Services.Reporting;

/// <summary>Indian lakhs grouping (#,##,##0.00) for reports and exports.</summary>
public static class IndianNumberFormat
{
    public static CultureInfo Culture { get; } = CreateCulture();

    private static CultureInfo CreateCulture()
    {
        // Cloned because GetCultureInfo returns a read-only culture whose NumberFormat cannot be
        // changed.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-IN").Clone();
        culture.NumberFormat.CurrencySymbol = "₹";
        culture.NumberFormat.CurrencyDecimalDigits = 2;
        culture.NumberFormat.NumberDecimalDigits = 2;
        // Group sizes [3, 2] turn 1234567.5 into "12,34,567.50".
        culture.NumberFormat.NumberGroupSizes = [3, 2];
        culture.NumberFormat.CurrencyGroupSizes = [3, 2];
        return culture;
    }

    public static string Amount(decimal value, int decimals = 2)
        => value.ToString($"N{decimals}", Culture);

    public static string AmountOrEmpty(decimal? value, int decimals = 2)
        => value.HasValue ? Amount(value.Value, decimals) : string.Empty;

    /// <summary>
    /// The symbol and space are prepended by hand, so the culture's currency pattern is not used.
    /// </summary>
    public static string Currency(decimal value, int decimals = 2)
        => "₹ " + Amount(value, decimals);

    /// <summary>ClosedXML number format using ## (Excel number formats require #).</summary>
    public static string ExcelNumberFormat(int decimals) => decimals switch
    {
        0 => "##,##,##0",
        1 => "##,##,##0.0",
        2 => "##,##,##0.00",
        3 => "##,##,##0.000",
        _ => "##,##,##0." + new string('0', decimals)
    };
}
