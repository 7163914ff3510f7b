namespace ObtaVex.ViewModels;

/// <summary>
/// Header data for a Purchase Order (PO), used as the header type of the
/// TransactionViewModelBase contract.
/// </summary>
public class PurchaseOrderHeader
{
    /// <summary>
    /// Defaults to the current local date and time when the header is created.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public string? Remarks { get; set; }
}
