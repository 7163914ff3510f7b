/*
 * Maps a free-text report question to exactly one report key by keyword, and guards AI requests
 * against changes in login or context. Resolve lowercases the question, tests it against keyword
 * patterns, and collects candidate report keys. It returns a key only when exactly one distinct
 * key remains. The guard structs capture the user, token, year and firm when a request starts.
 * Their EnsureCurrent methods are then called to confirm that none of these changed, checking the
 * session first and then the report or order context.
 */
using System.Text.RegularExpressions;

namespace ObtaVex.Services;

public sealed record AiProductCandidate(int Id, string Code, string Name, string Pack)
{
    public string Display => $"{Name} [{Code}] — {Pack}";
}

public sealed record AiConfirmedLine(int ProductId, decimal Quantity);

public static class AiReportIntent
{
    /// <summary>
    /// Rejects blank input or input over 1,000 characters. It then sets topic flags from
    /// word-bounded regex matches and builds a list of report keys from them. A single sales branch
    /// picks one sales report, in priority order: returns, then product ranking, then party
    /// ranking, then the plain register.
    /// </summary>
    public static string Resolve(string question)
    {
        var text = question.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1000)
            throw new ArgumentException("Enter a report question of at most 1,000 characters.");

        var purchase = Has(text, @"\b(purchases?|bought|buy|supplier invoices?)\b");
        // A bare "invoice" counts as sales only when no purchase word is present. So "supplier
        // invoices" resolves only to purchases.
        var sales = Has(text, @"\b(sales?|sold|sell|billing|turnover)\b")
                    || (!purchase && Has(text, @"\binvoices?\b"));
        var returns = Has(text, @"\b(returns?|credit notes?|debit notes?|refunds?)\b");
        var product = Has(text, @"\b(products?|items?)\b");
        var party = Has(text, @"\b(parties|party|customers?|suppliers?)\b");
        var highLevel = Has(text, @"\b(top|highest|largest|most|wise)\b");
        var found = new List<string>();
        if (sales)
        {
            // Returns take priority, so "top product returns on sales" gives SalesReturnRegister,
            // not ProductWiseSales.
            if (returns) found.Add("SalesReturnRegister");
            else if (product && highLevel) found.Add("ProductWiseSales");
            else if (party && highLevel) found.Add("PartyWiseSales");
            else found.Add("SalesRegister");
        }
        if (purchase) found.Add(returns ? "PurchaseReturnRegister" : "PurchaseRegister");
        if (Has(text, @"\b(stock|inventory|on.hand|reorder|shortage)\b"))
            found.Add(Has(text, @"\b(value|valuation|worth|cost)\b") ? "StockValuation" : "StockSummary");
        if (Has(text, @"\b(outstanding|receivable|pending|dues?|ageing|aging)\b")) found.Add("Outstanding");
        if (Has(text, @"\b(day\s*book|daybook|vouchers?)\b")) found.Add("DayBook");
        if (Has(text, @"\btrial\s+balance\b")) found.Add("TrialBalance");
        if (Has(text, @"\b(profit|loss|p\s*&\s*l|pnl)\b"))
        {
            // Profit questions that mention products or bills are refused here rather than mapped
            // to a report.
            if (product || Has(text, @"\bbills?\b"))
                throw new ArgumentException("Product or bill profit requires its own report; choose it in Reports.");
            found.Add("ProfitLoss");
            // A profit question that also names sales resolves to ProfitLoss alone. For example,
            // "sales profit" first adds SalesRegister, then ProfitLoss, then removes
            // SalesRegister, leaving one key.
            if (sales && !returns) found.Remove("SalesRegister");
        }

        // Any count other than one is an error. Zero keys means the question is unsupported, and
        // two or more means it spans several reports.
        var unique = found.Distinct(StringComparer.Ordinal).ToArray();
        if (unique.Length != 1)
            throw new ArgumentException(unique.Length == 0
                ? "This question is not yet supported. Select an available report or use Auto Help."
                : "This question spans multiple reports. Select one report and ask again.");
        return unique[0];
    }

    private static bool Has(string text, string pattern) => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

public readonly record struct AiSessionGuard(int UserId, string Token)
{
    /// <summary>
    /// Requires a user id and a non-blank token before a request may start.
    /// </summary>
    public static AiSessionGuard Capture(int? userId, string? token)
    {
        if (userId is null || string.IsNullOrWhiteSpace(token))
            throw new UnauthorizedAccessException("Sign in before using the AI assistant.");
        return new(userId.Value, token);
    }

    public void EnsureCurrent(int? userId, string? token)
    {
        // Both the user id and the exact token (ordinal comparison) must still match the captured
        // values.
        if (userId != UserId || string.IsNullOrWhiteSpace(token) || !string.Equals(token, Token, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Your login changed while the AI request was running. Ask again.");
    }
}

public readonly record struct AiReportContextGuard(AiSessionGuard Session, int YearId, string Firm)
{
    public void EnsureCurrent(int? userId, string? token, bool canViewReports, int activeYearId, string? activeFirm)
    {
        // The session is checked first, so a changed login reports the login message, not the
        // context message.
        Session.EnsureCurrent(userId, token);
        // A null active firm never matches, because the firm comparison is ordinal and
        // null-sensitive.
        if (!canViewReports || activeYearId != YearId
            || !string.Equals(activeFirm, Firm, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Your report permissions, firm or financial year changed. Ask again.");
    }
}

public readonly record struct AiOrderContextGuard(AiSessionGuard Session, int YearId)
{
    public void EnsureCurrent(int? userId, string? token, bool canCreate, int activeYearId)
    {
        Session.EnsureCurrent(userId, token);
        if (!canCreate || activeYearId != YearId)
            throw new UnauthorizedAccessException("Your order permissions or financial year changed. Extract the order again.");
    }
}
