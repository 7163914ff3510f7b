using ObtaVex.Models;

namespace ObtaVex.Services.DocumentPosting;

/// <summary>
/// Ledger postings built for one document, with their debit-credit difference.
/// </summary>
public class LedgerPostingBuildResult
{
    public List<LedgerPosting> Postings { get; set; } = new();

    /// <summary>
    /// Total debit less total credit, rounded to paise.
    /// </summary>
    public decimal Difference => Math.Round(Postings.Sum(p => p.DebitAmount) - Postings.Sum(p => p.CreditAmount), 2);

    public bool IsBalanced => Difference == 0m;
}
