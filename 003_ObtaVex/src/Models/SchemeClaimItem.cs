using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models;

/// <summary>
/// One line of a Scheme Claim — free goods traced back to the original sales-invoice line,
/// with the claimed free quantity and the rates at claim time.
/// </summary>
public class SchemeClaimItem
{
    public int Id { get; set; }
    /// <summary>
    /// FK to the header; a line has no meaning without its parent claim.
    /// </summary>
    public int SchemeClaimId { get; set; }

    /// <summary>Financial year FK.</summary>
    public int FinancialYearId { get; set; }

    /// <summary>FK to the original sales invoice line.</summary>
    public int SourceSalesInvoiceItemId { get; set; }

    /// <summary>FK to the original sales invoice.</summary>
    public int SourceSalesInvoiceId { get; set; }

    /// <summary>Bill-to party of the original sales invoice.</summary>
    public int PartyId { get; set; }

    /// <summary>
    /// Party, invoice and product names are copied at claim time, so later master edits do not
    /// change what the claim shows.
    /// </summary>
    [MaxLength(200)]
    public string PartyName { get; set; } = string.Empty;

    /// <summary>The original sales invoice date.</summary>
    public DateTime InvoiceDate { get; set; }

    [MaxLength(50)]
    public string InvoiceNo { get; set; } = string.Empty;

    /// <summary>
    /// ClaimAmount is stored and not worked out here; whichever rate RateBasis selects on the
    /// header should be the one used to value ClaimFreeQty.
    /// </summary>
    public int ProductId { get; set; }

    [MaxLength(200)]
    public string ProductName { get; set; } = string.Empty;

    [MaxLength(50)]
    public string Pack { get; set; } = string.Empty;

    /// <summary>
    /// Nullable because the source sale line may have had no batch.
    /// </summary>
    [MaxLength(50)]
    public string? BatchNo { get; set; }

    /// <summary>Original sold/paid qty on the source invoice line.</summary>
    public decimal Qty { get; set; }

    /// <summary>Original free quantity on that sale line.</summary>
    public decimal FreeQty { get; set; }

    /// <summary>Free quantity claimed on this line.</summary>
    public decimal ClaimFreeQty { get; set; }

    /// <summary>MRP per unit.</summary>
    public decimal Mrp { get; set; }

    /// <summary>PTS (sale rate) per unit at claim time.</summary>
    public decimal Pts { get; set; }

    /// <summary>PTR (purchase rate) per unit at claim time.</summary>
    public decimal Ptr { get; set; }

    /// <summary>Claim value of this line.</summary>
    public decimal ClaimAmount { get; set; }

    /// <summary>
    /// Non-null by contract: EF loads it, so never read it on a line that has not been attached to
    /// a claim.
    /// </summary>
    public virtual SchemeClaim SchemeClaim { get; set; } = null!;
}
