/*
 * Sales and purchase challans travel as plain request objects, each a header with a list of line
 * items. None of these classes holds logic or checks its values, so every rule about quantities,
 * discounts and schemes is applied by whatever code reads them. The sales header and line carry
 * more fields than the purchase ones: salesman, transport, bill type, due date and ship-to details
 * on the header, and Ptr, claim free quantity and despatch free quantity on the line.
 */
namespace ObtaVex.Models.DTOs;

public class SalesChallanDto
{
    /// <summary>
    /// Nullable, unlike PartyId, so an unset id shows up as null instead of defaulting to 0.
    /// </summary>
    public int? Id { get; set; }
    public string ChallanNo { get; set; }
    /// <summary>
    /// Set to local DateTime.Now when the object is constructed, not when it is saved. A
    /// deserialized object keeps this value only if the payload has no date.
    /// </summary>
    public DateTime ChallanDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? SalesmanId { get; set; }
    public int? DocumentSeriesId { get; set; }
    public string Transport { get; set; }
    public string DispatchThrough { get; set; }
    /// <summary>
    /// Defaults to Credit when the caller never sets it.
    /// </summary>
    public BillType BillType { get; set; } = BillType.Credit;
    public DateTime? DueDate { get; set; }
    public string Remarks { get; set; }
    public int? ShipToPartyId { get; set; }
    public string ShipToName { get; set; }
    public string ShipToAddress { get; set; }
    public string ShipToGstin { get; set; }
    public string ShipToPlace { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add lines without a null check. Nothing here rejects
    /// a challan with no items.
    /// </summary>
    public List<SalesChallanItemDto> Items { get; set; } = new();
}

public class SalesChallanItemDto
{
    public int ProductId { get; set; }
    public string BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// The four discounts are kept as separate values. How they combine into a net rate is left to
    /// the code that reads them.
    /// </summary>
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    public decimal GSTRate { get; set; }
    public decimal Mrp { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal Ptr { get; set; }
    /// <summary>
    /// Defaults to 1 rather than the decimal default of 0, so a line that never sets it carries a
    /// factor of one.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    public decimal SchemeQty { get; set; }
    public decimal SchemeFreeQty { get; set; }

    // Scheme-claim evidence.
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal ClaimFreeQty { get; set; }

    public decimal SchemeDespatchFreeQty { get; set; }
}

public class PurchaseChallanDto
{
    /// <summary>
    /// Holds a subset of the sales header. It has no salesman, transport, bill type, due date or
    /// ship-to fields.
    /// </summary>
    public int? Id { get; set; }
    public string ChallanNo { get; set; }
    public DateTime ChallanDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? DocumentSeriesId { get; set; }
    public string Remarks { get; set; }
    public List<PurchaseChallanItemDto> Items { get; set; } = new();
}

/// <summary>
/// Matches the sales line except that it has no Ptr, ClaimFreeQty or SchemeDespatchFreeQty.
/// </summary>
public class PurchaseChallanItemDto
{
    public int ProductId { get; set; }
    public string BatchNo { get; set; }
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
    public decimal PurchaseRate { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;

    // Scheme fields for inward challans.
    public decimal SchemeQty { get; set; }
    public decimal SchemeFreeQty { get; set; }

    // Scheme-claim evidence.
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
}
