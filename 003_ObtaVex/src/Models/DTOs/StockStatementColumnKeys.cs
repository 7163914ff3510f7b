/*
 * Holds the string keys that name stock statement columns, running from opening through receipts,
 * issues and adjustments to closing, plus an order column. Each value spells its constant's own
 * name exactly.
 */
namespace ObtaVex.Models.DTOs;

public static class StockStatementColumnKeys
{
    public const string Opening = "Opening";
    public const string Received = "Received";
    public const string Purchase = "Purchase";
    public const string PurchaseReturn = "PurchaseReturn";
    public const string Despatch = "Despatch";
    public const string Sales = "Sales";
    public const string SalesReturn = "SalesReturn";
    public const string Adjusted = "Adjusted";
    public const string Closing = "Closing";
    public const string Order = "Order";
}
