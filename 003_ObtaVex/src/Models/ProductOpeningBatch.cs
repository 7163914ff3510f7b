using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace ObtaVex.Models
{
    /// <summary>
    /// One batch line against a ProductOpeningStock row (product + FY).
    /// </summary>
    public class ProductOpeningBatch
    {
        /// <summary>
        /// A single batch row inside one product's opening stock.
        /// </summary>
        public int Id { get; set; }

        [Required]
        public int ProductOpeningStockId { get; set; }

        /// <summary>Denormalised snapshot of the parent stock row's FY.</summary>
        [Required]
        public int FinancialYearId { get; set; }
        /// <summary>
        /// Defaults to firm 1 when none is set; keep it equal to the parent stock row's firm.
        /// </summary>
        public int FirmId { get; set; } = 1;

        [Required, MaxLength(50)]
        public string BatchNo { get; set; } = string.Empty;

        /// <summary>Free-form text barcode label.</summary>
        [MaxLength(50)]
        public string? Barcode { get; set; }

        /// <summary>
        /// Null means the batch has no expiry recorded.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }

        /// <summary>MRP and rates for this batch.</summary>
        public decimal MRP { get; set; }
        public decimal PurchaseRate { get; set; }
        public decimal EffectivePurchaseRate { get; set; }
        public decimal NetPurchaseRate { get; set; }
        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }

        /// <summary>Quantities in the primary and secondary units.</summary>
        public decimal PrimaryQty { get; set; }
        /// <summary>
        /// Any change here must be summed into the parent's TotalPrimaryQty and TotalSecondaryQty,
        /// which cache these values.
        /// </summary>
        public decimal SecondaryQty { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;

        public virtual ProductOpeningStock? ProductOpeningStock { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }
    }
}
