/*
 * Carries the same product, batch, expiry, pending quantity, rate, company and IssueQty fields as
 * CustomerRtsPoolRow, without the customer party fields.
 */
namespace ObtaVex.Services;

public class SelfExpiryPoolRow
{
    public int PoolEntryId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public decimal PendingQty { get; set; }
    public decimal Rate { get; set; }
    public int? CompanyDivisionId { get; set; }
    public string? CompanyName { get; set; }
    public decimal IssueQty { get; set; }
}
