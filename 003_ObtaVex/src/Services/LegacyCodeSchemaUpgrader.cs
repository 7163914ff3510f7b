/*
 * Adds a nullable LegacyCode column of up to 50 characters to fixed lists of tables in the master
 * and transactions schemas. One builder turns a table list into one ALTER per table, and the
 * result runs as a single batch through the matching context. IF NOT EXISTS leaves existing
 * columns untouched, so repeated runs are harmless.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>Adds nullable LegacyCode columns to master and transaction tables.</summary>
public static class LegacyCodeSchemaUpgrader
{
    private static readonly string[] MasterTables =
    {
        "MainCompanies", "CompanyDivisions", "ItemGroups", "ItemCategories", "DrugSalts", "Taxes", "HSNs",
        "Products", "Parties", "States", "Cities", "Areas", "Roots", "LedgerAccountGroups",
        "LedgerGroups", "Categories", "Salesmen", "DeliveryMen", "Transports", "MainFirms", "LevyTypes"
    };

    private static readonly string[] TransactionTables =
    {
        "SalesInvoices", "PurchaseInvoices", "SalesChallans", "PurchaseChallans", "SalesReturnChallans",
        "PurchaseReturnChallans", "CreditNotes", "DebitNotes", "SalesOrders", "SalesQuotations",
        "PurchaseOrders", "ReceiptVouchers", "PaymentVouchers", "JournalVouchers", "StockEntries",
        "StockAdjustmentEntries", "SelfExpiryEntries"
    };

    public static void EnsureMasterColumns(MasterDbContext context)
    {
        // The empty-length check skips the database call when the table list produces no
        // statements.
        var sql = BuildAddColumnStatements("master", MasterTables);
        if (sql.Length > 0)
        {
            context.Database.ExecuteSqlRaw(sql);
        }
    }

    public static void EnsureTransactionColumns(YearDbContext context)
    {
        var sql = BuildAddColumnStatements("transactions", TransactionTables);
        if (sql.Length > 0)
        {
            context.Database.ExecuteSqlRaw(sql);
        }
    }

    /// <summary>
    /// Example: ("master", ["Taxes"]) yields ALTER TABLE master."Taxes" ADD COLUMN IF NOT EXISTS
    /// "LegacyCode" character varying(50) NULL; followed by a newline. The table name is quoted so
    /// its case is kept; the schema name is not quoted.
    /// </summary>
    private static string BuildAddColumnStatements(string schema, IEnumerable<string> tables)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var table in tables)
        {
            sb.AppendLine(
                $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"LegacyCode\" character varying(50) NULL;");
        }

        return sb.ToString();
    }
}
