/*
 * Stores a bank deposit slip as a header and its lines: the header names one of our bank ledgers,
 * the slip number and date and the total, and each line ties one cheque instrument to its
 * deposited amount.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Pay-in slip depositing received cheques into one of our bank ledgers.
    /// </summary>
    public class BankDepositSlip : IDocumentUserAudit
    {
        public int Id { get; set; }
        [Required, MaxLength(50)] public string SlipNo { get; set; } = string.Empty;
        public DateTime SlipDate { get; set; }
        public int OurBankLedgerId { get; set; }
        public decimal TotalAmount { get; set; }
        [MaxLength(500)] public string? Narration { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }
        /// <summary>
        /// PrintCount and ModifyCount start at zero, and the user id and username pairs are
        /// nullable, so a slip can be saved with no recorded creator or editor.
        /// </summary>
        public int PrintCount { get; set; }
        public int ModifyCount { get; set; }
        public int? CreatedByUserId { get; set; }
        [MaxLength(50)] public string? CreatedByUsername { get; set; }
        public int? LastModifiedByUserId { get; set; }
        [MaxLength(50)] public string? LastModifiedByUsername { get; set; }

        public virtual List<BankDepositSlipLine> Lines { get; set; } = new();

        /// <summary>
        /// Bank ledger name looked up from the master tables for display; not stored.
        /// </summary>
        [NotMapped] public string? OurBankName { get; set; }
    }

    public class BankDepositSlipLine
    {
        public int Id { get; set; }
        public int BankDepositSlipId { get; set; }
        /// <summary>
        /// ChequeInstrumentId points at the cheque, whose own DepositSlipId field can point back at
        /// this slip's header.
        /// </summary>
        public int ChequeInstrumentId { get; set; }
        public decimal Amount { get; set; }

        public virtual BankDepositSlip? BankDepositSlip { get; set; }
    }
}
