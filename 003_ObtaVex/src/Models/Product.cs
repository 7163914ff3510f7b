/*
 * Describes a stock item with its codes, units, rates, stock limits, schedule and discount flags,
 * links to division, group, category, HSN, tax, drug salt and drug schedule, and running stock
 * counters. The quantity fields are stored values that nothing here keeps consistent. Four
 * [NotMapped] properties have no column. They are worked out on every read by passing ClosingQty
 * and SecondaryConversion to RetailUnitStockCalculator.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace ObtaVex.Models
{
    public class Product
    {
        public int Id { get; set; }

        [Required, MaxLength(50)]
        public string Code { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? LegacyCode { get; set; }

        [Required, MaxLength(200)]
        public string ItemName { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? Pack { get; set; }

        [MaxLength(50)]
        public string? Barcode { get; set; }

        [MaxLength(50)]
        public string? Shelf { get; set; }

        [MaxLength(50)]
        public string? Rack { get; set; }

        public int? CompanyDivisionId { get; set; }
        public int? ItemGroupId { get; set; }
        public int? ItemCategoryId { get; set; }
        public int? HSNId { get; set; }
        public int? TaxId { get; set; }

        [MaxLength(20)]
        public string? PrimaryUnit { get; set; }

        [MaxLength(20)]
        public string? SecondaryUnit { get; set; }

        [MaxLength(20)]
        public string? SubSecondaryUnit { get; set; }

        /// <summary>
        /// Both conversions default to 1, so a new product with no secondary unit set still passes
        /// 1, not 0, to the stock calculations below.
        /// </summary>
        public decimal SecondaryConversion { get; set; } = 1;
        public decimal SubSecondaryConversion { get; set; } = 1;

        public decimal Mrp { get; set; }
        public decimal PurchaseRate { get; set; }
        public decimal EffectivePurchaseRate { get; set; }
        public decimal NetPurchaseRate { get; set; }
        public decimal SaleRate1 { get; set; }
        public decimal SaleRate2 { get; set; }
        public decimal SaleRate3 { get; set; }
        public decimal SaleRate4 { get; set; }

        public decimal MinStock { get; set; }
        public decimal MaxStock { get; set; }
        public decimal ReorderLevel { get; set; }

        public bool ScheduleH { get; set; }
        public bool ScheduleH1 { get; set; }
        public bool ScheduleX { get; set; }
        public bool Narcotic { get; set; }
        public bool TbDrug { get; set; }
        public bool NoDiscount { get; set; }

        public decimal Discount1 { get; set; }
        public decimal Discount2 { get; set; }

        [MaxLength(500)]
        public string? Remark { get; set; }

        // Drug/Salt Master (scheduled drug classification)
        public int? DrugSaltId { get; set; }
        public int? DrugScheduleId { get; set; }

        /// <summary>
        /// Paid and free quantities are kept in separate counters. The class never recomputes
        /// ClosingQty from the opening, received and despatched values, so code that changes one
        /// must update the others itself.
        /// </summary>
        public decimal OpeningQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal DespatchedQty { get; set; }
        public decimal ClosingQty { get; set; }
        public decimal OpeningFreeQty { get; set; }
        public decimal ReceivedFreeQty { get; set; }
        public decimal DespatchedFreeQty { get; set; }
        public decimal ClosingFreeQty { get; set; }

        /// <summary>
        /// Split runs again for each of these properties, so reading the primary qty, the secondary
        /// qty and the display text makes three separate calls on the same ClosingQty.
        /// </summary>
        [NotMapped]
        public decimal RetailPrimaryStockQty => RetailUnitStockCalculator.Split(ClosingQty, SecondaryConversion).PrimaryQty;

        [NotMapped]
        public decimal RetailSecondaryStockQty => RetailUnitStockCalculator.Split(ClosingQty, SecondaryConversion).SecondaryQty;

        [NotMapped]
        public decimal SecondaryUnitStockQty => RetailUnitStockCalculator.TotalSecondaryUnits(ClosingQty, SecondaryConversion);

        /// <summary>
        /// PrimaryUnit and SecondaryUnit are nullable and are passed to Format as they are.
        /// </summary>
        [NotMapped]
        public string RetailStockDisplay => RetailUnitStockCalculator.Split(ClosingQty, SecondaryConversion).Format(PrimaryUnit, SecondaryUnit);

        public bool IsActive { get; set; } = true;
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Marked virtual so EF Core lazy-loading proxies can override them when that feature is
        /// enabled; otherwise they are null unless the query includes them.
        /// </summary>
        public virtual CompanyDivision? CompanyDivision { get; set; }
        public virtual ItemGroup? ItemGroup { get; set; }
        public virtual ItemCategory? ItemCategory { get; set; }
        public virtual HSN? HSN { get; set; }
        public virtual Tax? Tax { get; set; }

        public virtual DrugSalt? DrugSalt { get; set; }
        public virtual DrugSchedule? DrugSchedule { get; set; }
    }
}
