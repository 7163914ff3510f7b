/*
 * Loosens purchase invoice uniqueness in the transactions schema so that an invoice number only
 * has to be unique per financial year and party, not per financial year. Down restores the
 * stricter per-year rule.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace ObtaVex.Data.Migrations;

/// <summary>Supplier bill numbers are unique per party (per FY), not only per FY.</summary>
public class PurchaseInvoiceUniquePerParty : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every row that passed the old index also passes the new wider key. Example: parties 5
        // and 9 may now both hold "INV-1" in year 3.
        migrationBuilder.DropIndex(
            name: "IX_PurchaseInvoices_FinancialYearId_InvoiceNo",
            table: "PurchaseInvoices",
            schema: "transactions");

        migrationBuilder.CreateIndex(
            name: "IX_PurchaseInvoices_FinancialYearId_PartyId_InvoiceNo",
            table: "PurchaseInvoices",
            columns: new[] { "FinancialYearId", "PartyId", "InvoiceNo" },
            schema: "transactions",
            unique: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_PurchaseInvoices_FinancialYearId_PartyId_InvoiceNo",
            table: "PurchaseInvoices",
            schema: "transactions");

        // Creating this stricter unique index fails if two parties already share an invoice number
        // within one financial year.
        migrationBuilder.CreateIndex(
            name: "IX_PurchaseInvoices_FinancialYearId_InvoiceNo",
            table: "PurchaseInvoices",
            columns: new[] { "FinancialYearId", "InvoiceNo" },
            schema: "transactions",
            unique: true);
    }
}
