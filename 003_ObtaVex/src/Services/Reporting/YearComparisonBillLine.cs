/*
 * Holds one document line for year-comparison reporting: document identity, date, party, product,
 * quantity and amount, plus an optional profit and a flag for unknown cost.
 */
namespace ObtaVex.Services.Reporting;

public sealed class YearComparisonBillLine
{
    public int DocumentId { get; set; }
    public string DocumentNo { get; set; } = string.Empty;
    public string EntryType { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public bool IsMergedReturnLine { get; set; }
    public decimal Qty { get; set; }
    public decimal Amount { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a line can carry no profit figure at all.
    /// </summary>
    public decimal? Profit { get; set; }
    public bool CostUnknown { get; set; }
}
