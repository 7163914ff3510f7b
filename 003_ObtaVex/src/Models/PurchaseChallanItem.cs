/*
 * Stores one line of a purchase challan: product, quantities, rates, four discount fields plus a
 * total discount, GST, batch and expiry, and how much of the line has been converted. Values are
 * stored as set, and nothing here computes Amount, GSTAmount or the discount total.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Shared;

namespace ObtaVex.Models
{
    public class PurchaseChallanItem : TransactionLineItemFields
    {
        public int Id { get; set; }

        public int PurchaseChallanId { get; set; }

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

        [MaxLength(50)]
        public string? BatchNo { get; set; }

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
        /// ConvertedQty and PendingQty are separate columns. This class does not keep PendingQty
        /// equal to Qty minus ConvertedQty, so code that converts a line has to update both.
        /// </summary>
        public decimal ConvertedQty { get; set; }

        public decimal PendingQty { get; set; }

        public virtual Product? Product { get; set; }
        public virtual PurchaseChallan? PurchaseChallan { get; set; }
    }
}
