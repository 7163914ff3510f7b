using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    /// <summary>
    /// Money received from a party. User audit fields come through IDocumentUserAudit.
    /// </summary>
    public class ReceiptVoucher : IDocumentUserAudit
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string VoucherNo { get; set; } = string.Empty;
        [MaxLength(50)]
        public string? LegacyCode { get; set; }

        public DateTime VoucherDate { get; set; } = DateTime.Now;
        public int PartyId { get; set; }
        public int? DocumentSeriesId { get; set; }

        public decimal Amount { get; set; }

        /// <summary>
        /// Discount given by the party to close reference bills without recording them as paid.
        /// This is separate from settlement discount recorded in BillAllocation.
        /// </summary>
        public decimal DiscountAllowed { get; set; }
        /// <summary>
        /// Stored separately; the model does not compute it from Amount and DiscountAllowed.
        /// </summary>
        public decimal NetAmount { get; set; }

        [MaxLength(500)]
        public string? Narration { get; set; }

        /// <summary>
        /// Header narration for the party ledger line (saveMode 13).
        /// When null, Narration is used as fallback.
        /// </summary>
        [NotMapped]
        public string? PartyLedgerNarration { get; set; }

        /// <summary>
        /// Header narration for the cash/bank ledger line (saveMode 13).
        /// When null, Narration is used as fallback.
        /// </summary>
        [NotMapped]
        public string? CashBankLedgerNarration { get; set; }

        public PaymentMode Mode { get; set; }

        [MaxLength(50)]
        public string? ManualVoucherNo { get; set; }
        [MaxLength(50)]
        public string? ChequeNo { get; set; }
        /// <summary>
        /// Bank account of the party is referenced by BankPartyId; PartyBankName is free text.
        /// </summary>
        public int? BankPartyId { get; set; }

        [MaxLength(200)]
        public string? PartyBankName { get; set; }

        // Regular account postings. Cheque tracking is stored by FinancialDocumentInstrument.
        public decimal CashBankAmount { get; set; }
        /// <summary>
        /// Short or excess received, posted to ShortExcessPartyId when that is set.
        /// </summary>
        public decimal ShortExcessAmount { get; set; }
        public int? ShortExcessPartyId { get; set; }
        public int? SalesmanId { get; set; }

        /// <summary>
        /// Reference to the cheque instrument record, used when Mode involves a cheque.
        /// </summary>
        public int? ChequeInstrumentId { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }
        public int PrintCount { get; set; }
        public int ModifyCount { get; set; }
        public int? CreatedByUserId { get; set; }
        [MaxLength(50)]
        public string? CreatedByUsername { get; set; }
        public int? LastModifiedByUserId { get; set; }
        [MaxLength(50)]
        public string? LastModifiedByUsername { get; set; }

        public virtual Party Party { get; set; } = null!;

        /// <summary>
        /// The fields below are not persisted and are filled only for display and listing.
        /// </summary>
        [NotMapped]
        public string? ModeAccountName { get; set; }
        [NotMapped]
        public bool IsCashModeAccount { get; set; }
        [NotMapped]
        public bool HasBillAdjustment { get; set; }

        /// <summary>
        /// True when any reference-bill line on this voucher carries a non-empty
        /// ViewRemarks value (materialized by the repository listing query).
        /// The voucher list F4 action enables its "Update Bill Wise" button from
        /// this flag without per-row I/O; SelectedEntity.PendingBills re-evaluates
        /// against the live server shadow when F4 actually fires.
        /// </summary>
        [NotMapped]
        public bool HasUnadjustedBillToBillRemark { get; set; }

        [NotMapped]
        public BalanceType PartyBalanceType { get; set; } = BalanceType.OnAccount;

        /// <summary>
        /// Not persisted; reads "No" unless a listing query sets it.
        /// </summary>
        [NotMapped]
        public string Settled { get; set; } = "No";

        public virtual List<BillAllocation> BillAllocations { get; set; } = new();
    }
}
