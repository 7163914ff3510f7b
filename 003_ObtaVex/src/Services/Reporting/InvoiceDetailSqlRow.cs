/*
 * Holds one register line. Dapper fills it from either query in InvoiceDetailRegisterSqlBuilder by
 * matching column aliases to property names.
 */
namespace ObtaVex.Services.Reporting;

internal sealed class InvoiceDetailSqlRow
{
    public int DocumentId { get; init; }
    public DateTime DocumentDate { get; init; }
    public string DocumentNo { get; init; } = string.Empty;
    public int PartyId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string? City { get; init; }
    public string? AreaName { get; init; }
    public string? SalesmanName { get; init; }
    public string? CompanyName { get; init; }
    /// <summary>
    /// Nullable because the division arrives through LEFT JOINs on product and division.
    /// </summary>
    public int? CompanyDivisionId { get; init; }
    public int ProductId { get; init; }
    public string? ProductCode { get; init; }
    public string? ProductName { get; init; }
    public string? Pack { get; init; }
    public string? HsnCode { get; init; }
    public int LineNo { get; init; }
    public string? BatchNo { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public decimal BatchMrp { get; init; }
    public decimal BatchPtr { get; init; }
    /// <summary>
    /// Signed: negative for invoice return lines, and for credit-note lines when ReturnSign is -1.
    /// </summary>
    public decimal Qty { get; init; }
    public decimal FreeQty { get; init; }
    public decimal Rate { get; init; }
    public decimal Discount1 { get; init; }
    public decimal Discount { get; init; }
    public decimal GSTRate { get; init; }
    public decimal GSTAmount { get; init; }
    public decimal CGSTAmount { get; init; }
    public decimal SGSTAmount { get; init; }
    public decimal IGSTAmount { get; init; }
    public decimal SubTotal { get; init; }
    public decimal NetTotal { get; init; }
    /// <summary>
    /// The whole document's total, repeated on each of its lines. Summing it across lines counts a
    /// document once per line.
    /// </summary>
    public decimal BillAmount { get; init; }
    public string? Remarks { get; init; }
    /// <summary>
    /// Always NULL for sales-return rows.
    /// </summary>
    public string? DispatchThrough { get; init; }
    public string? BillType { get; init; }
    public string? PatientCode { get; init; }
    public string? PatientName { get; init; }
    public string? PatientPlace { get; init; }
    public string? DoctorName { get; init; }
    /// <summary>
    /// Pay1–Pay5 hold payment totals for slots 0–4, and are 0 when a slot has no lines.
    /// </summary>
    public decimal Pay1 { get; init; }
    public decimal Pay2 { get; init; }
    public decimal Pay3 { get; init; }
    public decimal Pay4 { get; init; }
    public decimal Pay5 { get; init; }
    /// <summary>
    /// Either "Sale" or "Sales Return", as set by the SELECT.
    /// </summary>
    public string EntryType { get; init; } = string.Empty;
}
