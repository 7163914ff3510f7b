namespace ObtaVex.Models;

/// <summary>
/// How often a company division's stock and sales statement is due. Stored as an integer,
/// 0 (Monthly) by default.
/// </summary>
public enum StatementFrequency
{
    Monthly = 0,
    Weekly = 1
}
