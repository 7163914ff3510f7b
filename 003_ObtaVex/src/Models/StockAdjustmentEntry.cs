/*
 * Models a bulk stock adjustment document. Its header stores the entry mode, the product filters,
 * the stock and batch filter codes, audit fields and totals, and owns a list of item rows. Each
 * item compares a batch's system quantity with the counted rack quantity and keeps the difference
 * as AdjustmentQty, together with the rates used to value it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models;

/// <summary>
/// Bulk stock adjustment — system Qty vs physical Rack Qty, adjusted by the difference.
/// </summary>
public class StockAdjustmentEntry : IDocumentUserAudit
{
    public int Id { get; set; }

    [Required, MaxLength(50)]
    public string EntryNo { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; } = DateTime.Now;

    [MaxLength(50)]
    public string? LegacyCode { get; set; }

    public int FinancialYearId { get; set; }
    public int? DocumentSeriesId { get; set; }

    /// <summary>0 = Immediate, 1 = Next FY.</summary>
    public int EntryMode { get; set; }

    // ── Filters ──────────────────────────────────────────────────────────────

    public int? MainCompanyId { get; set; }
    /// <summary>
    /// Each filter exists both as a single nullable id and as a separate string field of up to 500
    /// characters, and the class does not keep the two in step.
    /// </summary>
    public int? CompanyDivisionId { get; set; }
    public int? ItemGroupId { get; set; }
    public int? ItemCategoryId { get; set; }

    [MaxLength(500)]
    public string? MainCompanyIds { get; set; }
    [MaxLength(500)]
    public string? CompanyDivisionIds { get; set; }
    [MaxLength(500)]
    public string? ItemGroupIds { get; set; }
    [MaxLength(500)]
    public string? ItemCategoryIds { get; set; }

    /// <summary>0 = Zero and Negative Qty, 1 = Positive Qty only, 2 = Negative Qty only.</summary>
    public int StockQtyFilter { get; set; }

    /// <summary>0 = Zero and Negative Batch, 1 = Positive Batch only, 2 = Zero and -ve with Positive Qty.</summary>
    public int BatchFilter { get; set; }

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

    // ── Totals ───────────────────────────────────────────────────────────────

    [NotMapped]
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Only TotalAmount carries the NotMapped attribute, so these quantity totals and ItemCount are
    /// mapped columns.
    /// </summary>
    public decimal TotalSystemQty { get; set; }
    public decimal TotalRackQty { get; set; }
    public decimal TotalAdjustmentQty { get; set; }
    public int ItemCount { get; set; }

    public virtual List<StockAdjustmentEntryItem> Items { get; set; } = new();

    [NotMapped]
    public string ModeDisplay { get; set; } = string.Empty;
    [NotMapped]
    public string FilterDisplay { get; set; } = string.Empty;
}

/// <summary>
/// One counted batch line. With SystemQty 10 and RackQty 7, RackQty - SystemQty gives an
/// AdjustmentQty of -3, a shortfall, while a rack count of 12 gives +2. The value is stored, not
/// computed, so it must be set again whenever either quantity changes.
/// </summary>
public class StockAdjustmentEntryItem
{
    public int Id { get; set; }
    public int StockAdjustmentEntryId { get; set; }
    public int ProductId { get; set; }

    [MaxLength(50)]
    public string BatchNo { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }

    /// <summary>System Qty (closing balance).</summary>
    public decimal SystemQty { get; set; }

    /// <summary>Physical rack qty — typed by user.</summary>
    public decimal RackQty { get; set; }

    /// <summary>RackQty - SystemQty.</summary>
    public decimal AdjustmentQty { get; set; }

    /// <summary>Adjustment rate.</summary>
    public decimal Rate { get; set; }
    /// <summary>
    /// Ptr and Pts are stored beside Rate, so each line keeps its own copy of these rates alongside
    /// the adjustment rate.
    /// </summary>
    public decimal Ptr { get; set; }
    public decimal Pts { get; set; }

    public virtual StockAdjustmentEntry StockAdjustmentEntry { get; set; } = null!;
}
