namespace ObtaVex.Models.DTOs;

/// <summary>
/// Which outstanding a year comparison sets side by side.
/// </summary>
public enum ComparisonOutstandingSide
{
    Receivable = 0,
    Payable
}
