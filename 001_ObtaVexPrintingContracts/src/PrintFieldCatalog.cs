/*
 * Lists each bill value a print template can name by a dotted path, with a display name, a group
 * and a value type, and answers whether a given path belongs to that list. The paths follow the
 * property names of BillPrintData's sections, and the "Line." prefix stands for one entry of its
 * item list. The list is built once when the class is first used and is shared by every caller.
 * Some data members have no entry, including Party.Id, Line.ProductId, most ship-to fields, the
 * tax summary list, levies and the additional fields dictionary, so ContainsBillField rejects
 * those paths.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObtaVex.Printing.Contracts;

/// <summary>
/// One catalog entry: Path is the dotted address matched by ContainsBillField, Group gathers
/// entries under a heading such as "Firm" or "Items", and ValueType states how the value should be
/// treated (text, image, date, integer, decimal or boolean in this catalog). IsLineField is true
/// only for the "Line." entries, which take a different value for each bill line. No catalog entry
/// sets Description, so it stays null throughout.
/// </summary>
public sealed record PrintFieldDefinition(
    string Path,
    string DisplayName,
    string Group,
    PrintFieldValueType ValueType,
    bool IsLineField = false,
    string? Description = null);

/// <summary>
/// Holds the fixed set of bill fields in a static list and offers a case-insensitive lookup on
/// their paths.
/// </summary>
public static class PrintFieldCatalog
{
    /// <summary>
    /// Scans every entry in turn with an ordinal, case-insensitive comparison, so "firm.gstin" and
    /// "FIRM.GSTIN" both match "Firm.Gstin". Null or empty paths never equal a catalog path and
    /// return false. A partial path such as "Firm" also returns false, because only whole paths
    /// match and no entry is a bare section name.
    /// </summary>
    public static bool ContainsBillField(string path) =>
        BillFields.Any(field =>
            string.Equals(field.Path, path, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each entry's path matches a BillPrintData property, and the line entries include the
    /// computed CgstPercent, SgstPercent and IgstPercent. The ship-to group covers only name,
    /// address, city and GSTIN, and ShipTo.City is shown to users as "Ship-to place". List order is
    /// kept as written, with Totals.TaxSummaryText listed first in its group.
    /// </summary>
    private static IReadOnlyList<PrintFieldDefinition> BuildBillFields() =>
    [
        new("Firm.Name", "Firm name", "Firm", PrintFieldValueType.Text),
        new("Firm.Address", "Firm address", "Firm", PrintFieldValueType.Text),
        new("Firm.City", "Firm city", "Firm", PrintFieldValueType.Text),
        new("Firm.State", "Firm state", "Firm", PrintFieldValueType.Text),
        new("Firm.PinCode", "Firm PIN code", "Firm", PrintFieldValueType.Text),
        new("Firm.Phone", "Firm phone", "Firm", PrintFieldValueType.Text),
        new("Firm.Mobile", "Firm mobile", "Firm", PrintFieldValueType.Text),
        new("Firm.Email", "Firm email", "Firm", PrintFieldValueType.Text),
        new("Firm.Gstin", "Firm GSTIN", "Firm", PrintFieldValueType.Text),
        new("Firm.Pan", "Firm PAN", "Firm", PrintFieldValueType.Text),
        new("Firm.DrugLicense1", "Drug licence 1", "Firm", PrintFieldValueType.Text),
        new("Firm.DrugLicense2", "Drug licence 2", "Firm", PrintFieldValueType.Text),
        new("Firm.Fssai", "FSSAI", "Firm", PrintFieldValueType.Text),
        new("Firm.BankName", "Bank name", "Firm", PrintFieldValueType.Text),
        new("Firm.BankAccount", "Bank account", "Firm", PrintFieldValueType.Text),
        new("Firm.Ifsc", "Bank IFSC", "Firm", PrintFieldValueType.Text),
        new("Firm.Logo", "Firm logo", "Firm", PrintFieldValueType.Image),
        new("Party.Code", "Party code", "Party", PrintFieldValueType.Text),
        new("Party.Name", "Party name", "Party", PrintFieldValueType.Text),
        new("Party.Address", "Party address", "Party", PrintFieldValueType.Text),
        new("Party.City", "Party city", "Party", PrintFieldValueType.Text),
        new("Party.State", "Party state", "Party", PrintFieldValueType.Text),
        new("Party.PinCode", "Party PIN code", "Party", PrintFieldValueType.Text),
        new("Party.Gstin", "Party GSTIN", "Party", PrintFieldValueType.Text),
        new("Party.DrugLicense", "Party drug licence", "Party", PrintFieldValueType.Text),
        new("Party.Mobile", "Party mobile", "Party", PrintFieldValueType.Text),
        new("Party.Email", "Party email", "Party", PrintFieldValueType.Text),
        new("Party.Area", "Party area", "Party", PrintFieldValueType.Text),
        new("Party.Route", "Party route", "Party", PrintFieldValueType.Text),
        new("ShipTo.Name", "Ship-to name", "Ship to", PrintFieldValueType.Text),
        new("ShipTo.Address", "Ship-to address", "Ship to", PrintFieldValueType.Text),
        new("ShipTo.City", "Ship-to place", "Ship to", PrintFieldValueType.Text),
        new("ShipTo.Gstin", "Ship-to GSTIN", "Ship to", PrintFieldValueType.Text),
        new("Patient.Code", "Patient code", "Patient", PrintFieldValueType.Text),
        new("Patient.Name", "Patient name", "Patient", PrintFieldValueType.Text),
        new("Patient.Mobile", "Patient mobile", "Patient", PrintFieldValueType.Text),
        new("Patient.Place", "Patient place", "Patient", PrintFieldValueType.Text),
        new("Patient.Doctor", "Doctor", "Patient", PrintFieldValueType.Text),
        new("Document.Title", "Document title", "Document", PrintFieldValueType.Text),
        new("Document.Number", "Document number", "Document", PrintFieldValueType.Text),
        new("Document.Date", "Document date", "Document", PrintFieldValueType.Date),
        new("Document.DueDate", "Due date", "Document", PrintFieldValueType.Date),
        new("Document.ReferenceNumber", "Reference number", "Document", PrintFieldValueType.Text),
        new("Document.ReferenceDate", "Reference date", "Document", PrintFieldValueType.Date),
        new("Document.OrderNumber", "Order number", "Document", PrintFieldValueType.Text),
        new("Document.ChallanNumber", "Challan number", "Document", PrintFieldValueType.Text),
        new("Document.PaymentMode", "Payment mode", "Document", PrintFieldValueType.Text),
        new("Document.CreditDays", "Credit days", "Document", PrintFieldValueType.Integer),
        new("Document.Transport", "Transport", "Document", PrintFieldValueType.Text),
        new("Document.VehicleNumber", "Vehicle number", "Document", PrintFieldValueType.Text),
        new("Document.PlaceOfSupply", "Place of supply", "Document", PrintFieldValueType.Text),
        new("Document.ReverseCharge", "Reverse charge", "Document", PrintFieldValueType.Boolean),
        new("Line.SerialNumber", "Serial number", "Items", PrintFieldValueType.Integer, true),
        new("Line.ProductName", "Product name", "Items", PrintFieldValueType.Text, true),
        new("Line.ProductCode", "Product code", "Items", PrintFieldValueType.Text, true),
        new("Line.Ptr", "PTR (saved document line)", "Items", PrintFieldValueType.Decimal, true),
        new("Line.RateIncludingTax", "Rate including GST", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Pack", "Pack", "Items", PrintFieldValueType.Text, true),
        new("Line.Company", "Company", "Items", PrintFieldValueType.Text, true),
        new("Line.Hsn", "HSN", "Items", PrintFieldValueType.Text, true),
        new("Line.Batch", "Batch", "Items", PrintFieldValueType.Text, true),
        new("Line.Expiry", "Expiry", "Items", PrintFieldValueType.Text, true),
        new("Line.Quantity", "Quantity", "Items", PrintFieldValueType.Decimal, true),
        new("Line.FreeQuantity", "Free quantity", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Unit", "Unit", "Items", PrintFieldValueType.Text, true),
        new("Line.Mrp", "MRP", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Rate", "Rate", "Items", PrintFieldValueType.Decimal, true),
        new("Line.DiscountPercent", "Discount %", "Items", PrintFieldValueType.Decimal, true),
        new("Line.DiscountAmount", "Discount amount", "Items", PrintFieldValueType.Decimal, true),
        new("Line.TaxableAmount", "Taxable amount", "Items", PrintFieldValueType.Decimal, true),
        new("Line.GstPercent", "GST %", "Items", PrintFieldValueType.Decimal, true),
        new("Line.GstAmount", "GST amount", "Items", PrintFieldValueType.Decimal, true),
        new("Line.CgstPercent", "CGST %", "Items", PrintFieldValueType.Decimal, true),
        new("Line.SgstPercent", "SGST %", "Items", PrintFieldValueType.Decimal, true),
        new("Line.IgstPercent", "IGST %", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Cgst", "CGST", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Sgst", "SGST", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Igst", "IGST", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Amount", "Line amount", "Items", PrintFieldValueType.Decimal, true),
        new("Line.Scheme", "Scheme", "Items", PrintFieldValueType.Text, true),
        new("Totals.TaxSummaryText", "GST summary by rate", "Totals", PrintFieldValueType.Text),
        new("Totals.Gross", "Gross total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Discount", "Discount total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Taxable", "Taxable total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Gst", "GST total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Cgst", "CGST total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Sgst", "SGST total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Igst", "IGST total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Adjustments", "Other bill adjustments", "Totals", PrintFieldValueType.Decimal),
        new("Totals.RoundOff", "Round off", "Totals", PrintFieldValueType.Decimal),
        new("Totals.Net", "Net total", "Totals", PrintFieldValueType.Decimal),
        new("Totals.AmountInWords", "Amount in words", "Totals", PrintFieldValueType.Text),
        new("Compliance.Irn", "IRN", "Compliance", PrintFieldValueType.Text),
        new("Compliance.AckNumber", "IRN acknowledgement number", "Compliance", PrintFieldValueType.Text),
        new("Compliance.AckDate", "IRN acknowledgement date", "Compliance", PrintFieldValueType.Date),
        new("Compliance.SignedQr", "Signed QR", "Compliance", PrintFieldValueType.Text),
        new("Compliance.EWayBillNumber", "e-Way bill number", "Compliance", PrintFieldValueType.Text),
        new("Compliance.EWayBillDate", "e-Way bill date", "Compliance", PrintFieldValueType.Date),
        new("Compliance.EWayBillValidUntil", "e-Way valid until", "Compliance", PrintFieldValueType.Date)
    ];

    /// <summary>
    /// Built once when the class is initialised; every read returns the same list instance.
    /// </summary>
    public static IReadOnlyList<PrintFieldDefinition> BillFields { get; } = BuildBillFields();
}
