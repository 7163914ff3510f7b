/*
 * Holds a purchase return challan: goods sent back to a supplier, with line items, stored totals
 * and a money claim that is closed through settlements, write-offs or conversion to debit notes.
 * Two separate statuses are kept: Status follows conversion of the goods and ClaimStatus follows
 * the money claim. The NotMapped properties turn these into labels and a pending claim figure on
 * each read, and none of them are stored.
 */
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    public class PurchaseReturnChallan : TransactionDocumentHeaderFields
    {
        public int Id { get; set; }
        public int PartyId { get; set; }
        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }

        [Required, MaxLength(50)]
        public string ChallanNo { get; set; } = string.Empty;

        public DateTime ChallanDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Reason allows up to 500 characters, longer than the 50-character document numbers.
        /// </summary>
        [MaxLength(500)]
        public string? Reason { get; set; }

        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        /// <summary>
        /// ClaimAmount is reduced by the three closing amounts below to give PendingClaimAmount.
        /// </summary>
        public decimal ClaimAmount { get; set; }
        public decimal SettledAmount { get; set; }
        public decimal WrittenOffAmount { get; set; }
        public decimal ConvertedToDnAmount { get; set; }
        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        /// <summary>
        /// ClaimStatus and Status change on their own; goods can be fully converted while the claim
        /// stays open.
        /// </summary>
        public PurchaseReturnChallanClaimStatus ClaimStatus { get; set; }
        public ChallanStatus Status { get; set; }

        // Navigation
        public virtual Party Party { get; set; } = null!;

        /// <summary>
        /// Example: claim 1000, settled 600, written off 100, converted 200 gives 100. If the
        /// closing amounts exceed the claim, the result is clamped to 0, never negative.
        /// </summary>
        [NotMapped]
        public decimal PendingClaimAmount => Math.Max(0, ClaimAmount - SettledAmount - WrittenOffAmount - ConvertedToDnAmount);

        [NotMapped]
        public string StatusFlag => Status switch
        {
            ChallanStatus.PartiallyConverted => "Partial",
            ChallanStatus.Converted => "Full",
            _ => "Open",
        };

        /// <summary>
        /// Unlike PurchaseInvoice.Settled, this one is read-only and derived: "Yes" only when
        /// Status is Converted.
        /// </summary>
        [NotMapped]
        public string Settled => Status == ChallanStatus.Converted ? "Yes" : "No";

        /// <summary>
        /// Commercial claim tag independent of whether goods are physically settled.
        /// </summary>
        [NotMapped]
        public string ClaimStatusFlag => ClaimStatus switch
        {
            PurchaseReturnChallanClaimStatus.Partial => "Partial",
            PurchaseReturnChallanClaimStatus.Full => "Full",
            _ => "Open",
        };

        public virtual List<PurchaseReturnChallanItem> Items { get; set; } = new();
        public virtual List<PurchaseReturnChallanSettlement> Settlements { get; set; } = new();
    }

    public class PurchaseReturnChallanItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int PurchaseReturnChallanId { get; set; }
        public int ProductId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
        public decimal GSTRate { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal Amount { get; set; }

        [MaxLength(50)]
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Records where the returned stock was taken from; the two nullable pool entry ids allow
        /// either source or neither.
        /// </summary>
        public PurchaseReturnSourceDisposition SourceDisposition { get; set; }
        public int? SourceSupplierPoolEntryId { get; set; }
        public int? SourceSelfExpiryPoolEntryId { get; set; }
        /// <summary>
        /// Stored per line; nothing here keeps ConvertedQty + PendingQty equal to Qty.
        /// </summary>
        public decimal ConvertedQty { get; set; }
        public decimal PendingQty { get; set; }

        // Navigation
        public virtual Product Product { get; set; } = null!;
        public virtual PurchaseReturnChallan PurchaseReturnChallan { get; set; } = null!;
    }

    /// <summary>
    /// Each row is one supplier credit note or shortfall close against the challan.
    /// PurchaseInvoiceId is optional, so a settlement need not be tied to an invoice.
    /// </summary>
    public class PurchaseReturnChallanSettlement
    {
        public int Id { get; set; }
        public int PurchaseReturnChallanId { get; set; }
        public int? PurchaseInvoiceId { get; set; }
        [Required, MaxLength(50)]
        public string SupplierCreditNoteNo { get; set; } = string.Empty;
        public DateTime SupplierCreditNoteDate { get; set; }
        public decimal SettledAmount { get; set; }
        /// <summary>
        /// When true, WrittenOffAmount carries the shortfall closed without a matching credit.
        /// </summary>
        public bool IsShortfallClose { get; set; }
        public decimal WrittenOffAmount { get; set; }
        [MaxLength(500)]
        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public virtual PurchaseReturnChallan PurchaseReturnChallan { get; set; } = null!;
    }
}
