using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Header totals and item lines read from a supplier bill file, or why nothing could be read.
/// </summary>
public class PurchaseBillExtractionResult
{
    public DateTime? BillDate { get; set; }
    public string? BillNumber { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal CreditNoteAmount { get; set; }
    public decimal DebitNoteAmount { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal GstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public List<PurchaseBillImportItem> Items { get; set; } = new();
    public int MatchedFormatId { get; set; }
    public string? Message { get; set; }
    public bool NeedsFormatName { get; set; }
    public decimal NetAmount { get; set; }
    public PurchaseBillFormatDefinition? ProposedFormat { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string? RawJson { get; set; }
    public string? RawText { get; set; }
    public decimal RoundOff { get; set; }
    public decimal SgstAmount { get; set; }
    public bool Success { get; set; }
    public string? SupplierGstin { get; set; }
    public string? SupplierName { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal TdsAmount { get; set; }
    public string? Transport { get; set; }

    /// <summary>
    /// A result that read nothing: Success is false and Message says why.
    /// </summary>
    public static PurchaseBillExtractionResult NotExtracted(string provider, string message, string? rawText = null) => new()
    {
        Provider = provider,
        Success = false,
        Message = message,
        RawText = rawText
    };
}
