using System;

namespace ObtaVex.Models
{
    /// <summary>
    /// Per-line check of a received purchase against the supplier bill:
    /// physical qty, free qty, batch and expiry versus the billed values.
    /// </summary>
    public class PurchaseDifferenceLine : IFinancialYearScoped
    {
        /// <summary>
        /// Saved per invoice line, so a difference row exists for each checked item.
        /// </summary>
        public int Id { get; set; }
        public int FinancialYearId { get; set; }
        public int PurchaseInvoiceId { get; set; }
        public int PurchaseInvoiceItemId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// Named LineNo because it is a position, not a key.
        /// </summary>
        public int LineNo { get; set; }

        public decimal PhysicalQty { get; set; }
        public decimal PhysicalFreeQty { get; set; }
        public string? PhysicalBatchNo { get; set; }
        public DateTime? PhysicalExpiry { get; set; }

        /// <summary>
        /// Null billed values mean the bill had no figure, which is not the same as zero.
        /// </summary>
        public decimal? BilledQty { get; set; }
        public decimal? BilledFreeQty { get; set; }
        public string? BilledBatchNo { get; set; }
        public DateTime? BilledExpiry { get; set; }

        public DateTime SavedAt { get; set; } = DateTime.Now;
    }
}
