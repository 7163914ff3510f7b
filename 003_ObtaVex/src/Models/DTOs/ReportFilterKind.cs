/*
 * Names the filter inputs a report asks for; None is zero and the rest count upward from one.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportFilterKind
{
    None = 0,
    DateRange,
    AsOfDate,
    DateRangeWithParty,
    DateRangeWithProduct,
    MonthsAhead,
    TopNDateRange,
    YearComparison,
    ProductDateRange
}
