/*
 * Filters stock-adjustment rows by quantity: any, not zero, negative, positive or zero.
 */
namespace ObtaVex.Models.DTOs;

public enum StockAdjustmentQtyFilter
{
    All = 0,
    NotZero = 1,
    Negative = 2,
    Positive = 3,
    Zero = 4
}
