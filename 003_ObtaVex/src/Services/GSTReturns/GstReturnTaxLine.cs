/*
 * Immutable row pairing section, particulars and status text with optional tax amounts.
 */
namespace ObtaVex.Services.GSTReturns
{
    /// <summary>
    /// Equality compares all eight values, and a null amount is not equal to zero.
    /// </summary>
    public sealed record GstReturnTaxLine(
        string Section,
        string Particulars,
        decimal? Taxable,
        decimal? CGST,
        decimal? SGST,
        decimal? IGST,
        decimal? Cess,
        string Status);
}
