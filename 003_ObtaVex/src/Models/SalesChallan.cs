/*
 * Defines a sales challan header and its lines. Each line records quantities, discounts, GST,
 * batch details and a full set of product rates, plus how much of it has been converted and how
 * much is still pending.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    /// <summary>
    /// Delivery challan to a customer; converted later, in whole or in part, into sales bills.
    /// </summary>
    public class SalesChallan : TransactionDocumentHeaderFields, IFinancialYearScoped
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string ChallanNo { get; set; } = string.Empty;

        /// <summary>
        /// ChallanDate and CreatedDate both default to local time at construction, so they match
        /// unless the date is set explicitly.
        /// </summary>
        public DateTime ChallanDate { get; set; } = DateTime.Now;
        /// <summary>
        /// PartyId is a required int, while the Party navigation is nullable and may be null when
        /// it has not been loaded.
        /// </summary>
        public int PartyId { get; set; }
        public int FinancialYearId { get; set; }
        public int? DocumentSeriesId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal GSTAmount { get; set; }
        public decimal NetTotal { get; set; }
        public ChallanStatus Status { get; set; }
        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        public virtual Party? Party { get; set; }
        public virtual Salesman? Salesman { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
        public virtual DocumentSeries? DocumentSeries { get; set; }
        /// <summary>
        /// Items starts as an empty list, so a new challan has no null collection to check.
        /// </summary>
        public virtual List<SalesChallanItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Challan line; PendingQty is what is still to be billed, ConvertedQty what has been.
    /// </summary>
    public class SalesChallanItem : TransactionLineItemFields
    {
        public int Id { get; set; }
        public int SalesChallanId { get; set; }
        public int ProductId { get; set; }
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        public decimal Rate { get; set; }
        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }
        public decimal Discount3 { get; set; }
        public decimal Discount4 { get; set; }
        /// <summary>
        /// Discount1 to Discount4 and Discount are separate stored fields; nothing in this class
        /// computes Discount from the other four.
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
        /// ConvertedQty and PendingQty are both stored rather than derived from Qty here, so code
        /// that bills a challan line has to keep the two in step.
        /// </summary>
        public decimal ConvertedQty { get; set; }
        public decimal PendingQty { get; set; }

        public virtual Product? Product { get; set; }
        public virtual SalesChallan? SalesChallan { get; set; }
    }
}
