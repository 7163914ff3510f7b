/*
 * Receives one row of the stock summary query by its SELECT aliases. NPRValue and MRPValue are
 * closing quantity times net purchase rate and MRP, and both company name fields hold the division
 * name.
 */
namespace ObtaVex.Services.Reporting;

internal sealed class StockSummarySqlRow
{
    public int ProductId { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string Pack { get; init; }
    public string CompanyName { get; init; }
    public int CompanyDivisionId { get; init; }
    public string CompanyDivisionName { get; init; }
    public decimal ClosingQty { get; init; }
    public decimal NPR { get; init; }
    public decimal MRP { get; init; }
    public decimal NPRValue { get; init; }
    public decimal MRPValue { get; init; }
    public decimal MinStock { get; init; }
    public decimal MaxStock { get; init; }
}
