/*
 * Turns ledger postings into display lines, each with an account name, debit, credit and
 * narration, plus debit and credit totals. LoadAsync reads the postings saved for one voucher from
 * the active-year context. The three preview methods instead ask the posting builder for postings
 * built from an unsaved invoice or return shape, then pass them to MapPostingsAsync. Both paths
 * look up party names from the master context and name each line through ResolveAccountName.
 * Previews work only when the instance was built with the two-argument constructor.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.DocumentPosting;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public class TransactionAccountPostingService
{
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Null when the one-argument constructor is used; each preview method checks it and throws
    /// InvalidOperationException in that case.
    /// </summary>
    private readonly InvoiceLedgerPostingBuilder? _postingBuilder;

    public TransactionAccountPostingService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    public TransactionAccountPostingService(IDatabaseManager databaseManager, InvoiceLedgerPostingBuilder postingBuilder)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _postingBuilder = postingBuilder ?? throw new ArgumentNullException(nameof(postingBuilder));
    }

    public async Task<TransactionAccountPostingResult> LoadAsync(string voucherType, int voucherId)
    {
        // A blank voucher type or a non-positive id returns an empty result without opening any
        // context.
        if (string.IsNullOrWhiteSpace(voucherType) || voucherId <= 0)
        {
            return new TransactionAccountPostingResult();
        }

        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        // Ordering by Id gives a stable line order that follows ascending posting id.
        var postings = await year.LedgerPostings
            .AsNoTracking()
            .Where(p => p.VoucherType == voucherType && p.VoucherId == voucherId)
            .OrderBy(p => p.Id)
            .ToListAsync();

        if (postings.Count == 0)
        {
            return new TransactionAccountPostingResult();
        }

        // The whole party table is loaded into an Id-to-name map once, so naming each line is a
        // lookup instead of a query per posting.
        var partyNames = await master.Parties
            .AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var lines = postings.Select(p => new AccountPostingLineDisplay
        {
            AccountName = ResolveAccountName(p, partyNames),
            DebitAmount = p.DebitAmount,
            CreditAmount = p.CreditAmount,
            Narration = p.Narration
        }).ToList();

        // Totals are summed from the mapped lines; lines of Dr 118, Cr 100 and Cr 18 give
        // TotalDebit 118 and TotalCredit 118.
        return new TransactionAccountPostingResult
        {
            Lines = lines,
            TotalDebit = lines.Sum(l => l.DebitAmount),
            TotalCredit = lines.Sum(l => l.CreditAmount)
        };
    }

    public async Task<TransactionAccountPostingResult> PreviewSalesInvoiceAsync(SalesInvoice invoice)
    {
        if (_postingBuilder == null)
        {
            throw new InvalidOperationException("Posting preview is not configured.");
        }

        var build = _postingBuilder.BuildSalesInvoicePostings(invoice);
        return await MapPostingsAsync(build.Postings, build.IsBalanced ? null : " (preview — not saved)");
    }

    public async Task<TransactionAccountPostingResult> PreviewSalesReturnAsync(SalesInvoice reversalShape, bool isInterState)
    {
        if (_postingBuilder == null)
        {
            throw new InvalidOperationException("Posting preview is not configured.");
        }

        var build = _postingBuilder.BuildSalesReturnPostings(reversalShape, isInterState);
        return await MapPostingsAsync(build.Postings, build.IsBalanced ? null : " (preview — not saved)");
    }

    public async Task<TransactionAccountPostingResult> PreviewPurchaseInvoiceAsync(PurchaseInvoice invoice)
    {
        if (_postingBuilder == null)
        {
            throw new InvalidOperationException("Posting preview is not configured.");
        }

        var build = _postingBuilder.BuildPurchaseInvoicePostings(invoice);
        return await MapPostingsAsync(build.Postings, build.IsBalanced ? null : " (preview — not saved)");
    }

    /// <summary>
    /// Uses the same mapping as LoadAsync, but on postings already in memory, so only the master
    /// context is opened; an empty list returns before any database access.
    /// </summary>
    private async Task<TransactionAccountPostingResult> MapPostingsAsync(IReadOnlyList<LedgerPosting> postings, string? statusSuffix)
    {
        if (postings.Count == 0)
        {
            return new TransactionAccountPostingResult();
        }

        using var master = _databaseManager.GetMasterContext();
        var partyNames = await master.Parties
            .AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var lines = postings.Select(p => new AccountPostingLineDisplay
        {
            AccountName = ResolveAccountName(p, partyNames),
            DebitAmount = p.DebitAmount,
            CreditAmount = p.CreditAmount,
            Narration = p.Narration
        }).ToList();

        return new TransactionAccountPostingResult
        {
            Lines = lines,
            TotalDebit = lines.Sum(l => l.DebitAmount),
            TotalCredit = lines.Sum(l => l.CreditAmount)
        };
    }

    /// <summary>
    /// Returns the party name when the posting's PartyId is present in the map; a null PartyId and
    /// an id missing from the map both give the fixed text Account.
    /// </summary>
    private static string ResolveAccountName(LedgerPosting posting, IReadOnlyDictionary<int, string> partyNames)
    {
        if (posting.PartyId is { } partyId && partyNames.TryGetValue(partyId, out var name))
        {
            return name;
        }

        return "Account";
    }
}
