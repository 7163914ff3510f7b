using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models;

/// <summary>
/// Payment voucher. Properties marked NotMapped are screen or edit state only and are lost on
/// reload.
/// </summary>
public class PaymentVoucher : IDocumentUserAudit
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string VoucherNo { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    public DateTime VoucherDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? DocumentSeriesId { get; set; }
    /// <summary>
    /// NetAmount is stored, not computed here, so it must be set by the writer (for example Amount
    /// 1,000 with DiscountReceived 20 gives 980).
    /// </summary>
    public decimal Amount { get; set; }
    public decimal DiscountReceived { get; set; }
    public decimal NetAmount { get; set; }
    [MaxLength(500)] public string? Narration { get; set; }
    [NotMapped] public string? PartyLedgerNarration { get; set; }
    [NotMapped] public string? CashBankLedgerNarration { get; set; }
    public PaymentMode Mode { get; set; }
    [MaxLength(50)] public string? ManualVoucherNo { get; set; }
    [MaxLength(50)] public string? ChequeNo { get; set; }
    public int? BankPartyId { get; set; }
    [MaxLength(200)] public string? PartyBankName { get; set; }
    public decimal CashBankAmount { get; set; }
    /// <summary>
    /// Defaults to OnAccount and "No" for a voucher built fresh; these values are not stored.
    /// </summary>
    [NotMapped] public BalanceType PartyBalanceType { get; set; } = BalanceType.OnAccount;
    [NotMapped] public string Settled { get; set; } = "No";
    /// <summary>
    /// Holds the short or excess amount, posted against ShortExcessPartyId.
    /// </summary>
    public decimal ShortExcessAmount { get; set; }
    public int? ShortExcessPartyId { get; set; }
    public int? SalesmanId { get; set; }
    public int? ChequeInstrumentId { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
    /// <summary>
    /// PrintCount and ModifyCount start at 0 and are only as accurate as the callers that increment
    /// them.
    /// </summary>
    public int PrintCount { get; set; }
    public int ModifyCount { get; set; }
    /// <summary>
    /// User id and username are both kept, so the name stays readable without a join.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    [MaxLength(50)] public string? CreatedByUsername { get; set; }
    public int? LastModifiedByUserId { get; set; }
    [MaxLength(50)] public string? LastModifiedByUsername { get; set; }

    public virtual Party? Party { get; set; }
    public virtual List<BillAllocation> BillAllocations { get; set; } = new();
    /// <summary>Display name of the cash/bank ledger when this bill is loaded for edit (not stored).</summary>
    [NotMapped] public string? ModeAccountName { get; set; }

    /// <summary>True when the paying account is cash.</summary>
    [NotMapped] public bool IsCashModeAccount { get; set; }

    /// <summary>True when any allocation carries a bill/note value adjustment.</summary>
    [NotMapped] public bool HasBillAdjustment { get; set; }

    /// <summary>True when this bill carries bill-to-bill remark lines whose note hasn't been
    /// entered yet for every selected bill. Not persisted.</summary>
    [NotMapped] public bool HasUnadjustedBillToBillRemark { get; set; }
}
