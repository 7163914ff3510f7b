/*
 * Defines the plain data shapes in which a sales invoice is passed for saving: header fields plus
 * item, levy, retail payment and credit-adjustment lists. The classes hold no logic, only settable
 * properties with defaults.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Models.DTOs;

/// <summary>
/// Transfer object for saving a sales invoice.
/// </summary>
public class SalesInvoiceDto
{
    public decimal Adjustment { get; set; }
    /// <summary>
    /// Unless the caller sets them, a new DTO is a credit bill and InvoiceDate is the local time at
    /// construction.
    /// </summary>
    public BillType BillType { get; set; } = BillType.Credit;
    public DateTime? ChallanDate { get; set; }
    public string? ChallanNo { get; set; }
    /// <summary>
    /// Each list starts empty through a collection expression, so an unset list iterates as empty
    /// instead of being null.
    /// </summary>
    public List<SalesInvoiceCreditAdjustmentDto> CreditAdjustments { get; set; } = [];
    public string? DispatchThrough { get; set; }
    public string? DoctorName { get; set; }
    public int? DocumentSeriesId { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal FooterDiscount { get; set; }
    /// <summary>
    /// Id is nullable, so the same DTO shape can carry an invoice that has no stored id yet.
    /// </summary>
    public int? Id { get; set; }
    public DateTime InvoiceDate { get; set; } = DateTime.Now;
    public string? InvoiceNo { get; set; }
    public bool IsRetailSale { get; set; }
    public bool IsSpecialSale { get; set; }
    public List<SalesInvoiceItemDto> Items { get; set; } = [];
    public List<DocumentLevyLineDto> LevyLines { get; set; } = [];
    public DateTime? OrderDate { get; set; }
    public string? OrderNo { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal OtherChargesGst { get; set; }
    public int PartyId { get; set; }
    public string? PatientCode { get; set; }
    public string? PatientEmail { get; set; }
    public string? PatientMobile { get; set; }
    public string? PatientName { get; set; }
    public string? PatientPlace { get; set; }
    public List<RetailPaymentLineDto> PaymentLines { get; set; } = [];
    public string? Remarks { get; set; }
    public int? RetailDoctorId { get; set; }
    public int? RetailPatientId { get; set; }
    public int? SalesmanId { get; set; }
    public string? ShipToAddress { get; set; }
    public string? ShipToGstin { get; set; }
    public string? ShipToName { get; set; }
    public int? ShipToPartyId { get; set; }
    public string? ShipToPlace { get; set; }
    public List<int> SourceDocumentIds { get; set; } = [];
    public DocumentType? SourceDocumentType { get; set; }
    public decimal TcsTds { get; set; }
    public string? Transport { get; set; }
}

/// <summary>
/// A credit note adjusted against a sales invoice.
/// </summary>
public class SalesInvoiceCreditAdjustmentDto
{
    /// <summary>
    /// AdjustedAmount is how much of the credit note is set against this invoice, carried with the
    /// note's id, number and date.
    /// </summary>
    public decimal AdjustedAmount { get; set; }
    public DateTime CreditNoteDate { get; set; }
    public int CreditNoteId { get; set; }
    public string CreditNoteNo { get; set; } = string.Empty;
}

/// <summary>
/// One footer levy line (extra charge or deduction) entered on a document.
/// </summary>
public class DocumentLevyLineDto
{
    public decimal Amount { get; set; }
    /// <summary>
    /// The nullable rate, GST and sign fields let a line leave them unset, which keeps no value
    /// given apart from zero or false.
    /// </summary>
    public decimal? DefaultRate { get; set; }
    public decimal? GstAmountOverride { get; set; }
    public bool? GstApplicable { get; set; }
    public decimal? GstRate { get; set; }
    public string LevyCode { get; set; } = string.Empty;
    public int LevyTypeId { get; set; }
    public LevySign? Sign { get; set; }
}
