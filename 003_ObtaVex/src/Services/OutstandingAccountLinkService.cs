/*
 * Defines the choice records for picking account groups and accounts, plus one party's refresh
 * result, whose status comes from its warning and its difference.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed record OutstandingAccountGroupChoice(int Id, string Name, string Code);

public sealed record OutstandingAccountChoice(int Id, string Name);

public sealed record OutstandingRefreshRow(
    int PartyId,
    string PartyName,
    int BillCount,
    int ReverseCount,
    decimal BillPending,
    decimal ReverseEntries,
    decimal NetShown,
    decimal AccountDue,
    decimal Difference,
    string Warning)
{
    /// <summary>
    /// A non-empty warning always wins; otherwise any difference under 0.01 either way, such as
    /// -0.005, counts as matched.
    /// </summary>
    public string Status => string.IsNullOrEmpty(Warning)
        ? Math.Abs(Difference) < 0.01m ? "Matched" : "Review difference"
        : "Review link";
}
