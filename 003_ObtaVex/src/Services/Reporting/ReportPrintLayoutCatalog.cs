/*
 * Maps report keys to print templates and sales layouts, and picks the columns to print. A
 * case-insensitive dictionary is filled once by the static constructor before any lookup runs.
 * GetTemplate and PrintDiffersFromView read that dictionary. GetSalesLayout and
 * ResolvePrintColumns do not use it. Keys that were never registered fall back to the standard
 * grid template.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public static class ReportPrintLayoutCatalog
{
    /// <summary>
    /// Keys are matched with OrdinalIgnoreCase, so "ledger" and "Ledger" find the same entry.
    /// </summary>
    private static readonly Dictionary<string, ReportPrintTemplate> Templates =
        new(StringComparer.OrdinalIgnoreCase);

    static ReportPrintLayoutCatalog()
    {
        RegisterAll();
    }

    /// <summary>
    /// An unknown key, or a key with different spelling, gets StandardGrid rather than an error.
    /// </summary>
    public static ReportPrintTemplate GetTemplate(string reportKey) =>
        Templates.TryGetValue(reportKey, out var template)
            ? template
            : ReportPrintTemplate.StandardGrid;

    /// <summary>
    /// None of the keys in RegisterAll maps to StandardGrid, so this is true exactly for the
    /// registered keys.
    /// </summary>
    public static bool PrintDiffersFromView(string reportKey) =>
        GetTemplate(reportKey) != ReportPrintTemplate.StandardGrid;

    /// <summary>
    /// This switch compares strings case-sensitively, unlike the template dictionary;
    /// "partyitemsales" returns null here but still finds HierarchicalSales there. The purchase
    /// keys share the sales layouts.
    /// </summary>
    public static CompanySalesLayout? GetSalesLayout(string reportKey) =>
        reportKey switch
        {
            "CompanyItemPartySales" => CompanySalesLayout.CompanyItemParty,
            "CompanyPartyItemSales" => CompanySalesLayout.CompanyPartyItem,
            "PartyItemSales" or "PartyItemPurchase" => CompanySalesLayout.PartyItem,
            "ItemPartySales" or "ItemPartyPurchase" => CompanySalesLayout.ItemParty,
            _ => null
        };

    /// <summary>
    /// Keeps only the visible columns and sorts them by DisplayOrder; the report key plays no part
    /// in the result.
    /// </summary>
    public static IReadOnlyList<ReportColumnOption> ResolvePrintColumns(
        string reportKey,
        IReadOnlyList<ReportColumnOption> viewColumns) =>
        viewColumns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();

    /// <summary>
    /// Several keys share one template, for example all nine stock keys use StockDivisionStatement.
    /// </summary>
    private static void RegisterAll()
    {
        Register("Outstanding", ReportPrintTemplate.OutstandingStatement);
        Register("CustomerOutstanding", ReportPrintTemplate.OutstandingStatement);
        Register("SupplierOutstanding", ReportPrintTemplate.OutstandingStatement);
        Register("BillPendingReceivable", ReportPrintTemplate.OutstandingStatement);
        Register("PartyConfirmation", ReportPrintTemplate.OutstandingStatement);

        Register("Ledger", ReportPrintTemplate.LedgerAccount);

        Register("StockSummary", ReportPrintTemplate.StockDivisionStatement);
        Register("StockValuation", ReportPrintTemplate.StockDivisionStatement);
        Register("BatchStockDetail", ReportPrintTemplate.StockDivisionStatement);
        Register("NearExpiry", ReportPrintTemplate.StockDivisionStatement);
        Register("ExpiredStock", ReportPrintTemplate.StockDivisionStatement);
        Register("NegativeStock", ReportPrintTemplate.StockDivisionStatement);
        Register("MinStockAlert", ReportPrintTemplate.StockDivisionStatement);
        Register("StockMovement", ReportPrintTemplate.StockDivisionStatement);
        Register("NonMovingStock", ReportPrintTemplate.StockDivisionStatement);

        Register("StockSalesStatement", ReportPrintTemplate.StockSalesStatement);

        Register("CompanyItemPartySales", ReportPrintTemplate.HierarchicalSales);
        Register("CompanyPartyItemSales", ReportPrintTemplate.HierarchicalSales);
        Register("PartyItemSales", ReportPrintTemplate.HierarchicalSales);
        Register("ItemPartySales", ReportPrintTemplate.HierarchicalSales);
        Register("PartyItemPurchase", ReportPrintTemplate.HierarchicalSales);
        Register("ItemPartyPurchase", ReportPrintTemplate.HierarchicalSales);

        Register("TradingAccount", ReportPrintTemplate.FinalAccountDetailed);
        Register("ProfitLoss", ReportPrintTemplate.FinalAccountDetailed);
        Register("BalanceSheet", ReportPrintTemplate.FinalAccountDetailed);
    }

    /// <summary>
    /// The indexer overwrites, so registering a key twice keeps the later template.
    /// </summary>
    private static void Register(string reportKey, ReportPrintTemplate template) =>
        Templates[reportKey] = template;
}
