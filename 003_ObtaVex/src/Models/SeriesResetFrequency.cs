namespace ObtaVex.Models;

/// <summary>
/// When a numbering series starts again from its start number.
/// </summary>
public enum SeriesResetFrequency
{
    FinancialYear = 0,
    Never = 1,
    CalendarYear = 2,
    Month = 3
}
