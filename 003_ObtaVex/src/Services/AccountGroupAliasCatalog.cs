/*
 * Turns free-typed account group names into canonical group names, and canonical names into seeded
 * account codes. Both lookups use case-insensitive ordinal dictionaries. The string that
 * ResolveCanonicalName returns for a known alias is a key in SeededCodeByName, because every alias
 * target has a seeded code. For example, "  debtors " resolves to "SUNDRY DEBTORS", and
 * TryGetSeededCode then gives "2000". A name with no alias, such as "Misc Group", passes through
 * unchanged, and TryGetSeededCode returns false for it.
 */
using System.Collections.Generic;

namespace ObtaVex.Services;

/// <summary>
/// Central place for "what the user typed" -> "canonical group name" aliases,
/// so every caller resolving account groups agrees on the same names.
/// Matching is case-insensitive (StringComparer.OrdinalIgnoreCase).
/// </summary>
public static class AccountGroupAliasCatalog
{
    /// <summary>Alias (normalized, as typed) -> canonical/seeded group name.</summary>
    private static readonly Dictionary<string, string> AliasesByName = new(System.StringComparer.OrdinalIgnoreCase)
    {
        // Debtor aliases
        ["Customer Sundry Debtors"] = "SUNDRY DEBTORS",
        ["Sundry Debtors (Customer)"] = "SUNDRY DEBTORS",
        ["Sundry Debtors Customer"] = "SUNDRY DEBTORS",
        ["Customers"]               = "SUNDRY DEBTORS",
        ["Debtors"]                 = "SUNDRY DEBTORS",
        ["Sundry Debtor"]           = "SUNDRY DEBTORS",
        ["Sundry Debtors"]          = "SUNDRY DEBTORS",

        // Creditor aliases
        ["Supplier Sundry Creditors"] = "SUNDRY CREDITORS",
        ["Sundry Creditors (Supplier)"] = "SUNDRY CREDITORS",
        ["Sundry Creditors Supplier"] = "SUNDRY CREDITORS",
        ["Suppliers"]               = "SUNDRY CREDITORS",
        ["Creditors"]               = "SUNDRY CREDITORS",
        ["Sundry Creditor"]         = "SUNDRY CREDITORS",
        ["Sundry Creditors"]        = "SUNDRY CREDITORS",

        // Cash / bank
        ["Cash"]              = "CASH IN HAND",
        ["Cash In Hand"]      = "CASH IN HAND",
        ["Cash-in-Hand"]      = "CASH IN HAND",
        ["Cash in Hand"]      = "CASH IN HAND",
        ["Bank"]              = "BANK ACCOUNTS",
        ["Bank Account"]      = "BANK ACCOUNTS",
        ["Bank Accounts"]     = "BANK ACCOUNTS",
        ["Banks"]             = "BANK ACCOUNTS",

        // Stock
        ["Stock"]             = "STOCK-IN-HAND",
        ["Stock in Hand"]     = "STOCK-IN-HAND",
        ["Stock-in-Hand"]     = "STOCK-IN-HAND",
        ["Closing Stock"]     = "STOCK-IN-HAND",

        // Others
        ["Duties and Taxes"]        = "DUTIES & TAXES",
        ["Duties & Taxes"]        = "DUTIES & TAXES",
        ["Tax"]               = "DUTIES & TAXES",
        ["Capital"]           = "CAPITAL ACCOUNT",
        ["Capital Account"]   = "CAPITAL ACCOUNT",
        ["Loans"]             = "LOANS (LIABILITY)",
        ["Loan Liability"]     = "LOANS (LIABILITY)",
        ["Secured Loan"]                = "SECURED LOANS",
        ["Unsecured Loan"]                = "UNSECURED LOANS",
        ["Sales"]             = "SALES ACCOUNTS",
        ["Sale"]              = "SALES ACCOUNTS",
        ["Purchase"]          = "PURCHASE ACCOUNTS",
        ["Purchases"]         = "PURCHASE ACCOUNTS",
        ["Sales Return"]      = "SALES RETURN",
        ["Purchase Return"]   = "PURCHASE RETURN",
        ["Indirect Expenses"] = "INDIRECT EXPENSES",
        ["Indirect Income"]   = "INDIRECT INCOME",
        ["Direct Expenses"]   = "DIRECT EXPENSES",
        ["Fixed Assets"]      = "FIXED ASSETS",
        ["Current Assets"]    = "CURRENT ASSETS",
        ["Current Liabilities"] = "CURRENT LIABILITIES",
        ["Suspense"]          = "SUSPENSE ACCOUNT",
        ["Suspense Account"]  = "SUSPENSE ACCOUNT"
    };

