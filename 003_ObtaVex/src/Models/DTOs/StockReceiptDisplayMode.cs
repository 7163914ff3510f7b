/*
 * Shows receipts as net purchase, or shows purchases and returns separately.
 */
namespace ObtaVex.Models.DTOs;

public enum StockReceiptDisplayMode
{
        NetPurchase = 0,
        PurchaseAndReturnSeparate = 1
}
