/*
 * Immutable record of one sales order line: product, pack, batch, expiry, quantities, rates and
 * amount.
 */
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed record SalesOrderReviewLine(
    string ProductName,
    string Pack,
    string BatchNo,
    DateTime? ExpiryDate,
    decimal Qty,
    decimal FreeQty,
    decimal Rate,
    decimal GstRate,
    decimal Amount);
