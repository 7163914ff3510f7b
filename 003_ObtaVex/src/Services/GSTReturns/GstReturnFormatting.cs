using System.Globalization;

namespace ObtaVex.Services.GSTReturns;

/// <summary>
/// Value formats of the GST return files: financial year "2025-26", return period "MMyyyy", note
/// type "C"/"D", place of supply "33-Tamil Nadu" and UQC "NOS-NUMBERS".
/// </summary>
public static class GstReturnFormatting
{
    private static readonly Dictionary<string, string> Uqc = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NOS"] = "NOS-NUMBERS", ["PCS"] = "PCS-PIECES", ["BOX"] = "BOX-BOX", ["BTL"] = "BTL-BOTTLES",
        ["STR"] = "STR-STRIPS", ["TBS"] = "TBS-TABLETS", ["PAC"] = "PAC-PACKS", ["SET"] = "SET-SETS",
        ["UNT"] = "UNT-UNITS", ["DOZ"] = "DOZ-DOZENS", ["BAG"] = "BAG-BAGS", ["CTN"] = "CTN-CARTONS",
        ["KGS"] = "KGS-KILOGRAMS", ["GMS"] = "GMS-GRAMMES", ["LTR"] = "LTR-LITRES", ["MLT"] = "MLT-MILILITRE",
        ["MTR"] = "MTR-METERS", ["OTH"] = "OTH-OTHERS"
    };

    /// <summary>The financial year (April to March) holding the date, e.g. 15 Jan 2026 gives "2025-26".</summary>
    public static string FormatFinancialYear(DateTime date)
    {
        int start = date.Month >= 4 ? date.Year : date.Year - 1;
        return $"{start}-{(start + 1) % 100:00}";
    }

    /// <summary>Month name of the tax period, e.g. "March".</summary>
    public static string FormatReturnMonth(DateTime date) => date.ToString("MMMM", CultureInfo.InvariantCulture);

    /// <summary>Return period of the JSON files, month then year, e.g. "032026".</summary>
    public static string FormatReturnPeriod(DateTime date) => date.ToString("MMyyyy", CultureInfo.InvariantCulture);

    /// <summary>"D" for a debit note, "C" for a credit note, judged by the first letter of the type.</summary>
    public static string FormatNoteType(string? noteType)
    {
        var text = noteType?.Trim() ?? string.Empty;
        return text.StartsWith("D", StringComparison.OrdinalIgnoreCase) ? "D" : "C";
    }

    public static string FormatSupplyType(bool isInterState) => isInterState ? "Inter State" : "Intra State";

    /// <summary>Two-digit state code and state name, e.g. "33-Tamil Nadu".</summary>
    public static string FormatPlaceOfSupply(string? stateCode, string? stateName)
    {
        var code = (stateCode ?? string.Empty).Trim();
        if (code.Length == 1)
            code = "0" + code;
        return string.IsNullOrEmpty(code) ? stateName ?? string.Empty : $"{code}-{stateName}";
    }

    /// <summary>
    /// A unit already written as "CODE-NAME" is kept; a known code gets its portal name; anything
    /// else is reported as "OTH-OTHERS".
    /// </summary>
    public static string FormatUqc(string? unit)
    {
        var text = (unit ?? string.Empty).Trim();
        if (text.Contains('-'))
            return text.ToUpperInvariant();
        return Uqc.TryGetValue(text, out var uqc) ? uqc : "OTH-OTHERS";
    }
}
