/*
 * Reduces phone input to bare digits with a country code, returning null when that fails. It also
 * offers helpers for display and for one-line previews.
 */
using System.Linq;

namespace ObtaVex.Services.Reporting;

public static class WhatsAppPhoneNormalizer
{
    /// <summary>
    /// Keeps digits only. "098765 43210" has 11 digits with a leading 0, which is dropped; the
    /// remaining 10 get the code, giving "919876543210". A code with no digits falls back to "91".
    /// </summary>
    public static string? Normalize(string? raw, string? defaultCountryCode = "91")
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        var cc = new string((defaultCountryCode ?? "91").Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(cc)) cc = "91";

        // India mobile with leading 0
        if (digits.Length == 11 && digits.StartsWith('0')) digits = digits[1..];
        // 10-digit Indian mobile
        if (digits.Length == 10) return cc + digits;
        // Already has country code (India or other) - accept 11-15 digit E.164
        if (digits.Length >= 11 && digits.StartsWith(cc)) return digits;
        // A number that starts with the country code passes above at any length from 11 up. Other
        // numbers must have 11 to 15 digits; anything shorter returns null.
        if (digits.Length is >= 11 and <= 15) return digits;
        return null;
    }

    public static string? FirstAvailable(string? defaultCountryCode, params string?[] candidates)
    {
        foreach (var c in candidates)
        {
            var n = Normalize(c, defaultCountryCode);
            if (!string.IsNullOrWhiteSpace(n)) return n;
        }
        return null;
    }

    public static string FormatDisplay(string normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;
        // "919876543210" is shown as "+91 98765 43210"; any other number just gains a "+".
        if (normalized.Length == 12 && normalized.StartsWith("91"))
            return "+91 " + normalized[2..7] + " " + normalized[7..];
        return "+" + normalized;
    }

    public static string BuildMessagePreview(string? message, int maxLen = 120)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;
        var one = message.Replace("\r\n", " ").Replace('\n', ' ').Trim();
        return one.Length <= maxLen ? one : one[..(maxLen - 1)] + "…";
    }
}
