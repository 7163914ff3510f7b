/*
 * Selects which earlier period a comparison uses, from the same period to year-to-date.
 */
namespace ObtaVex.Models.DTOs;

public enum ComparisonPeriodMode
{
    SamePeriod = 0,
    FullYear = 1,
    CustomPeriod = 2,
    Ytd = 3
}
