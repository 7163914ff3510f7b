/*
 * Models one product batch row holding rates, hold state and running paid and free quantities,
 * plus unmapped retail-unit views derived from ClosingQty. The retail figures pass ClosingQty and
 * RetailSecondaryConversion to RetailUnitStockCalculator. RetailSecondaryConversion defaults to 1
 * and is not stored, so it must be set on each loaded object before those figures reflect any
 * conversion other than 1.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

/// <summary>
/// Product batch master — one row per ProductId + BatchNo combination.
/// Tracks rates (MRP/SR/PR/EPR/NPR), hold, and carry-forward quantities.
/// </summary>
public class StockBatch
{
    public int Id { get; set; }
    public int ProductId { get; set; }

    [Required, MaxLength(50)]
    public string BatchNo { get; set; } = string.Empty;

    [MaxLength(50)]
    public string? Barcode { get; set; }

    public DateTime? ExpiryDate { get; set; }

    // ── RATES ────────────────────────────────────────────────────────────────
    public decimal MRP { get; set; }
    public decimal SaleRate { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal EPR { get; set; }
    public decimal NPR { get; set; }
    /// <summary>
    /// The override flag and its date are independent properties, and the class does not set one
    /// from the other.
    /// </summary>
    public bool HasManualMetadataOverride { get; set; }
    public DateTime? ManualMetadataOverrideDate { get; set; }

    // ── HOLD ─────────────────────────────────────────────────────────────────
    public decimal HoldQty { get; set; }
    public bool IsOnHold { get; set; }

    [MaxLength(250)]
    public string? HoldReason { get; set; }

    // ── CARRY FORWARD ─────────────────────────────────────────────────────────
    public decimal OpeningQty { get; set; }
    public decimal ReceivedQty { get; set; }
    public decimal DespatchedQty { get; set; }
    public decimal ClosingQty { get; set; }

    // ── FOC (Free of Charge) ──────────────────────────────────────────────────
    public decimal OpeningFreeQty { get; set; }
    public decimal ReceivedFreeQty { get; set; }
    public decimal DespatchedFreeQty { get; set; }
    public decimal ClosingFreeQty { get; set; }

    [NotMapped]
    public string? RetailPrimaryUnitName { get; set; }

    [NotMapped]
    public string? RetailSecondaryUnitName { get; set; }

    /// <summary>
    /// Each read calls Split again, so reading both the primary and the secondary figure performs
    /// two separate splits of the same ClosingQty.
    /// </summary>
    [NotMapped]
    public decimal RetailPrimaryStockQty =>
        RetailUnitStockCalculator.Split(ClosingQty, RetailSecondaryConversion).PrimaryQty;

    [NotMapped]
    public decimal RetailSecondaryStockQty =>
        RetailUnitStockCalculator.Split(ClosingQty, RetailSecondaryConversion).SecondaryQty;

    [NotMapped]
    public decimal AvailableQty
    {
        get
        {
            // A batch on hold offers nothing, whatever HoldQty holds.
            if (IsOnHold)
            {
                return 0;
            }

            // Otherwise the held quantity is subtracted and floored at zero: ClosingQty 10 with
            // HoldQty 4 gives 6, while HoldQty 12 gives 0 rather than -2.
            return Math.Max(0, ClosingQty - HoldQty);
        }
    }

    [NotMapped]
    public decimal RetailSecondaryConversion { get; set; } = 1m;

    [NotMapped]
    public decimal SecondaryUnitStockQty =>
        RetailUnitStockCalculator.TotalSecondaryUnits(ClosingQty, RetailSecondaryConversion);

    [NotMapped]
    public string RetailStockDisplay =>
        RetailUnitStockCalculator.Split(ClosingQty, RetailSecondaryConversion)
            .Format(RetailPrimaryUnitName, RetailSecondaryUnitName);

    /// <summary>
    /// StockType is a free string that defaults to Primary.
    /// </summary>
    public string StockType { get; set; } = "Primary";

    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual Product? Product { get; set; }
}
