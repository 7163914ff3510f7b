/*
 * Holds the quantity and free quantity for one product batch.
 */
using ObtaVex.Data;

namespace ObtaVex.Services;

public readonly record struct StockAvailabilityLine(int ProductId, string BatchNo, decimal Qty, decimal FreeQty);
