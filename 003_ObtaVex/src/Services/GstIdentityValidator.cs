namespace ObtaVex.Services;

/// <summary>
/// Local structure and check-digit test of a GSTIN; it does not prove the number is registered.
/// </summary>
public static class GstIdentityValidator
{
    private const string CodePoints = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Fifteen characters: a two-digit state code, a PAN (five letters, four digits, a letter), an
    /// entity code, the letter Z, and a mod-36 check character over the first fourteen.
    /// </summary>
    public static bool IsValidGstin(string? gstin)
    {
        var value = gstin?.Trim().ToUpperInvariant();
        if (value is null || value.Length != 15 || value[13] != 'Z')
            return false;
        if (!char.IsAsciiDigit(value[0]) || !char.IsAsciiDigit(value[1]))
            return false;
        for (var i = 2; i < 7; i++)
            if (!char.IsAsciiLetterUpper(value[i])) return false;
        for (var i = 7; i < 11; i++)
            if (!char.IsAsciiDigit(value[i])) return false;
        if (!char.IsAsciiLetterUpper(value[11]) || CodePoints.IndexOf(value[12]) < 1)
            return false;

        var sum = 0;
        for (var i = 0; i < 14; i++)
        {
            var code = CodePoints.IndexOf(value[i]);
            if (code < 0) return false;
            var product = code * (i % 2 == 0 ? 1 : 2);
            sum += product / 36 + product % 36;
        }
        return value[14] == CodePoints[(36 - sum % 36) % 36];
    }

    /// <summary>A valid GSTIN, or the literal URP that stands for an unregistered party.</summary>
    public static bool IsValidGstinOrUrp(string? gstin) =>
        string.Equals(gstin?.Trim(), "URP", StringComparison.OrdinalIgnoreCase) || IsValidGstin(gstin);
}
