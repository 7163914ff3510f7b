using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace ObtaVex.Models
{
    // A product's opening stock for one financial year. The batch breakdown lives
    // in ProductOpeningBatch; TotalPrimaryQty/TotalSecondaryQty hold the batch sum.
    public class ProductOpeningStock
    {
        /// <summary>
        /// One row per product per financial year.
        /// </summary>
        public int Id { get; set; }

        [Required]
        public int ProductId { get; set; }
        /// <summary>
        /// Defaults to firm 1, as ProductOpeningBatch does.
        /// </summary>
        public int FirmId { get; set; } = 1;

        [Required]
        public int FinancialYearId { get; set; }

        /// <summary>
        /// Not defaulted, so it is DateTime.MinValue unless set.
        /// </summary>
        public DateTime OpeningDate { get; set; }

        /// <summary>Sum of batch PrimaryQty — a cache of ProductOpeningBatch.</summary>
        public decimal TotalPrimaryQty { get; set; }

        /// <summary>Sum of batch SecondaryQty — a cache of ProductOpeningBatch.</summary>
        public decimal TotalSecondaryQty { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }

        public virtual Product? Product { get; set; }
        public virtual FinancialYear? FinancialYear { get; set; }

        /// <summary>Batch breakdown.</summary>
        public virtual ICollection<ProductOpeningBatch> Batches { get; set; } = new List<ProductOpeningBatch>();
    }
}
