/*
 * Stores one printed line of an imported bill: the printed text, the bill's quantities, rates,
 * discounts and tax, and how the line was matched to a product. MappingDisplay turns the match
 * state into a label for lists.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models
{
    /// <summary>
    /// One printed line of a supplier bill import. ProductId stays null until
    /// a mapping resolves it.
    /// </summary>
    public class PurchaseBillImportItem : IFinancialYearScoped
    {
        public int Id { get; set; }

        public int PurchaseBillImportId { get; set; }

        public int FinancialYearId { get; set; }

        public int LineNumber { get; set; }

        [MaxLength(300)]
        public string PrintedProductName { get; set; } = string.Empty;

        [MaxLength(100)]
        public string? SupplierProductCode { get; set; }

        [MaxLength(50)]
        public string? PrintedPack { get; set; }

        public int? ProductId { get; set; }

        public int? SupplierProductMappingId { get; set; }

        [MaxLength(50)]
        public string? MatchMethod { get; set; }

        /// <summary>
        /// Stored as given, with no range enforced here.
        /// </summary>
        public decimal MatchConfidence { get; set; }

        [MaxLength(50)]
        public string? BatchNo { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public decimal Qty { get; set; }

        public decimal FreeQty { get; set; }

        public decimal Rate { get; set; }

        public decimal Discount1 { get; set; }

        public decimal Discount2 { get; set; }

        public decimal Discount3 { get; set; }

        public decimal Discount4 { get; set; }

        public decimal GSTRate { get; set; }

        public decimal Mrp { get; set; }

        public decimal SaleRate1 { get; set; }

        public decimal TaxableAmount { get; set; }

        public decimal GstAmount { get; set; }

        public decimal Amount { get; set; }

        [MaxLength(500)]
        public string? ValidationMessage { get; set; }

        /// <summary>
        /// null! only silences the nullable warning, and the parent is null until EF loads it or
        /// code assigns it.
        /// </summary>
        public PurchaseBillImport PurchaseBillImport { get; set; } = null!;

        // Display name of the resolved master product.
        [NotMapped]
        public string ProductDisplay { get; set; } = string.Empty;

        /// <summary>
        /// Treats a ProductId of null or 0 as unmapped and returns "Not mapped"; otherwise it
        /// appends the match method in brackets when one is set. For example, ProductId 7,
        /// ProductDisplay "ABC" and MatchMethod "Code" give "ABC [Code]", while a blank MatchMethod
        /// gives just "ABC".
        /// </summary>
        [NotMapped]
        public string MappingDisplay
            => ProductId is not null && ProductId.Value > 0
                ? ProductDisplay + (string.IsNullOrWhiteSpace(MatchMethod)
                    ? string.Empty
                    : " [" + MatchMethod + "]")
                : "Not mapped";
    }
}
