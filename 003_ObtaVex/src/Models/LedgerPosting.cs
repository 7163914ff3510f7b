/*
 * One ledger line produced by a voucher. It carries the voucher's type, ID and number, an optional
 * party, debit and credit amounts, and a reconciliation state.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class LedgerPosting
{
    public int Id { get; set; }
    public DateTime PostingDate { get; set; }
    [Required, MaxLength(50)] public string VoucherType { get; set; } = string.Empty;
    public int VoucherId { get; set; }
    [Required, MaxLength(50)] public string VoucherNo { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a posting may belong to no party.
    /// </summary>
    public int? PartyId { get; set; }
    /// <summary>
    /// Debit and credit are separate columns rather than one signed amount. Each side defaults to
    /// 0.
    /// </summary>
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    [MaxLength(500)] public string? Narration { get; set; }
    public bool IsReconciled { get; set; }
    /// <summary>
    /// This stays null until the posting is reconciled. Nothing in this class keeps it in step with
    /// IsReconciled.
    /// </summary>
    public DateTime? ReconciledOn { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
