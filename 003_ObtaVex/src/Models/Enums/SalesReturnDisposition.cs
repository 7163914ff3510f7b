namespace ObtaVex.Models.Enums;

/// <summary>
/// Decides what happens to returned goods: they are salable, go back to the supplier, or are
/// non-salable with no return.
/// </summary>
public enum SalesReturnDisposition
{
    Salable = 0,
    ReturnToSupplier = 1,
    NonSalableNoReturn = 2
}
