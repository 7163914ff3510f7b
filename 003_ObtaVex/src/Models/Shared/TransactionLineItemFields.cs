/*
 * Defines an abstract base that gives the transaction item tables one shared set of line columns.
 * These cover line number, HSN and tax, per-component GST and cess amounts, scheme quantities,
 * links to a source document line, warehouse and scheme-claim evidence. The class only stores
 * values and calculates none of them.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models.Shared;

/// <summary>
/// Line-item columns shared by the transaction document item tables.
/// </summary>
public abstract class TransactionLineItemFields
{
    public int LineNo { get; set; }

    [MaxLength(20)] public string? HSNCode { get; set; }

    public int? TaxId { get; set; }

    /// <summary>
    /// CGST, SGST and IGST amounts are stored separately, and none is derived from a rate here.
    /// </summary>
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessRate { get; set; }
    public decimal CessAmount { get; set; }

    public decimal SchemeQty { get; set; }
    public decimal SchemeFreeQty { get; set; }

    public decimal Ptr { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;

    /// <summary>
    /// All source links are nullable, so a line may have no source document.
    /// </summary>
    public int? SourceDocumentId { get; set; }
    public int? SourceItemId { get; set; }
    public bool IsReturnLine { get; set; }
    [MaxLength(50)] public string? SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }

    public int? WarehouseId { get; set; }

    [MaxLength(200)] public string? LineRemark { get; set; }

    // Scheme-claim evidence.
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }

    public decimal ClaimFreeQty { get; set; }

    public decimal SchemeDespatchFreeQty { get; set; }
}
