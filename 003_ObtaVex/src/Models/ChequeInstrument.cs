using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// A cheque received from or issued to a party, tracked from entry through deposit to
    /// clearing or bounce. MaturityDate is set for post-dated cheques.
    /// </summary>
    public class ChequeInstrument : IDocumentUserAudit
    {
        public int Id { get; set; }
        public ChequeDirection Direction { get; set; }
        public ChequePurpose Purpose { get; set; } = ChequePurpose.Advance;
        // A blank security leaf a payment completed; the payment's delete makes it blank again.
        public bool WasBlankSecurity { get; set; }
        public ChequeStatus Status { get; set; }
        [Required, MaxLength(50)] public string ChequeNo { get; set; } = string.Empty;
        public DateTime ChequeDate { get; set; }
        public DateTime? MaturityDate { get; set; }
        public decimal Amount { get; set; }
        public int PartyId { get; set; }
        public int? OurBankLedgerId { get; set; }
        public int? CompanyDivisionId { get; set; }
        [MaxLength(200)] public string? PartyBankName { get; set; }
        [MaxLength(200)] public string? FavouringName { get; set; }
        [MaxLength(500)] public string? Remark { get; set; }
        public DocumentType? LinkedVoucherType { get; set; }
        public int? LinkedVoucherId { get; set; }
        [MaxLength(50)] public string? LinkedVoucherNo { get; set; }
        public int? DepositSlipId { get; set; }
        public DateTime? DepositedDate { get; set; }
        public DateTime? ClearedDate { get; set; }
        public DateTime? BounceDate { get; set; }
        [MaxLength(500)] public string? BounceReason { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }
        public int PrintCount { get; set; }
        public int ModifyCount { get; set; }
        public int? CreatedByUserId { get; set; }
        [MaxLength(50)] public string? CreatedByUsername { get; set; }
        public int? LastModifiedByUserId { get; set; }
        [MaxLength(50)] public string? LastModifiedByUsername { get; set; }

        // Names looked up from the master tables for display; not stored.
        [NotMapped] public string? PartyName { get; set; }
        [NotMapped] public string? OurBankName { get; set; }
        [NotMapped] public string? CompanyDivisionName { get; set; }
    }
}
