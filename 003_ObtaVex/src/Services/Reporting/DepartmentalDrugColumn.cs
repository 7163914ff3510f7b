/*
 * Holds an immutable pair of a column header and a path string.
 */
namespace ObtaVex.Services.Reporting
{
    /// <summary>
    /// Two instances are equal when both strings are equal.
    /// </summary>
    public readonly record struct DepartmentalDrugColumn(string Header, string Path);
}
