using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

/// <summary>
/// One settlement posting on a Scheme Claim, optionally linked to a purchase invoice.
/// </summary>
public class SchemeClaimSettlement
{
    public int Id { get; set; }
    /// <summary>
    /// Each row adds to SchemeClaim.SettledAmount; the header total must equal the sum of these
    /// rows.
    /// </summary>
    public int SchemeClaimId { get; set; }
    /// <summary>
    /// Null when the settlement is not tied to a purchase invoice.
    /// </summary>
    public int? PurchaseInvoiceId { get; set; }
    public decimal SettledAmount { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    [MaxLength(500)]
    public string? Remarks { get; set; }

    public virtual SchemeClaim SchemeClaim { get; set; } = null!;
}
