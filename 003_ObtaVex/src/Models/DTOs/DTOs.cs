/*
 * Defines plain mutable data carriers for purchase and sales invoices, returns, receipts and
 * payments, journals, stock moves and scheme claims, plus the envelope and JSON settings used for
 * saved entry drafts. Apart from default values, the only logic is the envelope's payload
 * deserializer. Document DTOs link to their children through lists that start empty, so callers
 * can add lines without a null check. A draft envelope keeps its payload as a raw JsonElement, and
 * DeserializePayload reads it with the shared TransactionEntryDraftJson.Options. Payloads must
 * therefore be written with those same options, or their camelCase property names will not line
 * up.
 */
using System.Text.Json;
using ObtaVex.Models.Enums;

namespace ObtaVex.Models.DTOs;

/// <summary>
/// One credit note applied against a purchase invoice: the note's id, number and date, plus the
/// amount taken from it. PurchaseInvoiceDto.CreditAdjustments holds a list of these.
/// </summary>
public class PurchaseInvoiceCreditAdjustmentDto
{
    public int CreditNoteId { get; set; }
    public string CreditNoteNo { get; set; } = string.Empty;
    public DateTime CreditNoteDate { get; set; }
    public decimal AdjustedAmount { get; set; }
}

/// <summary>
/// Debit-note counterpart of the credit adjustment, with the same shape. It is collected in
/// PurchaseInvoiceDto.DebitAdjustments.
/// </summary>
public class PurchaseInvoiceDebitAdjustmentDto
{
    public int DebitNoteId { get; set; }
    public string DebitNoteNo { get; set; } = string.Empty;
    public DateTime DebitNoteDate { get; set; }
    public decimal AdjustedAmount { get; set; }
}

