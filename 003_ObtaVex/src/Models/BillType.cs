namespace ObtaVex.Models;

/// <summary>
/// Cash or credit bill. Report SQL counts BillType = 0 as cash.
/// </summary>
public enum BillType
{
    Cash = 0,
    Credit = 1
}
