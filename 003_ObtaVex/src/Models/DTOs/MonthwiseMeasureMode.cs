/*
 * Chooses whether month-wise figures show quantity, amount, or both together.
 */
namespace ObtaVex.Models.DTOs;

public enum MonthwiseMeasureMode
{
    QtyOnly = 0,
    AmountOnly = 1,
    Both = 2
}
