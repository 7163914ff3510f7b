/*
 * Records a single stock entry movement for one product with a quantity, an optional batch and
 * expiry, and a required financial year navigation. DocumentType defaults to StockEntry, so a new
 * row is tagged that way unless it is changed.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class StockEntry
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? EntryNo { get; set; }

    [MaxLength(50)]
    public string? LegacyCode { get; set; }

    /// <summary>Financial year the entry activity occurred in.</summary>
    public int FinancialYearId { get; set; }
    public int? DocumentSeriesId { get; set; }

    public DocumentType DocumentType { get; set; } = DocumentType.StockEntry;
    public DateTime EntryDate { get; set; } = DateTime.Now;
    public decimal Qty { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Remarks { get; set; }

    public virtual FinancialYear FinancialYear { get; set; } = null!;
}
