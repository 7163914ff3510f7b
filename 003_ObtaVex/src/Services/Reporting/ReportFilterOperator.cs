/*
 * Comparisons a report filter can apply: equal, at least, at most.
 */
namespace ObtaVex.Services.Reporting;

public enum ReportFilterOperator
{
    Equals,
    GreaterOrEqual,
    LessOrEqual
}
