/*
 * Defines a sales quotation header and its lines. The header uses OrderStatus for its state and
 * exposes a short text flag derived from it, and each line tracks fulfilled and pending quantities
 * next to its priced values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Price quotation to a customer, valid until ValidUntilDate; it may be converted into an
    /// order or a bill.
    /// </summary>
    public class SalesQuotation : TransactionDocumentHeaderFields, IFinancialYearScoped
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string QuotationNo { get; set; } = string.Empty;

        /// <summary>
        /// QuotationDate and CreatedDate default to local time when the object is built.
        /// </summary>
        public DateTime QuotationDate { get; set; } = DateTime.Now;
        /// <summary>
        /// ValidUntilDate is nullable, so a quotation may be stored with no expiry date at all.
        /// </summary>
        public DateTime? ValidUntilDate { get; set; }
        public int PartyId { get; set; }
        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        public OrderStatus Status { get; set; }
        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        /// <summary>
        /// StatusFlag is computed on every read and never stored. PartiallyFulfilled gives Partial,
        /// FullyFulfilled gives Full and Cancelled gives Cancel; every other OrderStatus value
        /// falls through to Open.
        /// </summary>
        [NotMapped]
        public string StatusFlag => Status switch
        {
            OrderStatus.PartiallyFulfilled => "Partial",
            OrderStatus.FullyFulfilled => "Full",
            OrderStatus.Cancelled => "Cancel",
            _ => "Open"
        };

        /// <summary>
        /// The navigations are nullable, so code reading Party or FinancialYear must handle them
        /// being absent when not loaded.
        /// </summary>
        public virtual Party? Party { get; set; }
        public virtual Salesman? Salesman { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
        public virtual DocumentSeries? DocumentSeries { get; set; }
        public virtual List<SalesQuotationItem> Items { get; set; } = new();
    }

    public class SalesQuotationItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int SalesQuotationId { get; set; }
        public int ProductId { get; set; }
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
        /// <summary>
        /// Discount is stored beside Discount1 to Discount4 and is not computed from them in this
        /// class.
        /// </summary>
        public decimal Discount { get; set; }
        public decimal GSTRate { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal Amount { get; set; }
        [MaxLength(50)] public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Mrp { get; set; }
        public decimal PurchaseRate { get; set; }
        public decimal EffectivePurchaseRate { get; set; }
        public decimal NetPurchaseRate { get; set; }
        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }
        /// <summary>
        /// FulfilledQty and PendingQty are plain stored values; nothing here ties them to Qty or
        /// FreeQty, so code converting a quotation must update both.
        /// </summary>
        public decimal FulfilledQty { get; set; }
        public decimal PendingQty { get; set; }

        public virtual Product? Product { get; set; }
        public virtual SalesQuotation? SalesQuotation { get; set; }
    }
}
