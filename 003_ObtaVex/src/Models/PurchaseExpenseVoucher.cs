/*
 * Records a purchase expense as one voucher header with its lines in Items, and each line posts to
 * an expense account. The header holds the party, GST and payment settings, totals split into
 * CGST, SGST and IGST, and audit fields for print and edit counts and for the creating and
 * last-modifying user. Amounts on the header and the lines are stored values, and neither class
 * computes totals, tax splits or rounding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Purchase expense from another source: one voucher with its expense lines.
    /// </summary>
    public class PurchaseExpenseVoucher : ObtaVex.Models.Shared.IDocumentUserAudit
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string VoucherNo { get; set; } = string.Empty;

        public DateTime VoucherDate { get; set; } = DateTime.Now;

        /// <summary>The expense party.</summary>
        public int PartyId { get; set; }

        [MaxLength(500)]
        public string? Narration { get; set; }

        /// <summary>Whether GST applies to this voucher.</summary>
        public bool IsGSTApplicable { get; set; } = true;

        public bool IsRCM { get; set; }

        /// <summary>How this expense is paid.</summary>
        public int PaymentMode { get; set; }

        /// <summary>Cash/bank party the expense is paid through.</summary>
        public int? CashBankPartyId { get; set; }

        [MaxLength(50)]
        public string? ChequeNo { get; set; }
        /// <summary>
        /// The CGST/SGST and IGST amounts are separate fields, and nothing in this class ties which
        /// of them is filled to IsInterState.
        /// </summary>
        public bool IsInterState { get; set; }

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

        /// <summary>Optional link to a related invoice.</summary>
        public int? LinkedInvoiceId { get; set; }
        public int? DocumentSeriesId { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }
        /// <summary>
        /// Both counters start at 0, and this class never increments them.
        /// </summary>
        public int PrintCount { get; set; }
        public int ModifyCount { get; set; }
        /// <summary>
        /// Each user is kept both as a nullable id and as a copied username, so the name stays
        /// readable without a user lookup.
        /// </summary>
        public int? CreatedByUserId { get; set; }
        [MaxLength(50)]
        public string? CreatedByUsername { get; set; }
        public int? LastModifiedByUserId { get; set; }
        [MaxLength(50)]
        public string? LastModifiedByUsername { get; set; }

        public virtual Party? Party { get; set; }
        /// <summary>
        /// Both navigations point at Party, and EF Core's naming convention pairs them with PartyId
        /// and CashBankPartyId.
        /// </summary>
        public virtual Party? CashBankParty { get; set; }

        public virtual List<PurchaseExpenseVoucherItem> Items { get; set; } = new();
    }

    /// <summary>
    /// One expense line.
    /// </summary>
    public class PurchaseExpenseVoucherItem
    {
        public int Id { get; set; }
        public int PurchaseExpenseVoucherId { get; set; }
        /// <summary>The ledger account this expense line posts to.</summary>
        public int ExpenseAccountId { get; set; }

        [MaxLength(20)]
        public string HSNCode { get; set; } = string.Empty;

        [MaxLength(200)]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Qty defaults to 1, so a line built without a quantity counts as a single unit.
        /// </summary>
        public decimal Qty { get; set; } = 1;
        public decimal Rate { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal GSTRate { get; set; }
        /// <summary>
        /// IGSTRate is held apart from GSTRate, and the class does not derive one from the other.
        /// </summary>
        public decimal IGSTRate { get; set; }
        public decimal CGSTAmount { get; set; }
        public decimal SGSTAmount { get; set; }
        public decimal IGSTAmount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetAmount { get; set; }

        public virtual PurchaseExpenseVoucher? PurchaseExpenseVoucher { get; set; }
    }
}
