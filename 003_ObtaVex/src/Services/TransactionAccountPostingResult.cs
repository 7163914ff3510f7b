/*
 * Carries data between the launcher and the postings UI: a request naming one document, and a
 * result holding its display lines and totals.
 */
using System;
using System.Collections.Generic;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>UI request for one voucher's account postings.</summary>
public sealed class TransactionAccountPostingRequest
{
    public DocumentType DocumentType { get; init; }
    public int DocumentId { get; init; }
    public string? BillNo { get; init; }
    public decimal BillAmount { get; init; }
    public bool IsPurchaseBill { get; init; }
    public string Title { get; init; } = "Account postings";
}

/// <summary>Loaded or previewed posting lines for display.</summary>
public sealed class TransactionAccountPostingResult
{
    public IReadOnlyList<AccountPostingLineDisplay> Lines { get; init; } = Array.Empty<AccountPostingLineDisplay>();
    public decimal TotalDebit { get; init; }
    public decimal TotalCredit { get; init; }
    /// <summary>
    /// An empty result counts as balanced whatever its totals. Otherwise debit and credit may
    /// differ by less than 0.02, so 100.00 against 100.01 is balanced but 100.00 against 100.02 is
    /// not.
    /// </summary>
    public bool IsBalanced => Lines.Count == 0 || Math.Abs(TotalDebit - TotalCredit) < 0.02m;
    public decimal Difference => Math.Abs(TotalDebit - TotalCredit);
}
