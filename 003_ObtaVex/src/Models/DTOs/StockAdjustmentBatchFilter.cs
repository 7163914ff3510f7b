/*
 * Filters stock-adjustment batches to all, expired only or live only.
 */
namespace ObtaVex.Models.DTOs;

public enum StockAdjustmentBatchFilter
{
    All = 0,
    Expired = 1,
    Live = 2
}
