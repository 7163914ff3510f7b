namespace ObtaVex.Services;

/// <summary>Customer-return (RTS) pool row: customer qty, pending qty, productwise rate and customer details (source: customer RTS).</summary>
public class CustomerRtsPoolRow
{
    public int PoolEntryId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public decimal PendingQty { get; set; }
    public decimal Rate { get; set; }
    public int CustomerPartyId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int? CompanyDivisionId { get; set; }
    public string? CompanyName { get; set; }
    public decimal IssueQty { get; set; }
}
