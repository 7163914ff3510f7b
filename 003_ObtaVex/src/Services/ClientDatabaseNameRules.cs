/*
 * Checks a client-entered database name and reports the first rule it breaks as a user-facing
 * message. The rules run on the trimmed name in this order: required, length, allowed characters,
 * no doubled underscores, not reserved. Normalize applies the same trimming, so the stored name is
 * the one that was checked.
 */
using System.Text.RegularExpressions;

namespace ObtaVex.Services;

/// <summary>Validation and normalization for client-entered PostgreSQL database names.</summary>
public static class ClientDatabaseNameRules
{
    /// <summary>Recommended prefix for client database names; not enforced.</summary>
    public const string RecommendedPrefix = "PT_PB_";

    /// <summary>Letter start; letters, digits, underscore.</summary>
    private static readonly Regex NamePattern = new(@"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool TryValidate(string? name, out string error)
    {
        error = string.Empty;
        var trimmed = name?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(trimmed))
        {
            error = "Database name is required.";
            return false;
        }

        // 63 is PostgreSQL's identifier length limit. Because the pattern allows only ASCII,
        // characters and bytes are the same count here.
        if (trimmed.Length > 63)
        {
            error = "Database name must be 63 characters or fewer.";
            return false;
        }

        if (!NamePattern.IsMatch(trimmed))
        {
            error = "Use letters, digits, and underscore only. Must start with a letter (e.g. PT_PB_SAMPLE).";
            return false;
        }

        if (trimmed.Contains("__", StringComparison.Ordinal))
        {
            error = "Avoid consecutive underscores.";
            return false;
        }

        // Case-insensitive, so "Postgres" or "TEMPLATE1" are rejected too.
        if (string.Equals(trimmed, "postgres", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "template0", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "template1", StringComparison.OrdinalIgnoreCase))
        {
            error = "That name is reserved by PostgreSQL.";
            return false;
        }

        return true;
    }

    public static string Normalize(string name) => name.Trim();
}
