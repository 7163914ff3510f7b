/*
 * Carries the reconciliation output: the ordered rows, the two document counts and the return
 * period. Each row holds one document's books side and portal side.
 */
namespace ObtaVex.Services;

public sealed record Gstr2BReconciliationResult(
    IReadOnlyList<Gstr2BReconciliationRow> Rows,
    int PortalDocuments,
    int BooksDocuments,
    string ReturnPeriod);
public sealed class Gstr2BReconciliationRow
{
    public string Status { get; init; } = string.Empty;
    public string DocumentType { get; init; } = "Invoice";
    public string SupplierGstin { get; init; } = string.Empty;
    public string InvoiceNo { get; init; } = string.Empty;
    public DateTime? BooksDate { get; init; }
    public DateTime? PortalDate { get; init; }
    public decimal? BooksValue { get; init; }
    public decimal? PortalValue { get; init; }
    /// <summary>
    /// A missing side counts as zero. For example, books 1000 with no portal value gives 1000, and
    /// a portal-only value of 500 gives -500.
    /// </summary>
    public decimal ValueDifference => (BooksValue ?? 0m) - (PortalValue ?? 0m);
    public decimal? BooksTax { get; init; }
    public decimal? PortalTax { get; init; }
    public decimal TaxDifference => (BooksTax ?? 0m) - (PortalTax ?? 0m);
    public string ItcAvailability { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}
