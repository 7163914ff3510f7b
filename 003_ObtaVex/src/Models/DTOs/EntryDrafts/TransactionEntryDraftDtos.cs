/*
 * Typed shapes stored inside a draft envelope's Payload for a purchase invoice entry. Header dates
 * are kept as text (InvoiceDateText, DueDateText and so on), so no date conversion happens here.
 * Levy and adjustment lines reuse the DTOs from the parent namespace.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Models.DTOs.EntryDrafts;

/// <summary>
/// One draft item line. It carries scheme fields found on both PurchaseInvoiceItemDto and
/// SalesInvoiceItemDto plus GivenSchemeSaleQty and GivenSchemeFreeQty. It has no fields for the
/// purchase-rate values those DTOs carry, so a draft cannot hold them.
/// </summary>
public class TransactionEntryDraftItemLine
{
    public int SerialNo { get; set; }
    public int ProductId { get; set; }
    public string? Pack { get; set; }
    public string? Unit { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public bool IsReplacement { get; set; }
    public decimal Rate { get; set; }
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    public decimal GSTRate { get; set; }
    public decimal Mrp { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal SchemeQty { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public decimal GivenSchemeSaleQty { get; set; }
    public decimal GivenSchemeFreeQty { get; set; }
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal ClaimFreeQty { get; set; }
    public decimal SchemeDespatchFreeQty { get; set; }
    /// <summary>
    /// Defaults to 1, matching the item DTOs.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    public int? SourceItemId { get; set; }
    public int? SourceDocumentId { get; set; }
    public string? SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }
}

/// <summary>
/// The whole purchase entry screen state for a draft. DocumentId and IsEditMode also exist on the
/// envelope, and nothing here keeps the two copies equal.
/// </summary>
public class PurchaseInvoiceEntryDraftPayload
{
    public int DocumentId { get; set; }
    public bool IsEditMode { get; set; }
    public string? InvoiceNoText { get; set; }
    public string? InvoiceDateText { get; set; }
    public int? PartyId { get; set; }
    public string? PartyDisplayName { get; set; }
    public int? SeriesId { get; set; }
    public string? PartyBillNo { get; set; }
    public string? PartyBillDateText { get; set; }
    public string? DueDateText { get; set; }
    /// <summary>
    /// Without a value, BillType holds the enum member whose value is 0, unlike PurchaseInvoiceDto,
    /// which defaults to Credit.
    /// </summary>
    public BillType BillType { get; set; }
    public string? OrderNo { get; set; }
    public string? OrderDateText { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public List<TransactionEntryDraftItemLine> Items { get; set; } = [];
    public List<DocumentLevyLineDto> LevyLines { get; set; } = [];
    public List<PurchaseInvoiceCreditAdjustmentDto> CreditAdjustments { get; set; } = [];
    public List<PurchaseInvoiceDebitAdjustmentDto> DebitAdjustments { get; set; } = [];
}