    /// <summary>Canonical seeded group name -> seeded account code.</summary>
    public static readonly IReadOnlyDictionary<string, string> SeededCodeByName = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["SUNDRY DEBTORS"]      = "2000",
        ["SUNDRY CREDITORS"]    = "1000",
        ["CASH IN HAND"]        = "1700",
        ["BANK ACCOUNTS"]       = "1600",
        ["STOCK-IN-HAND"]       = "2100",
        ["DUTIES & TAXES"]      = "1100",
        ["CAPITAL ACCOUNT"]     = "0100",
        ["LOANS (LIABILITY)"]   = "0300",
        ["SECURED LOANS"]                = "0310",
        ["UNSECURED LOANS"]                = "0320",
        ["SALES ACCOUNTS"]      = "3000",
        ["PURCHASE ACCOUNTS"]   = "1200",
        ["SALES RETURN"]        = "2700",
        ["PURCHASE RETURN"]     = "2800",
        ["INDIRECT EXPENSES"]   = "4000",
        ["INDIRECT INCOME"]     = "1500",
        ["DIRECT EXPENSES"]     = "1300",
        ["FIXED ASSETS"]        = "0600",
        ["CURRENT ASSETS"]      = "0800",
        ["CURRENT LIABILITIES"] = "0500",
        ["SUSPENSE ACCOUNT"]    = "9900"
    };

    /// <summary>
    /// Resolves what the user typed to the canonical/seeded group name.
    /// Unknown names pass through unchanged (trimmed). Null/empty returns string.Empty.
    /// </summary>
    public static string ResolveCanonicalName(string? groupName)
    {
        // Whitespace-only input counts as empty here, so "   " returns string.Empty rather than a
        // trimmed empty string. Callers can test a single value for "no group given".
        if (string.IsNullOrWhiteSpace(groupName))
            return string.Empty;
        // Alias keys have no surrounding whitespace, so the input is trimmed before the lookup.
        // Only the ends are trimmed: "Cash  In Hand" with two inner spaces still misses the alias
        // and passes through as typed.
        var trimmed = groupName.Trim();
        // On a hit the result takes the canonical upper-case spelling, so "cash" becomes "CASH IN
        // HAND". On a miss it keeps the caller's own casing. Compare such results
        // case-insensitively, as the catalog itself does.
        return AliasesByName.TryGetValue(trimmed, out var canonical) ? canonical : trimmed;
    }

    /// <summary>
    /// Returns true and sets <paramref name="code"/> if <paramref name="canonicalName"/> is a
    /// seeded account group. Comparison is case-insensitive via the dictionary's comparer.
    /// </summary>
    public static bool TryGetSeededCode(string? canonicalName, out string code)
    {
        // The null check must come first, because the underlying Dictionary throws
        // ArgumentNullException for a null key. A key mapped to an empty code is reported as not
        // seeded rather than as seeded with no code.
        if (canonicalName != null && SeededCodeByName.TryGetValue(canonicalName, out var c) && !string.IsNullOrEmpty(c))
        {
            // The code is copied out only after the lookup and the non-empty check both pass.
            code = c;
            return true;
        }
        // An out parameter must be assigned on every path. Setting string.Empty means a failed
        // lookup hands callers a non-null string instead of null.
        code = string.Empty;
        // False covers three cases: null input, a name that is not a seeded group, and a seeded
        // name whose code is empty.
        return false;
    }
}
