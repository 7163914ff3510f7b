/*
 * Matches a field name, ignoring case, against e-way-bill and e-invoice prefixes, three exact
 * names and the substring Margin to decide whether it is hidden by default.
 */
namespace ObtaVex.Services;

/// <summary>
/// Shared default-hidden rules for optional columns, recent-transaction sidebar rows,
/// and operational summary values.
/// </summary>
public static class OptionalGridFieldDefaults
{
    public static bool IsHiddenByDefault(string? name)
    {
        // Null or blank names are never hidden.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.StartsWith("Eway", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("EInvoice", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("E-Invoice", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("E-Way", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Equals("Irn", StringComparison.OrdinalIgnoreCase)
            || name.Equals("AckNo", StringComparison.OrdinalIgnoreCase)
            || name.Equals("AckDate", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any other name containing Margin anywhere is hidden, for example GrossMarginPercent;
        // names matching none of the rules stay visible.
        return name.Contains("Margin", StringComparison.OrdinalIgnoreCase);
    }
}
