/*
 * Payroll run state, with fixed values 0 to 2; Draft is the default.
 */
namespace ObtaVex.Models;

public enum PayrollRunStatus
{
    Draft = 0,
    Posted = 1,
    Cancelled = 2
}
