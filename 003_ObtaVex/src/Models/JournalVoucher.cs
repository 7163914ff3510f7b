/*
 * Defines a journal voucher header with its audit fields and its lines. Each line holds a debit
 * and a credit amount against an optional party.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Journal voucher; its lines debit and credit ledger accounts and TotalAmount is the debit
    /// total.
    /// </summary>
    public class JournalVoucher : IDocumentUserAudit
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string VoucherNo { get; set; } = string.Empty;

        /// <summary>
        /// VoucherDate and CreatedDate default to the local time when the object is built, so a
        /// voucher saved without setting them is dated at creation, time of day included.
        /// </summary>
        public DateTime VoucherDate { get; set; } = DateTime.Now;
        public int? DocumentSeriesId { get; set; }
        [MaxLength(500)] public string? Narration { get; set; }
        public decimal TotalAmount { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }
        public int PrintCount { get; set; }
        public int ModifyCount { get; set; }
        public int? CreatedByUserId { get; set; }
        [MaxLength(50)] public string? CreatedByUsername { get; set; }
        public int? LastModifiedByUserId { get; set; }
        [MaxLength(50)] public string? LastModifiedByUsername { get; set; }

        public virtual List<JournalVoucherItem> Items { get; set; } = new();

        /// <summary>
        /// Marked NotMapped, so this flag is never read from or written to the database and stays
        /// false unless something sets it after loading.
        /// </summary>
        [NotMapped]
        public bool HasUnadjustedBillToBillRemark { get; set; }
    }

    public class JournalVoucherItem
    {
        public int Id { get; set; }
        public int JournalVoucherId { get; set; }
        /// <summary>
        /// PartyId is nullable, so a line may carry no party.
        /// </summary>
        public int? PartyId { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        [MaxLength(500)] public string? Narration { get; set; }

        public virtual JournalVoucher? JournalVoucher { get; set; }
        public virtual Party? Party { get; set; }
    }
}
