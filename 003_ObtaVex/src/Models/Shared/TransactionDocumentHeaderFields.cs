/*
 * Defines an abstract base that gives the transaction document tables one shared set of header
 * columns. These cover salesman and transport, party bill references, footer amounts, print and
 * modify counters, audit users, ship-to details, and e-invoice and e-way bill data. MaxLength
 * attributes cap the string columns. The e-way bill settings have non-null defaults: transaction
 * type 1, sub-supply type "1", transport mode "1" and vehicle type "R". The class has no behaviour
 * and computes nothing.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models.Shared;

/// <summary>
/// Header columns shared by the transaction document tables.
/// </summary>
public abstract class TransactionDocumentHeaderFields : IDocumentUserAudit
{
    /// <summary>
    /// SalesmanId and TransportId are nullable, so a document can have neither. The Transport text
    /// is stored separately from TransportId.
    /// </summary>
    public int? SalesmanId { get; set; }
    public int? TransportId { get; set; }
    [MaxLength(100)] public string? Transport { get; set; }
    [MaxLength(200)] public string? DispatchThrough { get; set; }

    [MaxLength(100)] public string? OrderedBy { get; set; }
    [MaxLength(50)] public string? PartyBillNo { get; set; }
    public DateTime? PartyBillDate { get; set; }
    public DateTime? DueDate { get; set; }
    [MaxLength(50)] public string? LegacyCode { get; set; }
    [MaxLength(500)] public string? Remark1 { get; set; }
    [MaxLength(500)] public string? Remark2 { get; set; }

    /// <summary>
    /// These footer amounts start at 0. Nothing here derives them from the lines.
    /// </summary>
    public decimal RoundingAmount { get; set; }
    public decimal FooterDiscount { get; set; }
    public decimal OtherCharges { get; set; }
    public decimal OtherChargesGst { get; set; }
    public decimal TcsTds { get; set; }
    public decimal Adjustment { get; set; }

    public bool IsInterState { get; set; }
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// Both counters start at 0, and no code here increments them.
    /// </summary>
    public int PrintCount { get; set; }
    public int ModifyCount { get; set; }

    public int? CreatedByUserId { get; set; }
    [MaxLength(50)] public string? CreatedByUsername { get; set; }
    public int? LastModifiedByUserId { get; set; }
    [MaxLength(50)] public string? LastModifiedByUsername { get; set; }

    /// <summary>
    /// Defaults to Credit.
    /// </summary>
    public BillType BillType { get; set; } = BillType.Credit;
    /// <summary>
    /// Stored as a value, not counted from any collection here, so it matches the lines only if the
    /// writer keeps it in step.
    /// </summary>
    public int ItemCount { get; set; }

    // Ship-To (Consignee) details.
    public int? ShipToPartyId { get; set; }
    [MaxLength(200)] public string? ShipToName { get; set; }
    [MaxLength(500)] public string? ShipToAddress { get; set; }
    [MaxLength(15)] public string? ShipToGstin { get; set; }
    [MaxLength(100)] public string? ShipToPlace { get; set; }

    // ── E-Invoice (GST IRP) ───────────────────────────────────────────
    [MaxLength(64)] public string? Irn { get; set; }
    [MaxLength(64)] public string? AckNo { get; set; }
    public DateTime? AckDate { get; set; }

    // ── E-Way Bill ─────────────────────────────────────────────────────
    [MaxLength(32)] public string? EwayBillNo { get; set; }
    public DateTime? EwayBillDate { get; set; }
    public DateTime? EwayValidUpto { get; set; }

    /// <summary>
    /// Free text of up to 30 characters, not an enum, so any status string is accepted.
    /// </summary>
    [MaxLength(30)] public string? EInvoiceStatus { get; set; }
    [MaxLength(30)] public string? EwayBillStatus { get; set; }

    /// <summary>Full signed QR <c>SignedQRCode</c> string returned by the GSP.</summary>
    public string? EInvoiceSignedQr { get; set; }
    /// <summary>Full signed <c>SignedInvoice</c> JWT returned by the GSP.</summary>
    public string? EInvoiceSignedInvoice { get; set; }

    /// <summary>
    /// Up to 500 characters. It is not tied to EInvoiceStatus by any code here.
    /// </summary>
    [MaxLength(500)] public string? EInvoiceCancelReason { get; set; }

    [MaxLength(20)] public string? EwaySubSupplyDescription { get; set; }

    /// <summary>
    /// Stored as an int with a default of 1, while the sub-supply type and transport mode below are
    /// stored as strings whose default is "1".
    /// </summary>
    public int EwayTransactionType { get; set; } = 1;
    /// <summary>
    /// At most two characters, so two-digit codes fit.
    /// </summary>
    [MaxLength(2)] public string EwaySubSupplyType { get; set; } = "1";
    /// <summary>
    /// 1 = Road, 2 = Rail, 3 = Air, 4 = Ship.
    /// </summary>
    [MaxLength(1)] public string EwayTransportMode { get; set; } = "1";
    [MaxLength(15)] public string? EwayTransporterId { get; set; }
    [MaxLength(100)] public string? EwayTransporterName { get; set; }

    /// <summary>
    /// Defaults to 0 km until set.
    /// </summary>
    public int EwayDistanceKm { get; set; }
    // Vehicle type R = Regular, O = ODC.
    [MaxLength(1)] public string EwayVehicleType { get; set; } = "R";
    /// <summary>
    /// Both the document number and the vehicle number are limited to 15 characters.
    /// </summary>
    [MaxLength(15)] public string? EwayTransportDocumentNo { get; set; }
    public DateTime? EwayTransportDocumentDate { get; set; }
    [MaxLength(15)] public string? EwayVehicleNo { get; set; }

    // Optional Ship-To overrides for the e-way bill.
    [MaxLength(15)] public string? EwayShipToGstin { get; set; }
    /// <summary>
    /// These overrides are optional. The pincode and state code are numbers, so a leading zero is
    /// not kept.
    /// </summary>
    [MaxLength(100)] public string? EwayShipToTradeName { get; set; }
    [MaxLength(120)] public string? EwayShipToAddress1 { get; set; }
    [MaxLength(120)] public string? EwayShipToAddress2 { get; set; }
    [MaxLength(50)] public string? EwayShipToPlace { get; set; }
    public int? EwayShipToPincode { get; set; }
    public int? EwayShipToStateCode { get; set; }

    /// <summary>
    /// Holds only one message of up to 500 characters, so each new error replaces the previous one.
    /// </summary>
    [MaxLength(500)] public string? EwayLastError { get; set; }
}
