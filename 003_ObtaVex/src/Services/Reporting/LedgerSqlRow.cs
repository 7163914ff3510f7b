/*
 * Result shapes that Dapper fills by matching the column aliases in LedgerSqlBuilder's queries:
 * LedgerSqlRow for posting lines and LedgerOpeningSqlRow for opening balances.
 */
using System;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// The single-party postings query selects no PartyId or PartyName, so they keep their defaults.
/// </summary>
internal sealed class LedgerSqlRow
{
    public int PartyId { get; init; }

    public string PartyName { get; init; } = string.Empty;

    public DateTime DocumentDate { get; init; }

    public string EntryType { get; init; } = string.Empty;

    public string DocumentNo { get; init; } = string.Empty;

    public int DocumentId { get; init; }

    public string? Remarks { get; init; }

    public decimal DebitAmount { get; init; }

    public decimal CreditAmount { get; init; }

    public string? OppositeAccount { get; init; }

    public string? ChequeNo { get; init; }
}

internal sealed class LedgerOpeningSqlRow
{
    public int PartyId { get; init; }

    public string PartyName { get; init; } = string.Empty;

    /// <summary>
    /// Debit-positive: a negative value is a credit opening.
    /// </summary>
    public decimal OpeningNet { get; init; }
}
