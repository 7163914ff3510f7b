namespace ObtaVex.Services;

/// <summary>
/// Reports the AI assistant may answer from (the keys AiDesktopClient.AskReportAsync reads), and
/// the report-family read permission that guards each one.
/// </summary>
public static class AiReportKeys
{
    private const string SalesRead = "REPORT_SALES_READ";
    private const string PurchaseRead = "REPORT_PURCHASE_READ";
    private const string AccountsRead = "REPORT_ACCOUNTS_READ";

    private static readonly (string Key, string Label, string Permission)[] Reports =
    [
        ("SalesRegister", "Sales Register", SalesRead),
        ("SalesReturnRegister", "Sales Return Register", SalesRead),
        ("PartyWiseSales", "Party-wise Sales", SalesRead),
        ("ProductWiseSales", "Product-wise Sales", SalesRead),
        ("PurchaseRegister", "Purchase Register", PurchaseRead),
        ("PurchaseReturnRegister", "Purchase Return Register", PurchaseRead),
        // Stock is valued at purchase rates, so it sits in the purchase family.
        ("StockSummary", "Stock Summary", PurchaseRead),
        ("StockValuation", "Stock Valuation", PurchaseRead),
        ("Outstanding", "Outstanding", AccountsRead),
        ("DayBook", "Day Book", AccountsRead),
        ("TrialBalance", "Trial Balance", AccountsRead),
        ("ProfitLoss", "Profit & Loss", AccountsRead)
    ];

    public static IReadOnlyList<(string Key, string Label)> Options { get; } =
        Reports.Select(r => (r.Key, r.Label)).ToList();

    public static string ReadPermissionFor(string reportKey)
    {
        foreach (var report in Reports)
        {
            if (string.Equals(report.Key, reportKey, StringComparison.Ordinal))
                return report.Permission;
        }

        throw new ArgumentException($"'{reportKey}' is not a report the assistant can read.", nameof(reportKey));
    }
}
