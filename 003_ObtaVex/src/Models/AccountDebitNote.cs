/*
 * Entity pair for an account debit note: a header with the party, a GST split, totals, an optional
 * link to an invoice and audit fields, plus its item lines tied back by AccountDebitNoteId. The
 * header keeps the CGST, SGST and IGST amounts apart from the total GST, and each item keeps the
 * same split at line level.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Voucher / form-level header for a posted Account Debit Note (ADN).
    /// </summary>
    public class AccountDebitNote : IDocumentUserAudit
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string NoteNo { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to local time at construction, as CreatedDate does, so a new note is dated the
        /// moment it is created unless it is set.
        /// </summary>
        public DateTime NoteDate { get; set; } = DateTime.Now;

        public int PartyId { get; set; }

        /// <summary>
        /// True by default, so a new note is for a customer until this is changed.
        /// </summary>
        public bool IsForCustomer { get; set; } = true;

        [MaxLength(500)]
        public string? Narration { get; set; }

        /// <summary>
        /// Not marked Required, but it starts as an empty string rather than null.
        /// </summary>
        [MaxLength(500)]
        public string Reason { get; set; } = string.Empty;

        public bool IsGSTApplicable { get; set; } = true;
        public bool IsInterState { get; set; }

        /// <summary>
        /// A GSTIN is 15 characters long, which this limit matches.
        /// </summary>
        [MaxLength(15)]
        public string? PartyGSTIN { get; set; }

        public decimal SubTotal { get; set; }
        public decimal CGSTAmount { get; set; }
        public decimal SGSTAmount { get; set; }
        public decimal IGSTAmount { get; set; }
        public decimal TotalGSTAmount { get; set; }
        public decimal NetAmount { get; set; }
        public decimal RoundingAmount { get; set; }

        [MaxLength(100)]
        public string? Reference { get; set; }

        /// <summary>
        /// The type and the id name the linked invoice together; both are nullable, so a note can
        /// stand without a link.
        /// </summary>
        [MaxLength(20)]
        public string? LinkedInvoiceType { get; set; }

        public int? LinkedInvoiceId { get; set; }

        public int? DocumentSeriesId { get; set; }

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

        public virtual Party? Party { get; set; }
        public virtual List<AccountDebitNoteItem> Items { get; set; } = new();
    }

    public class AccountDebitNoteItem
    {
        public int Id { get; set; }
        public int AccountDebitNoteId { get; set; }

        [MaxLength(20)]
        public string HSNCode { get; set; } = string.Empty;

        [MaxLength(200)]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// A new item starts at a quantity of 1.
        /// </summary>
        public decimal Qty { get; set; } = 1m;
        public decimal Rate { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal GSTRate { get; set; }
        public decimal IGSTRate { get; set; }
        public decimal CGSTAmount { get; set; }
        public decimal SGSTAmount { get; set; }
        public decimal IGSTAmount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetAmount { get; set; }

        public virtual AccountDebitNote? AccountDebitNote { get; set; }
    }
}
