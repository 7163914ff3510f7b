using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ObtaVex.Data.Migrations
{
    [DbContext(typeof(YearDbContext))]
    [Migration("20260625105530_AddCnDnAdjustmentTables")]
    public partial class AddCnDnAdjustmentTables : Migration
    {
        /// <summary>
        /// Reverts this migration by dropping every table in the "transactions" schema that it
        /// created. Child tables go first, then their parents, with DocumentSeries last, because
        /// PostgreSQL refuses to drop a table that a remaining foreign key still references.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Line and allocation tables come first because they point at the voucher, note,
            // invoice, challan and order headers dropped further down. Moving any of these below
            // its header makes the migration fail partway through.
            migrationBuilder.DropTable(name: "BillAllocations", schema: "transactions");
            migrationBuilder.DropTable(name: "CreditNoteItems", schema: "transactions");
            migrationBuilder.DropTable(name: "DebitNoteItems", schema: "transactions");
            // DocumentCounters sits in the child group so that it is gone before DocumentSeries,
            // which this method drops last.
            migrationBuilder.DropTable(name: "DocumentCounters", schema: "transactions");
            migrationBuilder.DropTable(name: "JournalVoucherItems", schema: "transactions");
            migrationBuilder.DropTable(name: "LedgerOpeningBills", schema: "transactions");
            migrationBuilder.DropTable(name: "LedgerPostings", schema: "transactions");
            migrationBuilder.DropTable(name: "ProductOpeningBatches", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseChallanItems", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseInvoiceCreditAdjustments", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseInvoiceDebitAdjustments", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseInvoiceItems", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseInvoiceLevyLines", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseOrderItems", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseReturnChallanItems", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesChallanItems", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesInvoiceCreditAdjustments", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesInvoiceItems", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesInvoiceLevyLines", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesOrderItems", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesReturnChallanItems", schema: "transactions");
            migrationBuilder.DropTable(name: "SelfExpiryEntryItems", schema: "transactions");
            migrationBuilder.DropTable(name: "SelfExpiryPoolEntries", schema: "transactions");
            migrationBuilder.DropTable(name: "StockBatches", schema: "transactions");
            migrationBuilder.DropTable(name: "StockEntries", schema: "transactions");
            migrationBuilder.DropTable(name: "StockTransfers", schema: "transactions");
            migrationBuilder.DropTable(name: "SupplierReturnPoolEntries", schema: "transactions");
            // From here on the drops are header tables. They can only be dropped once every item,
            // adjustment, levy and allocation table referring to them has been removed above.
            migrationBuilder.DropTable(name: "PaymentVouchers", schema: "transactions");
            migrationBuilder.DropTable(name: "ReceiptVouchers", schema: "transactions");
            migrationBuilder.DropTable(name: "CreditNotes", schema: "transactions");
            migrationBuilder.DropTable(name: "DebitNotes", schema: "transactions");
            migrationBuilder.DropTable(name: "JournalVouchers", schema: "transactions");
            migrationBuilder.DropTable(name: "LedgerOpeningBalances", schema: "transactions");
            migrationBuilder.DropTable(name: "ProductOpeningStocks", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseChallans", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseInvoices", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseOrders", schema: "transactions");
            migrationBuilder.DropTable(name: "PurchaseReturnChallans", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesChallans", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesInvoices", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesOrders", schema: "transactions");
            migrationBuilder.DropTable(name: "SalesReturnChallans", schema: "transactions");
            migrationBuilder.DropTable(name: "SelfExpiryEntries", schema: "transactions");
            // Dropped last, after DocumentCounters and every header table, so that no remaining
            // table still depends on it.
            migrationBuilder.DropTable(name: "DocumentSeries", schema: "transactions");
        }
    }
}
