/*
 * Carries a sales return challan as a header with a reason, plus lines that record quantities,
 * rates, discounts, scheme evidence and what happens to the returned stock. The enums namespace is
 * imported for the disposition type on each line.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Models.DTOs;

public class SalesReturnChallanDto
{
    public int? Id { get; set; }
    public string ChallanNo { get; set; }
    public DateTime ChallanDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? SalesmanId { get; set; }
    public int? DocumentSeriesId { get; set; }
    /// <summary>
    /// Reason is kept apart from the free-text Remarks.
    /// </summary>
    public string Reason { get; set; }
    public string Remarks { get; set; }
    public List<SalesReturnChallanItemDto> Items { get; set; } = new();
}

public class SalesReturnChallanItemDto
{
    public int ProductId { get; set; }
    public string BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Rate { get; set; }
    /// <summary>
    /// Named Disc1 to Disc4, unlike Discount1 to Discount4 on the sales challan line, so copying
    /// between them by property name does not match these fields.
    /// </summary>
    public decimal Disc1 { get; set; }
    public decimal Disc2 { get; set; }
    public decimal Disc3 { get; set; }
    public decimal Disc4 { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;
    public decimal SchemeSaleQty { get; set; }
    public decimal SchemeFreeQty { get; set; }

    // Scheme-claim evidence.
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }

    public decimal SchemeDespatchFreeQty { get; set; }

    public decimal ClaimFreeQty { get; set; }
    public decimal GSTRate { get; set; }
    /// <summary>
    /// If it is not set, this holds the enum's zero value.
    /// </summary>
    public SalesReturnDisposition ReturnDisposition { get; set; }
    public decimal Mrp { get; set; }
}
