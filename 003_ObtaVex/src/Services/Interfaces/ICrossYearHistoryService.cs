using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Aggregates party/product transaction history across every financial-year database that
/// the user can currently reach. Use this when the active year (date range filter) — and
/// by extension, the active accounting year — is not enough: e.g. ledger lifetime balance,
/// "show me everything we bought from X" across years, or year-by-year pattern comparison
/// in the History &amp; Insight cards.
///
/// Date range callers should pass an explicit
/// <paramref name="yearsBack"/> (default 5) or invoke <see cref="GetPartyCrossYearSummary"/>
/// for a single rolled-up summary value.
/// </summary>
public interface ICrossYearHistoryService
{
    /// <summary>Lifetime transaction summary for a party (customer/supplier) across all years.</summary>
    Task<List<PartyTransactionHistory>> GetPartyHistory(int partyId, int yearsBack = 5, TransactionType? type = null);

    /// <summary>Lifetime transaction summary for a product across all years.</summary>
    Task<List<ItemTransactionHistory>> GetItemHistory(int productId, int yearsBack = 5, TransactionType? type = null);

    /// <summary>Lifetime per-(party, product) totals — drives the History &amp; Insight "Party and Item History" card.</summary>
    Task<List<PartyItemHistory>> GetPartyItemHistory(int partyId, int productId, int yearsBack = 5);

    /// <summary>
    /// Most-recent distinct batches for this party + product from invoices/returns (and purchase/return challans)
    /// across all active financial year databases, ordered by transaction date descending.
    /// </summary>
    Task<List<EntryHistoryLine>> GetPartyProductEntryHistory(int partyId, int productId,
        int maxSales = 3, int maxReturns = 2, int maxPurchases = 2, int maxChallans = 2, int yearsBack = 5,
        EntryHistoryContext context = EntryHistoryContext.SalesOrReturn);

    /// <summary>Distinct products sold to the party across years, with summed net quantity (sales minus sales returns).</summary>
    Task<List<PartySalesProductSummaryLine>> GetPartySalesProductSummary(int partyId, int yearsBack = 5);

    /// <summary>Most recent free qty on a sale to this party for this product (0 if none in range).</summary>
    decimal GetPartyProductLastFreeQty(int partyId, int productId, int yearsBack = 5);

    /// <summary>Most recent selling rate on a sale to this party for this product (0 if none in range).</summary>
    decimal GetPartyProductLastRate(int partyId, int productId, int yearsBack = 5);

    /// <summary>
    /// Net rollup for a party: total sold value, total purchased value, total outstanding,
    /// count of distinct transactions, and years spanned. Used by the History &amp; Insight card.
    /// </summary>
    Task<PartySummary> GetPartyCrossYearSummary(int partyId, int yearsBack = 5);

    /// <summary>Net rollup for a product: total sold qty/value, total purchased qty/value, and years spanned.</summary>
    Task<ItemSummary> GetItemCrossYearSummary(int productId, int yearsBack = 5);
}
