/*
 * Carries one sales or purchase document as plain, read-only data for printing: BillPrintData sits
 * at the root and holds firm, party, ship-to, patient, header, line, tax, levy, total and
 * compliance sections. Every property is init-only, so a mapper fills the whole tree in one object
 * initializer and renderers only read it. Section objects and collections start out as empty
 * instances, so a renderer can read nested values without null checks on the sections themselves.
 * Only the per-line GST split percentages and the tax summary's total tax are computed; every
 * other value is stored exactly as the mapper supplied it.
 */
using System.Collections.Generic;
using System;

namespace ObtaVex.Printing.Contracts;

/// <summary>
/// Renderer-agnostic projection of ObtaVex sales/purchase documents.
/// Existing services can map their DTOs into this stable contract without the
/// printer depending on the backend business layer.
/// </summary>
public sealed class BillPrintData
{
    /// <summary>
    /// The only required member: the object can't be created without choosing a document type,
    /// while every other section may stay at its default.
    /// </summary>
    public required PrintDocumentType DocumentType { get; init; }
    /// <summary>
    /// Defaults to the manifest's current data contract version, so a mapper that leaves it unset
    /// stamps the data with the version known to this build.
    /// </summary>
    public int DataContractVersion { get; init; } = PrintTemplateManifest.CurrentDataContractVersion;
    /// <summary>
    /// Wholesale is assumed unless the mapper sets another trade mode.
    /// </summary>
    public PrintTradeMode TradeMode { get; init; } = PrintTradeMode.Wholesale;
    /// <summary>
    /// The sections from here to Compliance start as empty objects, so a bill with no ship-to or
    /// patient prints blanks rather than failing on a null section.
    /// </summary>
    public FirmPrintData Firm { get; init; } = new();
    public PartyPrintData Party { get; init; } = new();
    public PartyPrintData ShipTo { get; init; } = new();
    public PatientPrintData Patient { get; init; } = new();
    public DocumentHeaderPrintData Document { get; init; } = new();
    /// <summary>
    /// Starts as an empty list, so a document with no lines renders an empty item grid.
    /// </summary>
    public IReadOnlyList<BillLinePrintData> Lines { get; init; } = [];
    public IReadOnlyList<TaxSummaryPrintData> Taxes { get; init; } = [];
    public IReadOnlyList<NamedAmountPrintData> Levies { get; init; } = [];
    public BillTotalsPrintData Totals { get; init; } = new();
    public CompliancePrintData Compliance { get; init; } = new();
    /// <summary>
    /// Starts empty, and its keys use the dictionary's default case-sensitive comparison, so "Note"
    /// and "note" are different fields.
    /// </summary>
    public IReadOnlyDictionary<string, string> AdditionalFields { get; init; } =
        new Dictionary<string, string>();
}

