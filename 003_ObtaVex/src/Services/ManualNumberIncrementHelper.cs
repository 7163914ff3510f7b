using System.Globalization;
using System.Numerics;

namespace ObtaVex.Services;

/// <summary>Next manual voucher number after a given one.</summary>
public static class ManualNumberIncrementHelper
{
    /// <summary>
    /// Adds one to the number's last run of digits, keeping the text around it and the zero
    /// padding: "RV/009" gives "RV/010", "99" gives "100". Null when there are no digits.
    /// </summary>
    public static string? TryIncrement(string? number)
    {
        if (string.IsNullOrWhiteSpace(number))
            return null;

        var text = number.Trim();
        var end = text.Length;
        while (end > 0 && !char.IsAsciiDigit(text[end - 1]))
            end--;
        if (end == 0)
            return null;

        var start = end;
        while (start > 0 && char.IsAsciiDigit(text[start - 1]))
            start--;

        var digits = text[start..end];
        var next = (BigInteger.Parse(digits, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
        return text[..start] + next.PadLeft(digits.Length, '0') + text[end..];
    }
}
