/*
 * Allows a cheque on a date no earlier than its cheque date and, if set, its maturity date; time
 * of day is ignored.
 */
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ChequeMaturityRules
{
    public static bool IsReady(ChequeInstrument cheque, DateTime date)
    {
        if (date.Date < cheque.ChequeDate.Date) return false;
        return !cheque.MaturityDate.HasValue || date.Date >= cheque.MaturityDate.Value.Date;
    }
}
