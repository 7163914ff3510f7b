/*
 * Declares year-end closing for a start/end year pair, separate carry-forward of stock, ledger
 * balances and open bills between year ranges, and pre-checks returning messages.
 */
using System.Threading.Tasks;

namespace ObtaVex.Services.Interfaces
{
    public interface IYearEndService
    {
        Task<YearEndResult> PerformYearEnd(int closingYearStart, int closingYearEnd);
        Task CarryForwardStock(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd);
        Task CarryForwardLedgerBalances(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd);
        Task CarryForwardOpenBills(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd);
        Task<List<string>> RunPreChecks(int closingYearStart, int closingYearEnd);
    }
}
