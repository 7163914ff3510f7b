/*
 * Print layouts for reports; being first, StandardGrid is the enum's default value.
 */
namespace ObtaVex.Services.Reporting;

public enum ReportPrintTemplate
{
    StandardGrid,
    OutstandingStatement,
    LedgerAccount,
    StockDivisionStatement,
    StockSalesStatement,
    HierarchicalSales,
    FinalAccountDetailed,
    ProductFinalBalance,
    LocationFinalBalance
}
