using System;

namespace ObtaVex.Models
{
    // Demand record for a product that was not in stock: the product, its
    // division and the supplier to order from. PurchaseIndentAllocation records
    // how much of each indent a purchase order used.
    public class PurchaseIndent
    {
        /// <summary>
        /// An indent is not closed by a flag; what remains open is Qty minus the sum of its
        /// allocations.
        /// </summary>
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int CompanyDivisionId { get; set; }
        public int SupplierId { get; set; }
        public decimal Qty { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; } = "";
        public string? Note { get; set; }
    }

    /// <summary>
    /// Links an indent to a purchase order in a many-to-many relation; one indent can be split
    /// across orders.
    /// </summary>
    public class PurchaseIndentAllocation
    {
        public int Id { get; set; }
        public int PurchaseIndentId { get; set; }
        public int PurchaseOrderId { get; set; }
        public decimal Qty { get; set; }
        public PurchaseIndent? Indent { get; set; }
        public PurchaseOrder? Order { get; set; }
    }
}
