/*
 * Defines a self-expiry document header and its lines. The header carries numbering, financial
 * year, optional series and division, an expiry cutoff month and year, audit fields and totals,
 * and owns a list of item rows that point back through SelfExpiryEntryId and the SelfExpiryEntry
 * navigation. ExpiryUpToDisplay and CompanyDisplay are not mapped, so they hold text only for the
 * life of the object.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models;

/// <summary>
/// Self-Expiry / Shrinkage entry — our own company's expired or expiring stock, recorded
/// line by line with a disposition per line.
/// </summary>
public class SelfExpiryEntry : IDocumentUserAudit
{
    public int Id { get; set; }

    [Required, MaxLength(50)]
    public string EntryNo { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; } = DateTime.Now;

    [MaxLength(50)]
    public string? LegacyCode { get; set; }

    public int FinancialYearId { get; set; }
    public int? DocumentSeriesId { get; set; }
    /// <summary>
    /// Nullable, so an entry can be saved without a company division.
    /// </summary>
    public int? CompanyDivisionId { get; set; }

    /// <summary>Expiry cutoff month/year.</summary>
    public int ExpiryUpToMonth { get; set; }
    public int ExpiryUpToYear { get; set; }

    [MaxLength(500)]
    public string? Remarks { get; set; }

    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
    public int PrintCount { get; set; }
    public int ModifyCount { get; set; }

    public int? CreatedByUserId { get; set; }
    [MaxLength(50)] public string? CreatedByUsername { get; set; }
    public int? LastModifiedByUserId { get; set; }
    [MaxLength(50)] public string? LastModifiedByUsername { get; set; }

    /// <summary>Display total — not persisted as a column.</summary>
    [NotMapped]
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// The NotMapped attribute above applies only to TotalAmount, so TotalQty and ItemCount are
    /// mapped like the other fields.
    /// </summary>
    public decimal TotalQty { get; set; }
    public int ItemCount { get; set; }

    public virtual List<SelfExpiryEntryItem> Items { get; set; } = new();

    [NotMapped]
    public string ExpiryUpToDisplay { get; set; } = string.Empty;
    [NotMapped]
    public string CompanyDisplay { get; set; } = string.Empty;
}

public class SelfExpiryEntryItem
{
    public int Id { get; set; }
    public int SelfExpiryEntryId { get; set; }
    public int ProductId { get; set; }

    [MaxLength(50)]
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// AvailableQty is stored on the line next to the chosen Qty, and this class does not check Qty
    /// against it.
    /// </summary>
    public decimal AvailableQty { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// A new line takes StockLessAndRtsPool as its disposition unless another value is set.
    /// </summary>
    public SelfExpiryDisposition Disposition { get; set; } = SelfExpiryDisposition.StockLessAndRtsPool;

    public virtual SelfExpiryEntry SelfExpiryEntry { get; set; } = null!;
}
