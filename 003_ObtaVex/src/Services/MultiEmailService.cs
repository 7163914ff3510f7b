/*
 * Splits a comma- or semicolon-separated email field into trimmed, distinct addresses, stores them
 * joined by ", ", and checks each against a simple pattern.
 */
using System.Text.RegularExpressions;

namespace ObtaVex.Services;

/// <summary>
/// Multiple email addresses stored in <see cref="ObtaVex.Models.Company.Email"/> or
/// <see cref="ObtaVex.Models.Party.Email"/> (comma or semicolon separated).
/// </summary>
public static class MultiEmailService
{
    public static string? NormalizeForStorage(string? raw)
    {
        var parsed = ParseList(raw);
        return parsed.Count == 0 ? null : string.Join(", ", parsed);
    }

    public static IReadOnlyList<string> ParseList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<string>();

        return raw.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// An empty or blank field is valid; otherwise checking stops at the first address that fails,
    /// which is named in errorMessage.
    /// </summary>
    public static bool TryValidate(string? raw, out string? errorMessage)
    {
        errorMessage = null;
        var parsed = ParseList(raw);
        if (parsed.Count == 0)
            return true;

        foreach (var address in parsed)
        {
            if (!EmailPattern.IsMatch(address))
            {
                errorMessage = $"Invalid email address: {address}";
                return false;
            }
        }

        return true;
    }

    public static string TooltipText =>
        "Enter one or more emails separated by comma (,) or semicolon (;).";

    private static readonly Regex EmailPattern = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
