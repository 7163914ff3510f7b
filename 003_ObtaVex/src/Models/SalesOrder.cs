/*
 * Defines the customer order header and its lines as stored entities. The header carries its
 * financial year through IFinancialYearScoped, and the lines link back to it by SalesOrderId. Two
 * unmapped, read-only properties turn Status and OrderSource into list text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Customer order, from the desk or from an outside intake (OrderSource); orders from outside
    /// may wait for review before they are billed.
    /// </summary>
    public class SalesOrder : TransactionDocumentHeaderFields, IFinancialYearScoped
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string OrderNo { get; set; } = string.Empty;

        /// <summary>
        /// The default is the local time when the object is built; a row loaded from the database
        /// replaces it with the stored value.
        /// </summary>
        public DateTime OrderDate { get; set; } = DateTime.Now;
        public int PartyId { get; set; }
        /// <summary>
        /// Only the header is year-scoped. SalesOrderItem has no FinancialYearId and follows its
        /// order through SalesOrderId.
        /// </summary>
        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }
        /// <summary>
        /// These totals are stored values, and nothing in this class recomputes them from Items.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        public OrderStatus Status { get; set; }

        /// <summary>
        /// A null source shows through SourceFlag as an empty string.
        /// </summary>
        [MaxLength(20)] public string? OrderSource { get; set; }
        [MaxLength(100)] public string? ExternalRef { get; set; }
        /// <summary>
        /// Nothing here links NeedsReview to the two reviewer fields, so each is set on its own.
        /// </summary>
        public bool NeedsReview { get; set; }
        public int? ReviewedByUserId { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }

        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Not persisted; any status not listed, Open included, shows as "Open".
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
        /// Not persisted; the intake the order came from, empty for orders keyed in here.
        /// </summary>
        [NotMapped]
        public string SourceFlag => OrderSource ?? string.Empty;

        public virtual Party? Party { get; set; }
        public virtual Salesman? Salesman { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
        public virtual DocumentSeries? DocumentSeries { get; set; }
        /// <summary>
        /// Starts as an empty list, so lines can be added to a new order without a null check.
        /// </summary>
        public virtual List<SalesOrderItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Order line; PendingQty is what is still to be supplied, FulfilledQty what has been.
    /// </summary>
    public class SalesOrderItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int SalesOrderId { get; set; }
        public int ProductId { get; set; }
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTRate { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal Amount { get; set; }
        [MaxLength(50)] public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// These columns match the RateType members and are stored on each line.
        /// </summary>
        public decimal Mrp { get; set; }
        public decimal PurchaseRate { get; set; }
        public decimal EffectivePurchaseRate { get; set; }
        public decimal NetPurchaseRate { get; set; }
        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }
        /// <summary>
        /// These are separate stored values. Changing FulfilledQty does not update PendingQty, so
        /// for a line of 10 with 4 supplied, both 4 and 6 must be written.
        /// </summary>
        public decimal FulfilledQty { get; set; }
        public decimal PendingQty { get; set; }

        /// <summary>
        /// Null unless the product is loaded with the line.
        /// </summary>
        public virtual Product? Product { get; set; }
        public virtual SalesOrder? SalesOrder { get; set; }
    }
}
