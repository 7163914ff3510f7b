/*
 * Sets the time bucket for trade figures: total, date, week, month or quarter.
 */
namespace ObtaVex.Models.DTOs;

public enum TradePeriod
{
        Total,
        Date,
        Week,
        Month,
        Quarter
}
