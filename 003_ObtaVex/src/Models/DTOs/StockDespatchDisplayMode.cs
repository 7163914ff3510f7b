/*
 * Shows despatch as net sales, or shows sales and returns separately.
 */
namespace ObtaVex.Models.DTOs;

public enum StockDespatchDisplayMode
{
        NetSales = 0,
        SalesAndReturnSeparate = 1
}
