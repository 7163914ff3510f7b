using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models;

/// <summary>
/// Scheme Claim (Expiry Claim) master. Records a claim for free goods raised against a
/// company, with its line items and the settlements posted against it.
/// </summary>
public class SchemeClaim : IDocumentUserAudit
{
    /// <summary>
    /// ClaimStatus, SettledAmount and PendingAmount must move together: when a settlement is posted
    /// or removed, update all three.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Company division FK.</summary>
    public int CompanyDivisionId { get; set; }

    /// <summary>Claim No.</summary>
    [Required, MaxLength(50)]
    public string ClaimNo { get; set; } = string.Empty;

    /// <summary>Claim Date — the date of the claim document itself.</summary>
    public DateTime ClaimDate { get; set; } = DateTime.Today;

    /// <summary>From date of the claim period.</summary>
    public DateTime FromDate { get; set; }

    /// <summary>To date of the claim period.</summary>
    public DateTime ToDate { get; set; }

    /// <summary>Financial year FK.</summary>
    public int FinancialYearId { get; set; }

    /// <summary>Rate basis for claim valuation. Default PurchaseRate (PTR).</summary>
    public RateType RateBasis { get; set; } = RateType.PurchaseRate;

    /// <summary>Document series FK (optional).</summary>
    public int? DocumentSeriesId { get; set; }

    /// <summary>Claim Amount — header total of the claim.</summary>
    public decimal ClaimAmount { get; set; }

    /// <summary>Settled Amount — running total of settlements posted so far.</summary>
    public decimal SettledAmount { get; set; }

    /// <summary>Lifecycle: Open / Partial / Full.</summary>
    public PurchaseReturnChallanClaimStatus ClaimStatus { get; set; } = PurchaseReturnChallanClaimStatus.Open;

    /// <summary>Item count on the claim.</summary>
    public int ItemCount { get; set; }

    /// <summary>Remarks / narration.</summary>
    public string? Remarks { get; set; }

    /// <summary>When the claim was created.</summary>
    public DateTime CreatedDate { get; set; } = DateTime.Now;

    /// <summary>
    /// Set on edit along with ModifyCount; null means the claim has never been modified.
    /// </summary>
    public DateTime? ModifiedDate { get; set; }
    /// <summary>
    /// PrintCount and ModifyCount only count up; each print or save adds one.
    /// </summary>
    public int PrintCount { get; set; }
    public int ModifyCount { get; set; }

    /// <summary>
    /// User id and username are stored side by side, so the name shown stays as it was at the time
    /// even if the user is later renamed.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    [MaxLength(50)]
    public string? CreatedByUsername { get; set; }
    public int? LastModifiedByUserId { get; set; }
    [MaxLength(50)]
    public string? LastModifiedByUsername { get; set; }

    /// <summary>Display name of the company division this claim is for.</summary>
    [NotMapped]
    public string DivisionName { get; set; } = string.Empty;

    /// <summary>Derived balance: ClaimAmount - SettledAmount (never negative).</summary>
    [NotMapped]
    public decimal PendingAmount => Math.Max(0, Math.Round(ClaimAmount - SettledAmount, 2));

    /// <summary>Display label for ClaimStatus.</summary>
    [NotMapped]
    public string ClaimStatusFlag => ClaimStatus switch
    {
        PurchaseReturnChallanClaimStatus.Partial => "Partial",
        PurchaseReturnChallanClaimStatus.Full => "Full",
        _ => "Open"
    };

    /// <summary>Display label for RateBasis.</summary>
    [NotMapped]
    public string RateBasisFlag => RateBasis switch
    {
        RateType.Mrp => "MRP",
        RateType.PurchaseRate => "PTR",
        _ => "PTS"
    };

    /// <summary>Navigation: claim line items.</summary>
    public virtual List<SchemeClaimItem> Items { get; set; } = new();

    /// <summary>Navigation: settlement records posted against this claim.</summary>
    public virtual List<SchemeClaimSettlement> Settlements { get; set; } = new();
}