public sealed class FirmPrintData
{
    public string? Name { get; init; }
    public string? Address { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? PinCode { get; init; }
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? Gstin { get; init; }
    public string? Pan { get; init; }
    public string? DrugLicense1 { get; init; }
    public string? DrugLicense2 { get; init; }
    public string? Fssai { get; init; }
    public string? BankName { get; init; }
    public string? BankAccount { get; init; }
    public string? Ifsc { get; init; }
    /// <summary>
    /// Raw image bytes; the field catalog lists this as the only image-typed field.
    /// </summary>
    public byte[]? Logo { get; init; }
}

public sealed class PartyPrintData
{
    public int Id { get; init; }
    public string? Code { get; init; }
    public string? Name { get; init; }
    public string? Address { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? PinCode { get; init; }
    public string? Gstin { get; init; }
    public string? DrugLicense { get; init; }
    public string? Mobile { get; init; }
    public string? Email { get; init; }
    public string? Area { get; init; }
    public string? Route { get; init; }
}

public sealed class PatientPrintData
{
    public string? Code { get; init; }
    public string? Name { get; init; }
    public string? Mobile { get; init; }
    public string? Place { get; init; }
    public string? Doctor { get; init; }
}

public sealed class DocumentHeaderPrintData
{
    public string? Title { get; init; }
    public string? Number { get; init; }
    /// <summary>
    /// Not nullable, so a header built without a date carries DateTime.MinValue rather than an
    /// absent value.
    /// </summary>
    public DateTime Date { get; init; }
    public DateTime? DueDate { get; init; }
    public string? ReferenceNumber { get; init; }
    public DateTime? ReferenceDate { get; init; }
    public string? OrderNumber { get; init; }
    public string? ChallanNumber { get; init; }
    public string? PaymentMode { get; init; }
    public int? CreditDays { get; init; }
    public string? Transport { get; init; }
    public string? VehicleNumber { get; init; }
    public string? PlaceOfSupply { get; init; }
    public bool ReverseCharge { get; init; }
}

public sealed class BillLinePrintData
{
    public int SerialNumber { get; init; }
    public int ProductId { get; init; }
    public string? ProductName { get; init; }
    public string? ProductCode { get; init; }
    /// <summary>Exact PTR captured on the saved bill line; null means price list/product fallback.</summary>
    public decimal? Ptr { get; init; }
    /// <summary>Exact saved per-unit GST-inclusive rate used by GST-as-rate display templates.</summary>
    public decimal RateIncludingTax { get; init; }
    public string? Pack { get; init; }
    public string? Company { get; init; }
    public string? Hsn { get; init; }
    public string? Batch { get; init; }
    /// <summary>
    /// Kept as text, so any expiry format the source supplies prints unchanged.
    /// </summary>
    public string? Expiry { get; init; }
    public decimal Quantity { get; init; }
    public decimal FreeQuantity { get; init; }
    public string? Unit { get; init; }
    public decimal Mrp { get; init; }
    public decimal Rate { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal DiscountAmount { get; init; }
    public decimal TaxableAmount { get; init; }
    public decimal GstPercent { get; init; }
    public decimal GstAmount { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Igst { get; init; }
    /// <summary>
    /// CGST and SGST each take half the line's GST rate, but only when that component has an
    /// amount: with GstPercent 12 and Cgst 30 this gives 6, and with Cgst 0 it gives 0.
    /// </summary>
    public decimal CgstPercent => Cgst == 0 ? 0 : GstPercent / 2;
    public decimal SgstPercent => Sgst == 0 ? 0 : GstPercent / 2;
    /// <summary>
    /// IGST takes the full rate when it has an amount, so an interstate line at 18% shows 18 here
    /// and 0 for the CGST and SGST percentages.
    /// </summary>
    public decimal IgstPercent => Igst == 0 ? 0 : GstPercent;
    public decimal Amount { get; init; }
    public string? Scheme { get; init; }
}

public sealed class TaxSummaryPrintData
{
    public decimal GstPercent { get; init; }
    public decimal TaxableAmount { get; init; }
    public decimal GstAmount { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Igst { get; init; }
    /// <summary>
    /// Adds the components first and falls back to GstAmount only when their sum is zero: Cgst 9 +
    /// Sgst 9 gives 18, while all components at 0 with GstAmount 18 also gives 18.
    /// </summary>
    public decimal TotalTax => Cgst + Sgst + Igst == 0 ? GstAmount : Cgst + Sgst + Igst;
}

public sealed class NamedAmountPrintData
{
    /// <summary>
    /// Starts as an empty string rather than null, so a levy without a name prints blank.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public decimal Amount { get; init; }
}

public sealed class BillTotalsPrintData
{
    public decimal Gross { get; init; }
    public decimal Discount { get; init; }
    public decimal Taxable { get; init; }
    public decimal Gst { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Igst { get; init; }
    public decimal RoundOff { get; init; }
    public decimal Adjustments { get; init; }
    public decimal Net { get; init; }
    public string? AmountInWords { get; init; }
    public string? TaxSummaryText { get; init; }
}

public sealed class CompliancePrintData
{
    public string? Irn { get; init; }
    public string? AckNumber { get; init; }
    public DateTime? AckDate { get; init; }
    public string? SignedQr { get; init; }
    public string? EWayBillNumber { get; init; }
    public DateTime? EWayBillDate { get; init; }
    public DateTime? EWayBillValidUntil { get; init; }
}
