using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models;

/// <summary>
/// Saved mapping between a supplier's own product code / printed name + pack and OUR
/// Product master. Persists across years — it is master data, not per-transaction.
/// </summary>
public class SupplierProductMapping
{
    /// <summary>
    /// Lookup goes through the Normalized* columns; set them every time the raw code, name or pack
    /// changes, or matching will fail.
    /// </summary>
    public int Id { get; set; }

    public int PartyId { get; set; }
    public Party? Party { get; set; }

    [MaxLength(100)]
    public string? SupplierProductCode { get; set; }

    /// <summary>Product name exactly as the supplier printed it on the source document.</summary>
    [MaxLength(300)]
    public string PrintedProductName { get; set; } = string.Empty;

    [MaxLength(50)]
    public string? PrintedPack { get; set; }

    /// <summary>Normalized copy of SupplierProductCode.</summary>
    [MaxLength(100)]
    public string NormalizedProductCode { get; set; } = string.Empty;

    /// <summary>Normalized copy of PrintedProductName.</summary>
    [MaxLength(300)]
    public string NormalizedProductName { get; set; } = string.Empty;

    /// <summary>
    /// Non-null and empty when PrintedPack is absent, so lookups can compare strings without null
    /// checks.
    /// </summary>
    [MaxLength(50)]
    public string NormalizedPack { get; set; } = string.Empty;

    public int ProductId { get; set; }
    public Product? Product { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>How many times this mapping has been used.</summary>
    public int UseCount { get; set; }

    public DateTime? LastUsedDate { get; set; }

    [MaxLength(100)]
    public string CreatedBy { get; set; } = string.Empty;

    public DateTime CreatedDate { get; set; } = DateTime.Now;

    [MaxLength(100)]
    public string? ModifiedBy { get; set; }

    public DateTime? ModifiedDate { get; set; }

    /// <summary>Convenience display text, mirrors Product.ProductDisplay's pattern.</summary>
    [NotMapped]
    public string SupplierDisplay => Party != null ? $"{Party.Code} - {Party.Name}" : PartyId.ToString();

    /// <summary>
    /// Falls back to the raw id when Product is not loaded.
    /// </summary>
    [NotMapped]
    public string ProductDisplay => Product != null ? $"{Product.Code} - {Product.ItemName}" : ProductId.ToString();
}
