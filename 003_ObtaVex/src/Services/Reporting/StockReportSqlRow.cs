/*
 * Holds one result row from any StockReportSqlBuilder query, matched by column alias. Batch
 * queries fill the batch, expiry and movement columns, and product queries fill the min/max,
 * shortage and value columns. Properties that a query does not select keep their defaults, so 0
 * there can simply mean the column was not selected.
 */
namespace ObtaVex.Services.Reporting;

internal sealed class StockReportSqlRow
{
    public int ProductId { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string Pack { get; init; }
    public string CompanyName { get; init; }
    public int CompanyDivisionId { get; init; }
    public string CompanyDivisionName { get; init; }
    public string BatchNo { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public decimal OpeningQty { get; init; }
    public decimal ReceivedQty { get; init; }
    public decimal DespatchedQty { get; init; }
    public decimal ClosingQty { get; init; }
    public decimal MinStock { get; init; }
    public decimal MaxStock { get; init; }
    public decimal ReorderLevel { get; init; }
    public decimal Shortage { get; init; }
    public decimal MRP { get; init; }
    public decimal PurchaseRate { get; init; }
    public decimal NPR { get; init; }
    public decimal SaleRate { get; init; }
    public decimal CostValue { get; init; }
    public decimal SaleValue { get; init; }
    public decimal MRPValue { get; init; }
    public int DaysToExpiry { get; init; }
}