/// <summary>
/// Settles a purchase return challan against a supplier credit note. PurchaseInvoiceId is nullable,
/// so a settlement can be recorded without naming an invoice. Lists of these sit in
/// PurchaseInvoiceDto.ChallanClaimSettlements.
/// </summary>
public class PurchaseReturnChallanSettlementDto
{
    public int PurchaseReturnChallanId { get; set; }
    public int? PurchaseInvoiceId { get; set; }
    public string SupplierCreditNoteNo { get; set; } = string.Empty;
    public DateTime SupplierCreditNoteDate { get; set; }
    public decimal SettledAmount { get; set; }
    public bool CloseRemainingAsSettled { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Settles a scheme claim by amount, with an optional purchase invoice id. Lists of these are
/// carried in PurchaseInvoiceDto.SchemeClaimSettlements.
/// </summary>
public class SchemeClaimSettlementDto
{
    public int SchemeClaimId { get; set; }
    public int? PurchaseInvoiceId { get; set; }
    public decimal SettledAmount { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Header of a scheme claim covering a FromDate..ToDate range for one company division, with its
/// lines in Items. Id and ClaimNo are nullable and start unset.
/// </summary>
public class SchemeClaimDto
{
    public int? Id { get; set; }
    public string? ClaimNo { get; set; }
    /// <summary>
    /// DateTime.Today has no time part, unlike the DateTime.Now defaults elsewhere in this file.
    /// Each new instance reads the clock when constructed, so an object built at 15:30 gets a
    /// ClaimDate of 00:00 that day.
    /// </summary>
    public DateTime ClaimDate { get; set; } = DateTime.Today;
    public int CompanyDivisionId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// A claim built without setting RateBasis uses RateType.PurchaseRate.
    /// </summary>
    public RateType RateBasis { get; set; } = RateType.PurchaseRate;
    public int? DocumentSeriesId { get; set; }
    public string? Remarks { get; set; }
    public List<SchemeClaimItemDto> Items { get; set; } = [];
}

/// <summary>
/// One claimed sales line. It points back to its source by both invoice line id and invoice id, and
/// also carries copies of party, invoice, product, pack and batch text beside those ids.
/// </summary>
public class SchemeClaimItemDto
{
    public int SourceSalesInvoiceItemId { get; set; }
    public int SourceSalesInvoiceId { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Pack { get; set; } = string.Empty;
    public string? BatchNo { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal ClaimFreeQty { get; set; }
    public decimal Mrp { get; set; }
    public decimal Pts { get; set; }
    public decimal Ptr { get; set; }
    public decimal ClaimAmount { get; set; }
}

/// <summary>
/// Sales line input, with four discounts, four sale rates and three purchase-rate fields. It also
/// has optional links to a source document and challan, plus scheme fields.
/// </summary>
public class SalesInvoiceItemDto
{
    public int ProductId { get; set; }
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
    public decimal PurchaseRate { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal Ptr { get; set; }
    /// <summary>
    /// Defaults to 1, not 0, so a line built without setting it has a factor of one.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;
    /// <summary>
    /// These source links are nullable and stay null unless a caller sets them.
    /// </summary>
    public int? SourceItemId { get; set; }
    public string? SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }
    public int? SourceDocumentId { get; set; }
    public bool IsReturnLine { get; set; }
    public decimal SchemeQty { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal ClaimFreeQty { get; set; }
    public decimal SchemeDespatchFreeQty { get; set; }
}

/// <summary>
/// Purchase invoice input. Besides its item and levy lines, it holds five lists of adjustments and
/// settlements, all starting empty.
/// </summary>
public class PurchaseInvoiceDto
{
    public int? Id { get; set; }
    public string? InvoiceNo { get; set; }
    /// <summary>
    /// DateTime.Now keeps the time of day. An invoice created at 15:30 carries that time in
    /// InvoiceDate unless the caller overwrites it.
    /// </summary>
    public DateTime InvoiceDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? DocumentSeriesId { get; set; }
    public string? PartyBillNo { get; set; }
    public DateTime? PartyBillDate { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// Unless set, BillType is Credit rather than the enum's zero value.
    /// </summary>
    public BillType BillType { get; set; } = BillType.Credit;
    public string? OrderNo { get; set; }
    public DateTime? OrderDate { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public DocumentType? SourceDocumentType { get; set; }
    /// <summary>
    /// Bare ids. Which document kind they refer to is held separately in the nullable
    /// SourceDocumentType.
    /// </summary>
    public List<int> SourceDocumentIds { get; set; } = [];
    public List<PurchaseInvoiceItemDto> Items { get; set; } = [];
    public List<DocumentLevyLineDto> LevyLines { get; set; } = [];
    public List<PurchaseInvoiceCreditAdjustmentDto> CreditAdjustments { get; set; } = [];
    public List<PurchaseReturnChallanSettlementDto> ChallanClaimSettlements { get; set; } = [];
    public List<SchemeClaimSettlementDto> SchemeClaimSettlements { get; set; } = [];
    /// <summary>
    /// new() yields the same empty list as the [] initializers above.
    /// </summary>
    public List<PurchaseInvoiceDebitAdjustmentDto> DebitAdjustments { get; set; } = new();
    public decimal FooterDiscount { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal OtherChargesGst { get; set; }
    public decimal TcsTds { get; set; }
    public decimal Adjustment { get; set; }
}

public class PurchaseInvoiceItemDto
{
    public int ProductId { get; set; }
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
    public decimal PurchaseRate { get; set; }
    public decimal EffectivePurchaseRate { get; set; }
    public decimal NetPurchaseRate { get; set; }
    public decimal SaleRate1 { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;
    public decimal SchemeQty { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public int? SourceItemId { get; set; }
    public string? SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }
    public int? SourceDocumentId { get; set; }
}

/// <summary>
/// Sales return input. Retail patient and doctor can be given both as ids and as free-text fields.
/// Footer amounts, rounding and net amount come in already filled rather than being worked out
/// here.
/// </summary>
public class SalesReturnDto
{
    public int? Id { get; set; }
    public DateTime NoteDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? LinkedSalesInvoiceId { get; set; }
    public int? DocumentSeriesId { get; set; }
    public bool IsRetailSale { get; set; }
    public int? RetailPatientId { get; set; }
    public int? RetailDoctorId { get; set; }
    public string? PatientCode { get; set; }
    public string? PatientName { get; set; }
    public string? PatientMobile { get; set; }
    public string? PatientEmail { get; set; }
    public string? PatientPlace { get; set; }
    public string? DoctorName { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// True unless a caller clears it.
    /// </summary>
    public bool TaxApplicable { get; set; } = true;
    public decimal FooterDiscount { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal OtherChargesGst { get; set; }
    public decimal TcsTds { get; set; }
    public decimal Adjustment { get; set; }
    public decimal RoundingAmount { get; set; }
    public decimal NetAmount { get; set; }
    public DocumentType? SourceDocumentType { get; set; }
    public List<SalesReturnItemDto> Items { get; set; } = [];
    public List<RetailPaymentLineDto> PaymentLines { get; set; } = [];
    public List<int> SourceDocumentIds { get; set; } = [];
}

/// <summary>
/// Expiry exists both as a string and as a nullable DateTime. Nothing in this class keeps the two
/// in step.
/// </summary>
public class SalesReturnItemDto
{
    public int ProductId { get; set; }
    public string? BatchNo { get; set; }
    public string? Expiry { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Rate { get; set; }
    public decimal Disc1 { get; set; }
    public decimal Disc2 { get; set; }
    public decimal Disc3 { get; set; }
    public decimal Disc4 { get; set; }
    public decimal SchemeSaleQty { get; set; }
    public decimal SchemeFreeQty { get; set; }
    public int SchemeApplicationMode { get; set; }
    public bool IsSchemeClaim { get; set; }
    public decimal SchemeDiscountAmount { get; set; }
    public decimal SchemeDespatchFreeQty { get; set; }
    public decimal ClaimFreeQty { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal GSTRate { get; set; }
    /// <summary>
    /// Without a value set, ReturnDisposition holds the enum member whose value is 0.
    /// </summary>
    public SalesReturnDisposition ReturnDisposition { get; set; }
    public int? SourceSalesInvoiceId { get; set; }
    public int? SourceSalesInvoiceItemId { get; set; }
    public int? SourceItemId { get; set; }
    public string? SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }
    public int? SourceDocumentId { get; set; }
    public decimal Mrp { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;
}

/// <summary>
/// Purchase return input, optionally linked to one purchase invoice and to a typed list of source
/// documents.
/// </summary>
public class PurchaseReturnDto
{
    public int? Id { get; set; }
    public DateTime NoteDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public int? DocumentSeriesId { get; set; }
    public int? LinkedPurchaseInvoiceId { get; set; }
    public DocumentType? SourceDocumentType { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool TaxApplicable { get; set; } = true;
    public List<PurchaseReturnItemDto> Items { get; set; } = [];
    public List<int> SourceDocumentIds { get; set; } = [];
}

/// <summary>
/// A returned line can name its origin through SourceDisposition and two nullable pool-entry ids.
/// Neither id is required by this class.
/// </summary>
public class PurchaseReturnItemDto
{
    public int ProductId { get; set; }
    public string? BatchNo { get; set; }
    public string? Expiry { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Rate { get; set; }
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal Discount3 { get; set; }
    public decimal Discount4 { get; set; }
    public decimal GSTRate { get; set; }
    public PurchaseReturnSourceDisposition SourceDisposition { get; set; }
    public int? SourceSupplierPoolEntryId { get; set; }
    public int? SourceSelfExpiryPoolEntryId { get; set; }
    public int? SourceItemId { get; set; }
    public int? SourceDocumentId { get; set; }
    public string? SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }
    public decimal ConversionFactor { get; set; } = 1m;
}

/// <summary>
/// Receipt voucher input. Amount and DiscountAllowed are separate from CashBankAmount and
/// ShortExcessAmount, and bill-wise splits go in BillAllocations.
/// </summary>
public class ReceiptDto
{
    public int? Id { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime VoucherDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public decimal Amount { get; set; }
    public decimal DiscountAllowed { get; set; }
    public string? Narration { get; set; }
    public string? PartyNarration { get; set; }
    public string? CashBankNarration { get; set; }
    public PaymentMode Mode { get; set; }
    public string? ManualVoucherNo { get; set; }
    public string? ChequeNo { get; set; }
    public int? BankPartyId { get; set; }
    public string? PartyBankName { get; set; }
    public decimal CashBankAmount { get; set; }
    public decimal ShortExcessAmount { get; set; }
    public int? ShortExcessPartyId { get; set; }
    public int? SalesmanId { get; set; }
    public int? ChequeInstrumentId { get; set; }
    public List<BillAllocationDto> BillAllocations { get; set; } = [];
}

/// <summary>
/// Groups several receipts. The series, salesman and common narration sit at batch level while each
/// ReceiptDto keeps its own fields, and nothing here merges the two.
/// </summary>
public class MultiReceiptBatchDto
{
    public int? DocumentSeriesId { get; set; }
    public int? SalesmanId { get; set; }
    public string? CommonNarration { get; set; }
    public List<ReceiptDto> Lines { get; set; } = [];
}

/// <summary>
/// Payment voucher input that mirrors ReceiptDto field for field, except that DiscountReceived
/// replaces DiscountAllowed.
/// </summary>
public class PaymentDto
{
    public int? Id { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime VoucherDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public decimal Amount { get; set; }
    public decimal DiscountReceived { get; set; }
    public string? Narration { get; set; }
    public string? PartyNarration { get; set; }
    public string? CashBankNarration { get; set; }
    public PaymentMode Mode { get; set; }
    public string? ManualVoucherNo { get; set; }
    public string? ChequeNo { get; set; }
    public int? BankPartyId { get; set; }
    public string? PartyBankName { get; set; }
    public decimal CashBankAmount { get; set; }
    public decimal ShortExcessAmount { get; set; }
    public int? ShortExcessPartyId { get; set; }
    public int? SalesmanId { get; set; }
    public int? ChequeInstrumentId { get; set; }
    public List<BillAllocationDto> BillAllocations { get; set; } = [];
}

/// <summary>
/// Batch wrapper for payments, shaped like MultiReceiptBatchDto.
/// </summary>
public class MultiPaymentBatchDto
{
    public int? DocumentSeriesId { get; set; }
    public int? SalesmanId { get; set; }
    public string? CommonNarration { get; set; }
    public List<PaymentDto> Lines { get; set; } = [];
}

/// <summary>
/// Identifies the target bill by number and date, not by id. AllocatedAmount is the portion of the
/// voucher assigned to that bill.
/// </summary>
public class BillAllocationDto
{
    public string BillNumber { get; set; } = string.Empty;
    public DateTime BillDate { get; set; }
    public decimal AllocatedAmount { get; set; }
}

/// <summary>
/// Journal voucher made of free debit and credit lines.
/// </summary>
public class JournalDto
{
    public int? Id { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime VoucherDate { get; set; } = DateTime.Now;
    public string? Narration { get; set; }
    public List<JournalItemDto> Items { get; set; } = [];
}

/// <summary>
/// PartyId is nullable, and both DebitAmount and CreditAmount exist on every line. Nothing here
/// stops both from being non-zero.
/// </summary>
public class JournalItemDto
{
    public int? PartyId { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Narration { get; set; }
}

/// <summary>
/// Single-product stock change. DocumentType defaults to StockEntry and IsAddition to false, so the
/// direction must be set explicitly when an addition is meant.
/// </summary>
public class StockAdjustmentDto
{
    public int? DocumentSeriesId { get; set; }
    public DateTime EntryDate { get; set; } = DateTime.Now;
    public DocumentType DocumentType { get; set; } = DocumentType.StockEntry;
    public int ProductId { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public bool IsAddition { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Moves a quantity of one product between two batches. FromBatch and ToBatch start as empty
/// strings rather than null.
/// </summary>
public class StockTransferDto
{
    public DateTime TransferDate { get; set; } = DateTime.Now;
    public int ProductId { get; set; }
    public string FromBatch { get; set; } = string.Empty;
    public string ToBatch { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Short description of a draft, kept apart from its payload. NetTotal is nullable, so a missing
/// total is distinguishable from zero.
/// </summary>
public class TransactionEntryDraftSummary
{
    public string? PartyName { get; set; }
    public int ItemCount { get; set; }
    public decimal? NetTotal { get; set; }
    public string? FinancialYearLabel { get; set; }
}

/// <summary>
/// Wrapper saved for an unfinished entry screen. It records which screen, user and financial year
/// the draft belongs to, whether it was an edit of an existing document, and a summary, with the
/// screen's state held untyped in Payload.
/// </summary>
public class TransactionEntryDraftEnvelope
{
    /// <summary>
    /// A const is copied into compiled callers. New envelopes get 1 through the SchemaVersion
    /// initializer below.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string ScreenKey { get; set; } = string.Empty;
    public string ScreenTitle { get; set; } = string.Empty;
    public int FinancialYearId { get; set; }
    public string Username { get; set; } = string.Empty;
    public DateTime SavedAtUtc { get; set; }
    public bool IsEditMode { get; set; }
    public int DocumentId { get; set; }
    public TransactionEntryDraftSummary Summary { get; set; } = new();
    /// <summary>
    /// A JsonElement that was never assigned has ValueKind Undefined, which DeserializePayload
    /// treats as no payload.
    /// </summary>
    public JsonElement Payload { get; set; }

    /// <summary>
    /// Turns Payload into T using the shared options. It returns null when there is no payload,
    /// when the payload is JSON null, or when deserialization throws, so callers cannot tell these
    /// cases apart.
    /// </summary>
    public T? DeserializePayload<T>() where T : class
    {
        // Returning here avoids handing an undefined element to the serializer.
        if (Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(Payload, TransactionEntryDraftJson.Options);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// One shared options instance for writing and reading draft payloads.
/// </summary>
public static class TransactionEntryDraftJson
{
    /// <summary>
    /// CamelCase maps a property such as InvoiceNo to "invoiceNo". Once the instance has been used
    /// for serialization it is locked, and changing a property afterwards throws
    /// InvalidOperationException.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

/// <summary>
/// Date range choice for transaction lists. It starts on the Last10Days preset, and the custom
/// bounds are nullable.
/// </summary>
public class TransactionListDateFilterSettings
{
    public TransactionListDateFilterPreset Preset { get; set; } = TransactionListDateFilterPreset.Last10Days;
    public DateTime? CustomFrom { get; set; }
    public DateTime? CustomTo { get; set; }
}

/// <summary>
/// One flattened line for display. Alongside the usual quantity fields it has system, rack and
/// adjustment quantities, with all text fields defaulting to empty strings.
/// </summary>
public sealed class TransactionListLineDisplayRow
{
    public int LineNo { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public string ExpiryDisplay { get; set; } = string.Empty;

    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal SystemQty { get; set; }
    public decimal RackQty { get; set; }
    public decimal AdjustmentQty { get; set; }

    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
    public string SourceChallanNo { get; set; } = string.Empty;
}

/// <summary>
/// Settings for comparing financial years. Enum properties without an initializer take the member
/// with value 0, while MeasureMode is set explicitly to AmountOnly.
/// </summary>
public sealed class YearComparisonOptions
{
    public List<int> FinancialYearIds { get; set; } = new();
    public ComparisonPeriodMode PeriodMode { get; set; }
    public ComparisonBreakdown Breakdown { get; set; }
    public MonthwiseMeasureMode MeasureMode { get; set; } = MonthwiseMeasureMode.AmountOnly;
    public MonthwiseRowDimension RowDimension { get; set; }
    public bool IncludeProfit { get; set; }
    public ComparisonActivityFilter ActivityFilter { get; set; }
    public ComparisonOutstandingSide OutstandingSide { get; set; }
}
