namespace ObtaVex.Models;

/// <summary>
/// Whether a printed MRP already includes GST.
/// </summary>
public enum MrpTaxTreatment
{
    Inclusive = 0,
    Exclusive = 1
}
