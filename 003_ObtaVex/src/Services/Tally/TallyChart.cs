using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Tally;

/// <summary>
/// TallyPrime names and values for ObtaVex account heads, accounts, voucher types and amounts.
/// </summary>
public static class TallyChart
{
    /// <summary>
    /// Groups every Tally company already holds, with their Tally parent ("Primary" for the top
    /// level).
    /// </summary>
    private static readonly Dictionary<string, string> ReservedGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Branch / Divisions"] = "Primary",
        ["Capital Account"] = "Primary",
        ["Current Assets"] = "Primary",
        ["Current Liabilities"] = "Primary",
        ["Direct Expenses"] = "Primary",
        ["Direct Incomes"] = "Primary",
        ["Fixed Assets"] = "Primary",
        ["Indirect Expenses"] = "Primary",
        ["Indirect Incomes"] = "Primary",
        ["Investments"] = "Primary",
        ["Loans (Liability)"] = "Primary",
        ["Misc. Expenses (ASSET)"] = "Primary",
        ["Purchase Accounts"] = "Primary",
        ["Sales Accounts"] = "Primary",
        ["Suspense A/c"] = "Primary",
        ["Bank Accounts"] = "Current Assets",
        ["Bank OD A/c"] = "Loans (Liability)",
        ["Cash-in-Hand"] = "Current Assets",
        ["Deposits (Asset)"] = "Current Assets",
        ["Duties & Taxes"] = "Current Liabilities",
        ["Loans & Advances (Asset)"] = "Current Assets",
        ["Provisions"] = "Current Liabilities",
        ["Reserves & Surplus"] = "Capital Account",
        ["Secured Loans"] = "Loans (Liability)",
        ["Stock-in-Hand"] = "Current Assets",
        ["Sundry Creditors"] = "Current Liabilities",
        ["Sundry Debtors"] = "Current Assets",
        ["Unsecured Loans"] = "Loans (Liability)"
    };

    /// <summary>
    /// ObtaVex's standard account-head codes (MasterSeedData) that stand for a Tally group.
    /// </summary>
    private static readonly Dictionary<string, string> GroupsByCode = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0100"] = "Capital Account",
        ["0200"] = "Reserves & Surplus",
        ["0300"] = "Loans (Liability)",
        ["0310"] = "Secured Loans",
        ["0320"] = "Unsecured Loans",
        ["0500"] = "Current Liabilities",
        ["0510"] = "Provisions",
        ["1000"] = "Sundry Creditors",
        ["1100"] = "Duties & Taxes",
        ["0600"] = "Fixed Assets",
        ["0700"] = "Investments",
        ["0800"] = "Current Assets",
        ["0810"] = "Deposits (Asset)",
        ["1600"] = "Bank Accounts",
        ["1700"] = "Cash-in-Hand",
        ["2000"] = "Sundry Debtors",
        ["2100"] = "Stock-in-Hand",
        ["0900"] = "Loans & Advances (Asset)",
        ["2200"] = "Branch / Divisions",
        ["9900"] = "Suspense A/c",
        ["1200"] = "Purchase Accounts",
        ["3000"] = "Sales Accounts",
        ["1300"] = "Direct Expenses",
        ["1500"] = "Indirect Incomes",
        ["4000"] = "Indirect Expenses"
    };

    /// <summary>GST state codes (the first two digits of a GSTIN) and Tally's state names.</summary>
    private static readonly Dictionary<string, string> StatesByGstCode = new()
    {
        ["01"] = "Jammu & Kashmir", ["02"] = "Himachal Pradesh", ["03"] = "Punjab", ["04"] = "Chandigarh",
        ["05"] = "Uttarakhand", ["06"] = "Haryana", ["07"] = "Delhi", ["08"] = "Rajasthan",
        ["09"] = "Uttar Pradesh", ["10"] = "Bihar", ["11"] = "Sikkim", ["12"] = "Arunachal Pradesh",
        ["13"] = "Nagaland", ["14"] = "Manipur", ["15"] = "Mizoram", ["16"] = "Tripura",
        ["17"] = "Meghalaya", ["18"] = "Assam", ["19"] = "West Bengal", ["20"] = "Jharkhand",
        ["21"] = "Odisha", ["22"] = "Chhattisgarh", ["23"] = "Madhya Pradesh", ["24"] = "Gujarat",
        ["26"] = "Dadra & Nagar Haveli and Daman & Diu", ["27"] = "Maharashtra", ["29"] = "Karnataka",
        ["30"] = "Goa", ["31"] = "Lakshadweep", ["32"] = "Kerala", ["33"] = "Tamil Nadu",
        ["34"] = "Puducherry", ["35"] = "Andaman & Nicobar Islands", ["36"] = "Telangana",
        ["37"] = "Andhra Pradesh", ["38"] = "Ladakh", ["97"] = "Other Territory"
    };

    private static readonly Regex GstinPattern = new("^[0-9]{2}[A-Z0-9]{13}$", RegexOptions.CultureInvariant);

    /// <summary>Amounts are kept to the paisa, halves rounded away from zero.</summary>
    public static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>Tally XML amount text, e.g. -1234.5 gives "-1234.50".</summary>
    public static string Money(decimal value) => RoundMoney(value).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without control characters or repeated spaces; the fallback when nothing is left.
    /// </summary>
    public static string CleanName(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var text = new StringBuilder(value.Length);
        bool space = false;
        foreach (char c in value.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                space = text.Length > 0;
                continue;
            }

            // Characters XML cannot carry are dropped.
            if (!XmlCharacter(c))
            {
                continue;
            }

            if (space)
            {
                text.Append(' ');
                space = false;
            }

            text.Append(c);
        }

        return text.Length == 0 ? fallback : text.ToString();
    }

    public static bool IsReserved(string name) => ReservedGroups.ContainsKey(name);

    /// <summary>Tally's name for an account head: the Tally group it stands for, else its own name.</summary>
    public static string GroupName(TallyGroupSource group)
    {
        if (GroupsByCode.TryGetValue(group.Code ?? string.Empty, out string? tallyName))
        {
            return tallyName;
        }

        string name = CleanName(group.Name, "Account Head");
        string key = Letters(name);
        foreach (string reserved in ReservedGroups.Keys)
        {
            if (Letters(reserved) == key)
            {
                return reserved;
            }
        }

        return name;
    }

    /// <summary>
    /// The fixed Tally parent of an account head that stands for a Tally group; null for the
    /// firm's own heads, whose parent comes from the ObtaVex chart.
    /// </summary>
    public static string? ForcedParent(TallyGroupSource group)
        => ReservedGroups.TryGetValue(GroupName(group), out string? parent) ? parent : null;

    /// <summary>Default Tally parent for a head without a parent in ObtaVex.</summary>
    public static string NatureParent(AccountNature nature) => nature switch
    {
        AccountNature.Asset => "Current Assets",
        AccountNature.Liability => "Current Liabilities",
        AccountNature.Income => "Indirect Incomes",
        _ => "Indirect Expenses"
    };

    /// <summary>Customer and supplier heads, whose accounts keep bill references.</summary>
    public static bool IsPartyGroup(string groupName)
        => string.Equals(groupName, "Sundry Debtors", StringComparison.OrdinalIgnoreCase)
           || string.Equals(groupName, "Sundry Creditors", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tally voucher type for an ObtaVex posting voucher type; anything else is a Journal.</summary>
    public static string VoucherTypeName(string? voucherType) => (voucherType ?? string.Empty).Trim() switch
    {
        "SalesInvoice" or "Sales" or "Sale" => "Sales",
        "PurchaseInvoice" or "Purchase" => "Purchase",
        "Receipt" => "Receipt",
        "Payment" => "Payment",
        "Contra" => "Contra",
        "SalesReturn" or "CreditNote" or "AccountCreditNote" => "Credit Note",
        "PurchaseReturn" or "DebitNote" or "AccountDebitNote" => "Debit Note",
        _ => "Journal"
    };

    /// <summary>Invoices raise a new bill for the party.</summary>
    public static bool UsesNewReference(string tallyType) => tallyType is "Sales" or "Purchase";

    /// <summary>Receipts and payments settle bills through their allocations.</summary>
    public static bool UsesSettlement(string tallyType) => tallyType is "Receipt" or "Payment";

    /// <summary>The GSTIN in capitals without spaces, or null when it is not a 15-character GSTIN.</summary>
    public static string? GstinOrNull(string? gstin)
    {
        if (string.IsNullOrWhiteSpace(gstin))
        {
            return null;
        }

        string value = new string(gstin.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return GstinPattern.IsMatch(value) ? value : null;
    }

    /// <summary>
    /// Tally's state name: from the GSTIN's state code, else from the state's GST code, else the
    /// state name of the master; null when none is known.
    /// </summary>
    public static string? StateName(string? gstin, string? stateGstCode, string? stateName)
    {
        string? code = gstin is { Length: >= 2 } ? gstin[..2] : stateGstCode?.Trim().PadLeft(2, '0');
        if (code is not null && StatesByGstCode.TryGetValue(code, out string? name))
        {
            return name;
        }

        string text = CleanName(stateName, string.Empty);
        return text.Length == 0 ? null : text;
    }

    /// <summary>Tally GST registration type; without a valid GSTIN the account is unregistered.</summary>
    public static string RegistrationType(GstStatus status, bool hasGstin)
    {
        if (!hasGstin)
        {
            return "Unregistered";
        }

        return status switch
        {
            GstStatus.Composite => "Composition",
            GstStatus.NoGst => "Unregistered",
            _ => "Regular"
        };
    }

    private static string Letters(string value)
        => new string(value.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());

    private static bool XmlCharacter(char c)
        => c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD) || char.IsSurrogate(c);
}
