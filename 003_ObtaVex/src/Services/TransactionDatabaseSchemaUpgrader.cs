/*
 * Brings an existing PostgreSQL year database's transactions schema into the shape the data model
 * expects, using DDL and data fixes that can be repeated. EnsureUpToDate is the single entry
 * point. It returns early when this process has already finished a pass on the same connection
 * string. Otherwise it builds one large batch of CREATE TABLE IF NOT EXISTS and ADD COLUMN IF NOT
 * EXISTS statements, runs a fixed sequence of per-feature Ensure methods and helpers from other
 * upgraders, and finally records the database in two static fields. Column definitions for table
 * groups come from TransactionSchemaColumns and are translated by ToPostgresColumnDefinition,
 * while type repairs use PL/pgSQL DO blocks that check information_schema before altering
 * anything. Within this class, the item-count backfill is the one step that can defer itself,
 * logging the reason to a file instead of failing startup.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// Ensures legacy year databases match the current EF model (PostgreSQL only).
/// Safe to run on every startup.
/// </summary>
public static class TransactionDatabaseSchemaUpgrader
{
    /// <summary>
    /// Compared only with _appliedVersionInSession, which starts at -1 and is only ever assigned
    /// this value. Within one process the version check is therefore true exactly when some pass
    /// has finished.
    /// </summary>
    private const int SchemaVersion = 41;

    /// <summary>
    /// Static and process-wide, with no lock. It records that one full pass finished in this
    /// process, and _appliedDatabaseInSession records which database it ran on. A YearDbContext for
    /// another year database in the same process runs the upgrade again. Two threads calling at once
    /// can both run the upgrade; every statement is written to be repeatable, so that costs time,
    /// not correctness.
    /// </summary>
    private static int _appliedVersionInSession = -1;

    /// <summary>
    /// Holds the connection string of the last database a pass finished on, not a set of them.
    /// Switching from database A to B and back to A runs the full upgrade again for A, because the
    /// field now holds B's key.
    /// </summary>
    private static string? _appliedDatabaseInSession;

    /// <summary>
    /// Runs every upgrade step against the given year context in a fixed order, with no explicit
    /// transaction around them. If a step throws, statements already executed stay applied and the
    /// exception reaches the caller. The session markers at the end stay unchanged, so the next
    /// call repeats the whole pass from the start. Each statement uses IF NOT EXISTS, IF EXISTS or
    /// a guarded DO block, so running it again leaves the schema as it was.
    /// </summary>
    public static void EnsureUpToDate(YearDbContext context)
    {
        // The key is the raw connection string text. Two contexts that reach the same database
        // through differently written strings count as different databases, and each one triggers
        // a pass.
        var databaseKey = context.Database.GetConnectionString();
        // Both fields must match. The version check alone would skip the upgrade for a second year
        // database opened later in the same process.
        if (_appliedVersionInSession == SchemaVersion && _appliedDatabaseInSession == databaseKey)
            return;

        // Runs before any statement in this method, ahead of everything the batch below creates or
        // alters.
        LedgerAccountMergeUpgrader.EnsureTransactionColumnsMerged(context);

        // Every table this class touches lives in the transactions schema, and each helper
        // declares the same constant locally.
        const string schema = "transactions";
        // Collects DDL for the first large batch. Building the text sends nothing to the database;
        // it is executed once, at the ExecuteSqlRaw call further down, after the GST and quotation
        // helpers have run.
        var createSql = new StringBuilder();
        // Creates the levy-line, return-pool, credit-adjustment, return-challan and self-expiry
        // tables only when they are absent, leaving an existing table untouched. Any column a
        // table needs beyond its CREATE definition therefore also needs an ADD COLUMN IF NOT
        // EXISTS, as done below for SupplierReturnPoolEntries and PurchaseReturnChallanItems.
        // Child tables have ON DELETE CASCADE keys to their headers, so deleting a header removes
        // its lines. The levy and credit-adjustment tables reference SalesInvoices and
        // PurchaseInvoices, which must already exist.
        createSql.AppendLine($@"CREATE TABLE IF NOT EXISTS {schema}.""SalesInvoiceLevyLines"" (
    ""Id"" serial PRIMARY KEY,
    ""SalesInvoiceId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""LevyTypeId"" integer NOT NULL,
    ""LevyCode"" character varying(20) NOT NULL,
    ""LevyName"" character varying(100) NOT NULL,
    ""Effect"" integer NOT NULL,
    ""Sign"" integer NOT NULL,
    ""CalculationMode"" integer NOT NULL,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GstRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""GstAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""LineTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""DisplayOrder"" integer NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_SalesInvoiceLevyLines_SalesInvoices""
        FOREIGN KEY (""SalesInvoiceId"")
        REFERENCES {schema}.""SalesInvoices"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""PurchaseInvoiceLevyLines"" (
    ""Id"" serial PRIMARY KEY,
    ""PurchaseInvoiceId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""LevyTypeId"" integer NOT NULL,
    ""LevyCode"" character varying(20) NOT NULL,
    ""LevyName"" character varying(100) NOT NULL,
    ""Effect"" integer NOT NULL,
    ""Sign"" integer NOT NULL,
    ""CalculationMode"" integer NOT NULL,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GstRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""GstAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""LineTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""DisplayOrder"" integer NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_PurchaseInvoiceLevyLines_PurchaseInvoices""
        FOREIGN KEY (""PurchaseInvoiceId"")
        REFERENCES {schema}.""PurchaseInvoices"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""SupplierReturnPoolEntries"" (
    ""Id"" serial PRIMARY KEY,
    ""CreditNoteId"" integer,
    ""CreditNoteItemId"" integer,
    ""SalesReturnChallanId"" integer,
    ""SalesReturnChallanItemId"" integer,
    ""PartyId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""BatchNo"" character varying(50) NOT NULL,
    ""ExpiryDate"" timestamp without time zone,
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS {schema}.""SalesInvoiceCreditAdjustments"" (
    ""Id"" serial PRIMARY KEY,
    ""SalesInvoiceId"" integer NOT NULL,
    ""CreditNoteId"" integer NOT NULL,
    ""CreditNoteNo"" character varying(50) NOT NULL,
    ""CreditNoteDate"" timestamp without time zone NOT NULL,
    ""AdjustedAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_SalesInvoiceCreditAdjustments_SalesInvoices""
        FOREIGN KEY (""SalesInvoiceId"")
        REFERENCES {schema}.""SalesInvoices"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""SalesReturnChallans"" (
    ""Id"" serial PRIMARY KEY,
    ""ChallanNo"" character varying(50) NOT NULL,
    ""ChallanDate"" timestamp without time zone NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentSeriesId"" integer,
    ""Reason"" character varying(500),
    ""SubTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""Remarks"" text,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS {schema}.""SalesReturnChallanItems"" (
    ""Id"" serial PRIMARY KEY,
    ""SalesReturnChallanId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""FreeQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount3"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount4"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""BatchNo"" character varying(50),
    ""ExpiryDate"" timestamp without time zone,
    ""Mrp"" numeric(18,2) NOT NULL DEFAULT 0,
    ""ReturnDisposition"" integer NOT NULL DEFAULT 0,
    ""ConvertedQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""PendingQty"" numeric(18,3) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_SalesReturnChallanItems_SalesReturnChallans""
        FOREIGN KEY (""SalesReturnChallanId"")
        REFERENCES {schema}.""SalesReturnChallans"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""SelfExpiryEntries"" (
    ""Id"" serial PRIMARY KEY,
    ""EntryNo"" character varying(50) NOT NULL,
    ""EntryDate"" timestamp without time zone NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentSeriesId"" integer,
    ""CompanyDivisionId"" integer,
    ""ExpiryUpToMonth"" integer NOT NULL DEFAULT 1,
    ""ExpiryUpToYear"" integer NOT NULL DEFAULT 2025,
    ""Remarks"" text,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE TABLE IF NOT EXISTS {schema}.""SelfExpiryEntryItems"" (
    ""Id"" serial PRIMARY KEY,
    ""SelfExpiryEntryId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""BatchNo"" character varying(50) NOT NULL,
    ""ExpiryDate"" timestamp without time zone,
    ""AvailableQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Disposition"" integer NOT NULL DEFAULT 1,
    CONSTRAINT ""FK_SelfExpiryEntryItems_SelfExpiryEntries""
        FOREIGN KEY (""SelfExpiryEntryId"")
        REFERENCES {schema}.""SelfExpiryEntries"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""SelfExpiryPoolEntries"" (
    ""Id"" serial PRIMARY KEY,
    ""SelfExpiryEntryId"" integer NOT NULL,
    ""SelfExpiryEntryItemId"" integer NOT NULL,
    ""CompanyDivisionId"" integer,
    ""ProductId"" integer NOT NULL,
    ""BatchNo"" character varying(50) NOT NULL,
    ""ExpiryDate"" timestamp without time zone,
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""IssuedQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS {schema}.""PurchaseReturnChallans"" (
    ""Id"" serial PRIMARY KEY,
    ""ChallanNo"" character varying(50) NOT NULL,
    ""ChallanDate"" timestamp without time zone NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentSeriesId"" integer,
    ""Reason"" character varying(500),
    ""SubTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""Remarks"" text,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS {schema}.""PurchaseReturnChallanItems"" (
    ""Id"" serial PRIMARY KEY,
    ""PurchaseReturnChallanId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount3"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount4"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""BatchNo"" character varying(50),
    ""ExpiryDate"" timestamp without time zone,
    ""SourceDisposition"" integer NOT NULL DEFAULT 0,
    ""SourceSupplierPoolEntryId"" integer,
    ""SourceSelfExpiryPoolEntryId"" integer,
    ""ConvertedQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""PendingQty"" numeric(18,3) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_PurchaseReturnChallanItems_PurchaseReturnChallans""
        FOREIGN KEY (""PurchaseReturnChallanId"")
        REFERENCES {schema}.""PurchaseReturnChallans"" (""Id"")
        ON DELETE CASCADE
);");

        // For each header table listed in TransactionSchemaColumns, appends the BillType and
        // Transport additions, then the shared header columns, then two DO blocks that repair
        // types and nulls.
        foreach (var table in TransactionSchemaColumns.HeaderTables)
        {
            // The NOT NULL DEFAULT 1 makes PostgreSQL fill 1 into every existing row at the moment
            // the column is added.
            createSql.AppendLine(
                $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"BillType\" integer NOT NULL DEFAULT 1;");
            // Transport is nullable with no default, so existing rows get NULL.
            createSql.AppendLine(
                $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"Transport\" character varying(100);");
            // Each entry pairs a column name with a type string in the form
            // ToPostgresColumnDefinition reads. The translated type is appended verbatim after the
            // quoted name.
            foreach (var (name, sqliteType) in TransactionSchemaColumns.HeaderColumns)
            {
                // Translated per column on every pass. Whether NOT NULL and a default carry over
                // depends on the leading keyword, as described at ToPostgresColumnDefinition.
                var pgType = ToPostgresColumnDefinition(sqliteType);
                createSql.AppendLine(
                    $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"{name}\" {pgType};");
            }
            // The DO block acts only while IsInterState is still stored as int4, converting it to
            // boolean with IsInterState <> 0, so 1 and any other non-zero value become true and 0
            // becomes false. The default is dropped first because an integer default cannot be
            // cast to boolean during ALTER TYPE. Then false becomes the default and the column is
            // made NOT NULL. Once converted, udt_name is no longer int4 and the block does nothing
            // on later passes.
            createSql.AppendLine(
                $"DO $isInterState$\r\nBEGIN\r\n  IF EXISTS (\r\n    SELECT 1 FROM information_schema.columns\r\n    WHERE table_schema = '{schema}' AND table_name = '{table}'\r\n      AND column_name = 'IsInterState' AND udt_name = 'int4'\r\n  ) THEN\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"IsInterState\" DROP DEFAULT;\r\n    ALTER TABLE {schema}.\"{table}\"\r\n      ALTER COLUMN \"IsInterState\" TYPE boolean USING (\"IsInterState\" <> 0);\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"IsInterState\" SET DEFAULT false;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"IsInterState\" SET NOT NULL;\r\n  END IF;\r\nEND $isInterState$;");
            // Normalizes three optional columns before making them NOT NULL, each guarded by an
            // existence check so a table without the column is skipped. Null EwayDistanceKm and
            // ItemCount become 0. EwayTransactionType becomes 1 when null or outside 1 to 4, so a
            // stored 7 turns into 1 while 3 stays. Each UPDATE must precede SET NOT NULL, which
            // PostgreSQL refuses while any null remains.
            createSql.AppendLine(
                $"DO $ewayNotNull$\r\nBEGIN\r\n  IF EXISTS (\r\n    SELECT 1 FROM information_schema.columns\r\n    WHERE table_schema = '{schema}' AND table_name = '{table}'\r\n      AND column_name = 'EwayDistanceKm'\r\n  ) THEN\r\n    UPDATE {schema}.\"{table}\" SET \"EwayDistanceKm\" = 0 WHERE \"EwayDistanceKm\" IS NULL;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"EwayDistanceKm\" SET DEFAULT 0;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"EwayDistanceKm\" SET NOT NULL;\r\n  END IF;\r\n  IF EXISTS (\r\n    SELECT 1 FROM information_schema.columns\r\n    WHERE table_schema = '{schema}' AND table_name = '{table}'\r\n      AND column_name = 'EwayTransactionType'\r\n  ) THEN\r\n    UPDATE {schema}.\"{table}\"\r\n      SET \"EwayTransactionType\" = 1\r\n      WHERE \"EwayTransactionType\" IS NULL OR \"EwayTransactionType\" NOT BETWEEN 1 AND 4;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"EwayTransactionType\" SET DEFAULT 1;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"EwayTransactionType\" SET NOT NULL;\r\n  END IF;\r\n  IF EXISTS (\r\n    SELECT 1 FROM information_schema.columns\r\n    WHERE table_schema = '{schema}' AND table_name = '{table}'\r\n      AND column_name = 'ItemCount'\r\n  ) THEN\r\n    UPDATE {schema}.\"{table}\" SET \"ItemCount\" = 0 WHERE \"ItemCount\" IS NULL;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"ItemCount\" SET DEFAULT 0;\r\n    ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"ItemCount\" SET NOT NULL;\r\n  END IF;\r\nEND $ewayNotNull$;");
        }

        // Each line table receives three column sets in turn: the shared line columns, the
        // return-line extras and the rate columns.
        foreach (var table in TransactionSchemaColumns.LineTables)
        {
            foreach (var (name, sqliteType) in TransactionSchemaColumns.LineColumns)
            {
                var pgType = ToPostgresColumnDefinition(sqliteType);
                createSql.AppendLine(
                    $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"{name}\" {pgType};");
            }

            // Applied to every table in LineTables, not to a separate list of return tables.
            foreach (var (name, sqliteType) in TransactionSchemaColumns.ReturnLineExtraColumns)
            {
                var pgType = ToPostgresColumnDefinition(sqliteType);
                createSql.AppendLine(
                    $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"{name}\" {pgType};");
            }

            // Rate columns go last, after the shared and return columns of the same table.
            foreach (var (name, sqliteType) in TransactionSchemaColumns.RateLineColumns)
            {
                var pgType = ToPostgresColumnDefinition(sqliteType);
                createSql.AppendLine(
                    $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"{name}\" {pgType};");
            }
        }

        // Fixed additions for credit and debit note items, supplier return pool entries, stock
        // batches, opening batches, notes and stock entries. The two DROP NOT NULL statements let
        // pool rows leave CreditNoteId and CreditNoteItemId null. PostgreSQL accepts DROP NOT NULL
        // on a column that is already nullable, so repeating them succeeds. Existing rows get the
        // declared defaults, for example StockEntries.DocumentType becomes 3.
        createSql.AppendLine($@"ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount3"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount4"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""ReturnDisposition"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""SourceSalesInvoiceId"" integer;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""SourceSalesInvoiceItemId"" integer;
ALTER TABLE {schema}.""CreditNoteItems""
    ADD COLUMN IF NOT EXISTS ""Mrp"" numeric(18,2) NOT NULL DEFAULT 0;

ALTER TABLE {schema}.""SupplierReturnPoolEntries""
    ADD COLUMN IF NOT EXISTS ""SalesReturnChallanId"" integer;
ALTER TABLE {schema}.""SupplierReturnPoolEntries""
    ADD COLUMN IF NOT EXISTS ""SalesReturnChallanItemId"" integer;
ALTER TABLE {schema}.""SupplierReturnPoolEntries""
    ALTER COLUMN ""CreditNoteId"" DROP NOT NULL;
ALTER TABLE {schema}.""SupplierReturnPoolEntries""
    ALTER COLUMN ""CreditNoteItemId"" DROP NOT NULL;

ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""IsActive"" boolean NOT NULL DEFAULT true;
ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""Barcode"" character varying(50) NULL;
ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""HasManualMetadataOverride"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""ManualMetadataOverrideDate"" timestamp without time zone NULL;
ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""HoldQty"" numeric(18,3) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""IsOnHold"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""StockBatches""
    ADD COLUMN IF NOT EXISTS ""HoldReason"" character varying(250) NULL;
ALTER TABLE {schema}.""ProductOpeningBatches""
    ADD COLUMN IF NOT EXISTS ""Barcode"" character varying(50) NULL;

ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""DocumentSeriesId"" integer;
ALTER TABLE {schema}.""DebitNotes""
    ADD COLUMN IF NOT EXISTS ""DocumentSeriesId"" integer;
ALTER TABLE {schema}.""StockEntries""
    ADD COLUMN IF NOT EXISTS ""DocumentSeriesId"" integer;
ALTER TABLE {schema}.""StockEntries""
    ADD COLUMN IF NOT EXISTS ""DocumentType"" integer NOT NULL DEFAULT 3;

ALTER TABLE {schema}.""SupplierReturnPoolEntries""
    ADD COLUMN IF NOT EXISTS ""IssuedQty"" numeric(18,3) NOT NULL DEFAULT 0;

ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""SourceDisposition"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""SourceSupplierPoolEntryId"" integer;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""SourceSelfExpiryPoolEntryId"" integer;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount3"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""DebitNoteItems""
    ADD COLUMN IF NOT EXISTS ""Discount4"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallanItems""
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallanItems""
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallanItems""
    ADD COLUMN IF NOT EXISTS ""Discount3"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallanItems""
    ADD COLUMN IF NOT EXISTS ""Discount4"" numeric(18,2) NOT NULL DEFAULT 0;");

        // Voucher tables only gain a nullable DocumentSeriesId here.
        // DocumentSeriesDefaults.EnsureAll runs at the end of the pass.
        foreach (var table in TransactionSchemaColumns.VoucherTables)
        {
            createSql.AppendLine(
                $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"DocumentSeriesId\" integer;");
        }

        // Receipt and payment voucher tables take their extra columns from a separate list,
        // translated the same way as header and line columns.
        foreach (var table in TransactionSchemaColumns.ReceiptPaymentVoucherTables)
        {
            foreach (var (name, sqliteType) in TransactionSchemaColumns.ReceiptPaymentVoucherColumns)
            {
                var pgType = ToPostgresColumnDefinition(sqliteType);
                createSql.AppendLine(
                    $"ALTER TABLE {schema}.\"{table}\" ADD COLUMN IF NOT EXISTS \"{name}\" {pgType};");
            }
        }

        // Runs before the batch executes, under its own five-minute timeout. The SalesInvoices
        // E-way columns it adds therefore already exist when the batch's guarded E-way blocks look
        // for them.
        EnsureGstComplianceSchema(context);
        // Creates the quotation tables before the batch runs, so any batch statement that names
        // SalesQuotations or SalesQuotationItems finds them.
        EnsureSalesQuotationTables(context);
        // Sends the whole batch as a single command. Its statements run in the order appended:
        // table creation, per-header columns and repairs, per-line columns, fixed additions, then
        // voucher columns.
        context.Database.ExecuteSqlRaw(createSql.ToString());

        // Runs after the batch, so any of the listed columns the batch has just added, including
        // ones added as text, are present for the type checks.
        EnsureSalesQuotationColumnTypes(context);
        // Follows the batch for the same reason, covering ConversionFactor on every line table.
        EnsureLineConversionFactorColumnTypes(context);

        EnsureAccountVoucherTables(context);
        // Creates StockAdjustmentEntries and its total columns, which BackfillLineItemCounts later
        // fills.
        EnsureStockAdjustmentTables(context);
        LegacyCodeSchemaUpgrader.EnsureTransactionColumns(context);
        // Adds ItemCount to every header table, plus the SelfExpiryEntries totals, ahead of the
        // backfill, whose UPDATEs filter on ItemCount = 0 and need the column.
        EnsureLineItemCountSchemaColumns(context);
        // Drops the party foreign keys; that method explains why the constraints must go before
        // the table.
        EnsureVoucherPartyForeignKeysRemoved(context);
        DatabasePerformanceUpgrader.EnsureTransactionIndexes(context);
        EnsureOpeningBalanceColumns(context);
        EnsurePurchaseSettlementColumns(context);
        EnsureSalesSettlementColumns(context);
        EnsurePurchaseReturnChallanClaimColumns(context);
        EnsureRetailSalesColumns(context);
        EnsureBillToShipToColumns(context);
        EnsureRetailSalesReturnColumns(context);
        EnsureRetailPaymentLineTables(context);
        EnsureSalesOrderIntakeColumns(context);
        EnsurePurchaseOrderSuggestColumns(context);
        EnsurePurchaseIndentTables(context);
        EnsureChequeBankingTables(context);
        EnsureLedgerReconciliationColumns(context);
        EnsureSpecialSaleAndSchemeClaimSchema(context);
        EnsurePurchaseDifferenceTable(context);
        EnsurePayrollTables(context);
        EnsureAccountAdjustmentTable(context);
        EnsureAttendanceTables(context);
        // Must precede the next call, whose UPDATE and DELETE filter on the
        // SettlesStockOnlyDocuments column added here.
        EnsureStockOnlySeriesColumns(context);
        // Runs on every pass, so ledger postings of flagged series are removed again each time
        // this database is upgraded.
        EnsureStockOnlySettlementNoAccounts(context);
        EnsureDocumentUserAuditColumns(context);
        EnsureOpeningBillNoteAdjustments(context);
        EnsureNoteTaxApplicableColumns(context);
        NumericPrecisionSchemaUpgrader.EnsureTransactionsUpToDate(context);
        // Placed after every step that adds ItemCount and total columns. If it defers itself, the
        // pass still completes and the markers below are set. It is then tried again only when a
        // pass for another database replaces the stored key, or in a new process.
        BackfillLineItemCounts(context);
        PurchaseImportSchemaUpgrader.EnsureTransactionsUpToDate(context);
        DocumentSeriesDefaults.EnsureAll(context);
        // Uses a separate master context, created and disposed inside that method.
        NotifySchemaUpgradeIfNeeded(context);
        // Written only after every step above has returned normally. An exception anywhere leaves
        // both markers as they were, so the pass is repeated on the next call.
        _appliedDatabaseInSession = databaseKey;
        _appliedVersionInSession = SchemaVersion;
    }

    /// <summary>
    /// Creates the GST compliance outbox and adds the e-invoice and E-way columns to SalesInvoices,
    /// all under a five-minute command timeout that is restored afterwards.
    /// </summary>
    private static void EnsureGstComplianceSchema(YearDbContext context)
    {
        const string schema = "transactions";

        // Saved so the finally block can restore it. GetCommandTimeout returns null when no
        // timeout was set, and SetCommandTimeout accepts that null back.
        var originalTimeout = context.Database.GetCommandTimeout();
        // The ALTER COLUMN ... TYPE statements below can rewrite the whole SalesInvoices table,
        // which may take minutes on a large year database.
        context.Database.SetCommandTimeout(TimeSpan.FromMinutes(5));

        try
        {
            // A unique index on IdempotencyKey makes the database reject a second outbox row with
            // the same key. CreatedUtc defaults to NOW() AT TIME ZONE 'UTC', which gives UTC
            // wall-clock time in a column without a time zone. E-way values are normalized before
            // SET NOT NULL, as in the batch. The closing USING clauses turn text date columns into
            // timestamps, with empty strings becoming NULL.
            context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""GstComplianceOutbox"" (
    ""Id"" bigserial PRIMARY KEY,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentType"" character varying(30) NOT NULL,
    ""DocumentId"" integer NOT NULL,
    ""Operation"" character varying(30) NOT NULL,
    ""Status"" character varying(30) NOT NULL DEFAULT 'Pending',
    ""IdempotencyKey"" character varying(100) NOT NULL,
    ""AttemptCount"" integer NOT NULL DEFAULT 0,
    ""CreatedUtc"" timestamp without time zone NOT NULL DEFAULT (NOW() AT TIME ZONE 'UTC'),
    ""NextAttemptUtc"" timestamp without time zone,
    ""LockedUntilUtc"" timestamp without time zone,
    ""LockedBy"" character varying(100),
    ""CompletedUtc"" timestamp without time zone,
    ""ProviderTransactionId"" character varying(100),
    ""LastErrorCode"" character varying(100),
    ""LastErrorMessage"" character varying(2000),
    ""RequestJson"" text
);

ALTER TABLE {schema}.""GstComplianceOutbox""
    ADD COLUMN IF NOT EXISTS ""RequestJson"" text;

ALTER TABLE {schema}.""GstComplianceOutbox""
    ALTER COLUMN ""ProviderTransactionId"" TYPE text;

CREATE UNIQUE INDEX IF NOT EXISTS ""UX_GstComplianceOutbox_IdempotencyKey""
    ON {schema}.""GstComplianceOutbox"" (""IdempotencyKey"");
CREATE INDEX IF NOT EXISTS ""IX_GstComplianceOutbox_Pending""
    ON {schema}.""GstComplianceOutbox"" (""Status"", ""NextAttemptUtc"", ""CreatedUtc"");

ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""Irn"" character varying(64);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""AckNo"" character varying(64);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""AckDate"" timestamp without time zone;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayBillNo"" character varying(32);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayBillDate"" timestamp without time zone;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayValidUpto"" timestamp without time zone;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EInvoiceStatus"" character varying(30);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayBillStatus"" character varying(30);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EInvoiceSignedQr"" text;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EInvoiceSignedInvoice"" text;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EInvoiceCancelReason"" character varying(500);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayTransactionType"" integer NOT NULL DEFAULT 1;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwaySubSupplyType"" character varying(2);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwaySubSupplyDescription"" character varying(20);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayTransporterId"" character varying(15);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayTransporterName"" character varying(100);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayTransportMode"" character varying(1);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayDistanceKm"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayTransportDocumentNo"" character varying(15);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayTransportDocumentDate"" timestamp without time zone;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayVehicleNo"" character varying(15);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayVehicleType"" character varying(1);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToGstin"" character varying(15);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToTradeName"" character varying(100);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToAddress1"" character varying(120);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToAddress2"" character varying(120);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToPlace"" character varying(50);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToPincode"" integer;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayShipToStateCode"" integer;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EwayLastError"" character varying(500);

UPDATE {schema}.""SalesInvoices""
    SET ""EwayTransactionType"" = 1
    WHERE ""EwayTransactionType"" IS NULL OR ""EwayTransactionType"" NOT BETWEEN 1 AND 4;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayTransactionType"" SET DEFAULT 1;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayTransactionType"" SET NOT NULL;
UPDATE {schema}.""SalesInvoices""
    SET ""EwayDistanceKm"" = 0
    WHERE ""EwayDistanceKm"" IS NULL;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayDistanceKm"" SET DEFAULT 0;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayDistanceKm"" SET NOT NULL;

ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""AckDate"" TYPE timestamp without time zone
    USING CASE WHEN NULLIF(""AckDate""::text, '') IS NULL
        THEN NULL ELSE ""AckDate""::timestamp without time zone END;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayBillDate"" TYPE timestamp without time zone
    USING CASE WHEN NULLIF(""EwayBillDate""::text, '') IS NULL
        THEN NULL ELSE ""EwayBillDate""::timestamp without time zone END;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayValidUpto"" TYPE timestamp without time zone
    USING CASE WHEN NULLIF(""EwayValidUpto""::text, '') IS NULL
        THEN NULL ELSE ""EwayValidUpto""::timestamp without time zone END;
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""EwayTransportDocumentDate"" TYPE timestamp without time zone
    USING CASE WHEN NULLIF(""EwayTransportDocumentDate""::text, '') IS NULL
        THEN NULL ELSE ""EwayTransportDocumentDate""::timestamp without time zone END;");
            // A second command for the later outbox and attempt-count columns. It runs only if the
            // first command succeeded, and it uses the same extended timeout.
            context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""GstComplianceOutbox""
    ADD COLUMN IF NOT EXISTS ""ExportedFilePath"" text;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EInvoiceAttemptCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EWayBillAttemptCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""EInvoiceError"" character varying(500);");
        }
        finally
        {
            // Restores the saved timeout even when a statement throws, so later steps in
            // EnsureUpToDate run with the caller's setting.
            context.Database.SetCommandTimeout(originalTimeout);
        }
    }

    /// <summary>
    /// Creates the stock adjustment header and item tables with their indexes, then adds the
    /// multi-select filter columns, the Ptr and Pts rate columns and the cached totals. The unique
    /// index on FinancialYearId and EntryNo allows an entry number once per financial year. Items
    /// cascade-delete with their entry. EnsureLineItemCountSchemaColumns adds the SelfExpiryEntries
    /// ItemCount and TotalQty columns again; whichever runs second finds them and does nothing.
    /// </summary>
    private static void EnsureStockAdjustmentTables(YearDbContext context)
    {
        const string schema = "transactions";

        // ItemCount and the Total columns default to 0, which BackfillLineItemCounts treats as
        // "not yet computed" when it selects rows to fill.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""StockAdjustmentEntries"" (
    ""Id"" serial PRIMARY KEY,
    ""EntryNo"" character varying(50) NOT NULL,
    ""EntryDate"" timestamp without time zone NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentSeriesId"" integer,
    ""EntryMode"" integer NOT NULL DEFAULT 0,
    ""MainCompanyId"" integer,
    ""CompanyDivisionId"" integer,
    ""ItemGroupId"" integer,
    ""ItemCategoryId"" integer,
    ""StockQtyFilter"" integer NOT NULL DEFAULT 0,
    ""BatchFilter"" integer NOT NULL DEFAULT 0,
    ""Remarks"" character varying(500),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE TABLE IF NOT EXISTS {schema}.""StockAdjustmentEntryItems"" (
    ""Id"" serial PRIMARY KEY,
    ""StockAdjustmentEntryId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""BatchNo"" character varying(50) NOT NULL,
    ""ExpiryDate"" timestamp without time zone,
    ""SystemQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""RackQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""AdjustmentQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_StockAdjustmentEntryItems_StockAdjustmentEntries""
        FOREIGN KEY (""StockAdjustmentEntryId"")
        REFERENCES {schema}.""StockAdjustmentEntries"" (""Id"")
        ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_StockAdjustmentEntries_FY_EntryNo""
    ON {schema}.""StockAdjustmentEntries"" (""FinancialYearId"", ""EntryNo"");
CREATE INDEX IF NOT EXISTS ""IX_StockAdjustmentEntryItems_EntryId""
    ON {schema}.""StockAdjustmentEntryItems"" (""StockAdjustmentEntryId"");
CREATE INDEX IF NOT EXISTS ""IX_StockAdjustmentEntryItems_ProductBatch""
    ON {schema}.""StockAdjustmentEntryItems"" (""ProductId"", ""BatchNo"");

ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""MainCompanyIds"" character varying(500);
ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""CompanyDivisionIds"" character varying(500);
ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""ItemGroupIds"" character varying(500);
ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""ItemCategoryIds"" character varying(500);

ALTER TABLE {schema}.""StockAdjustmentEntryItems""
    ADD COLUMN IF NOT EXISTS ""Ptr"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""StockAdjustmentEntryItems""
    ADD COLUMN IF NOT EXISTS ""Pts"" numeric(18,2) NOT NULL DEFAULT 0;

ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""ItemCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""TotalSystemQty"" numeric(18,3) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""TotalRackQty"" numeric(18,3) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""StockAdjustmentEntries""
    ADD COLUMN IF NOT EXISTS ""TotalAdjustmentQty"" numeric(18,3) NOT NULL DEFAULT 0;

ALTER TABLE {schema}.""SelfExpiryEntries""
    ADD COLUMN IF NOT EXISTS ""ItemCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""SelfExpiryEntries""
    ADD COLUMN IF NOT EXISTS ""TotalQty"" numeric(18,3) NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Creates the quotation header and item tables with their indexes. It runs before the main
    /// batch so that statements referring to these tables find them.
    /// </summary>
    private static void EnsureSalesQuotationTables(YearDbContext context)
    {
        const string schema = "transactions";

        // QuotationNo is unique across the whole table rather than per financial year, unlike
        // stock adjustment entry numbers. Items cascade-delete with their quotation. Pending and
        // fulfilled quantities and the purchase and sale rates all default to 0.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""SalesQuotations"" (
    ""Id"" serial PRIMARY KEY,
    ""QuotationNo"" character varying(50) NOT NULL,
    ""QuotationDate"" timestamp without time zone NOT NULL,
    ""ValidUntilDate"" timestamp without time zone,
    ""PartyId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentSeriesId"" integer,
    ""SubTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""Remarks"" text,
    ""Transport"" character varying(100),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS {schema}.""SalesQuotationItems"" (
    ""Id"" serial PRIMARY KEY,
    ""SalesQuotationId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""FreeQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount3"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount4"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Discount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""BatchNo"" character varying(50),
    ""ExpiryDate"" timestamp without time zone,
    ""Mrp"" numeric(18,2) NOT NULL DEFAULT 0,
    ""PurchaseRate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""EffectivePurchaseRate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetPurchaseRate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SaleRate1"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SaleRate2"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SaleRate3"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SaleRate4"" numeric(18,2) NOT NULL DEFAULT 0,
    ""FulfilledQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""PendingQty"" numeric(18,3) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_SalesQuotationItems_SalesQuotations""
        FOREIGN KEY (""SalesQuotationId"")
        REFERENCES {schema}.""SalesQuotations"" (""Id"")
        ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SalesQuotations_QuotationNo""
    ON {schema}.""SalesQuotations"" (""QuotationNo"");
CREATE INDEX IF NOT EXISTS ""IX_SalesQuotations_PartyId_Date""
    ON {schema}.""SalesQuotations"" (""PartyId"", ""QuotationDate"");
CREATE INDEX IF NOT EXISTS ""IX_SalesQuotations_Status""
    ON {schema}.""SalesQuotations"" (""Status"");
CREATE INDEX IF NOT EXISTS ""IX_SalesQuotationItems_ProductId""
    ON {schema}.""SalesQuotationItems"" (""ProductId"", ""SalesQuotationId"");
CREATE INDEX IF NOT EXISTS ""IX_SalesQuotationItems_QuotationId""
    ON {schema}.""SalesQuotationItems"" (""SalesQuotationId"");");
    }

    /// <summary>
    /// Converts listed quotation columns that are still stored as text into their target types,
    /// then normalizes boolean and ConversionFactor values so those columns can be NOT NULL.
    /// </summary>
    private static void EnsureSalesQuotationColumnTypes(YearDbContext context)
    {
        (string Table, string Column, string PgType)[] columns =
        [
            ("SalesQuotations", "IsInterState", "boolean"),
            ("SalesQuotations", "DueDate", "timestamp without time zone"),
            ("SalesQuotations", "ModifiedDate", "timestamp without time zone"),
            ("SalesQuotations", "PartyBillDate", "timestamp without time zone"),
            ("SalesQuotations", "AckDate", "timestamp without time zone"),
            ("SalesQuotations", "EwayBillDate", "timestamp without time zone"),
            ("SalesQuotations", "EwayValidUpto", "timestamp without time zone"),
            ("SalesQuotations", "EwayTransportDocumentDate", "timestamp without time zone"),
            ("SalesQuotations", "DispatchThrough", "character varying(200)"),
            ("SalesQuotations", "OrderedBy", "character varying(100)"),
            ("SalesQuotations", "PartyBillNo", "character varying(50)"),
            ("SalesQuotations", "Remark1", "character varying(500)"),
            ("SalesQuotations", "Remark2", "character varying(500)"),
            ("SalesQuotationItems", "HSNCode", "character varying(20)"),
            ("SalesQuotationItems", "LineRemark", "character varying(200)"),
            ("SalesQuotationItems", "SourceChallanNo", "character varying(50)"),
            ("SalesQuotationItems", "SourceChallanDate", "timestamp without time zone"),
            ("SalesQuotationItems", "ConversionFactor", "numeric(18,6)")
        ];

        const string schema = "transactions";
        var sql = new StringBuilder();
        // One DO block per tuple. Every block reuses the $quotType$ tag, which PostgreSQL allows
        // because each block is a separate statement.
        foreach (var (table, column, pgType) in columns)
        {
            string convert;
            // The USING expression depends on the target type, because a plain cast cannot turn an
            // empty string into a boolean, number or timestamp.
            if (pgType == "boolean")
            {
                // Empty text becomes NULL and then false. Text that PostgreSQL accepts as a
                // boolean, such as 'true' or 't', keeps its value.
                convert = "COALESCE(NULLIF(\"" + column + "\"::text, '')::boolean, false)";
            }
            else if (pgType.StartsWith("numeric", StringComparison.OrdinalIgnoreCase))
            {
                // ConversionFactor falls back to 1 instead of 0, so an empty factor means
                // one-to-one rather than zero. Other numeric columns fall back to 0.
                var fallback = string.Equals(column, "ConversionFactor", StringComparison.OrdinalIgnoreCase)
                    ? "1"
                    : "0";
                // TRIM removes surrounding spaces before the empty check. For ConversionFactor, '
                // ' and '' both take the fallback 1, while ' 2.5 ' becomes 2.5 as numeric(18,6).
                convert =
                    $"COALESCE(NULLIF(TRIM(\"{column}\"::text), '')::{pgType}, {fallback})";
            }
            else
            {
                // For timestamp and varchar targets, empty text becomes NULL and anything else is
                // cast, so these columns stay nullable.
                convert =
                    $"CASE WHEN NULLIF(\"{column}\"::text, '') IS NULL THEN NULL ELSE \"{column}\"::{pgType} END";
            }

            // Checking data_type = 'text' limits the conversion to columns still stored as text; a
            // column that is already converted, or absent, is left alone. The default is dropped
            // before ALTER TYPE because a text default may not cast to the new type.
            sql.AppendLine($@"DO $quotType$
BEGIN
  IF EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_schema = '{schema}' AND table_name = '{table}'
      AND column_name = '{column}' AND data_type = 'text'
  ) THEN
    ALTER TABLE {schema}.""{table}"" ALTER COLUMN ""{column}"" DROP DEFAULT;
    ALTER TABLE {schema}.""{table}"" ALTER COLUMN ""{column}"" TYPE {pgType} USING {convert};
  END IF;
END $quotType$;");
            // Runs outside the DO block, on every pass, whatever the column's current type. Nulls
            // become false, then the default and NOT NULL are set; the order matters because SET
            // NOT NULL fails while nulls remain.
            if (pgType == "boolean")
            {
                sql.AppendLine($"UPDATE {schema}.\"{table}\" SET \"{column}\" = false WHERE \"{column}\" IS NULL;\r\n" +
                    $"ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"{column}\" SET DEFAULT false;\r\n" +
                    $"ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"{column}\" SET NOT NULL;");
            }
            else if (string.Equals(column, "ConversionFactor", StringComparison.OrdinalIgnoreCase))
            {
                // Factors that are null, 0 or negative are set to 1, so -3 and 0 both become 1
                // while 2.5 stays. The default 1 and NOT NULL follow, again outside the DO block.
                sql.AppendLine($"UPDATE {schema}.\"{table}\" SET \"{column}\" = 1 WHERE \"{column}\" IS NULL OR \"{column}\" <= 0;\r\n" +
                    $"ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"{column}\" SET DEFAULT 1;\r\n" +
                    $"ALTER TABLE {schema}.\"{table}\" ALTER COLUMN \"{column}\" SET NOT NULL;");
            }
        }

        // All DO blocks and follow-up statements go to the database as one command.
        context.Database.ExecuteSqlRaw(sql.ToString());
    }

    /// <summary>Existing databases may already have text columns from a prior upgrade.</summary>
    private static void EnsureLineConversionFactorColumnTypes(YearDbContext context)
    {
        const string schema = "transactions";
        var sql = new StringBuilder();
        // One guarded DO block per line table. All steps sit inside the IF, so once a table's
        // ConversionFactor is numeric, nothing here runs for that table.
        foreach (var table in TransactionSchemaColumns.LineTables)
        {
            // The USING clause maps blank or empty text to 1. The following UPDATE also replaces
            // values at or below zero, so a stored '0' ends as 1 before the default and NOT NULL
            // are applied.
            sql.AppendLine($@"DO $cfType$
BEGIN
  IF EXISTS (
    SELECT 1 FROM information_schema.columns
    WHERE table_schema = '{schema}' AND table_name = '{table}'
      AND column_name = 'ConversionFactor' AND data_type = 'text'
  ) THEN
    ALTER TABLE {schema}.""{table}"" ALTER COLUMN ""ConversionFactor"" DROP DEFAULT;
    ALTER TABLE {schema}.""{table}""
      ALTER COLUMN ""ConversionFactor"" TYPE numeric(18,6)
      USING COALESCE(NULLIF(TRIM(""ConversionFactor""::text), '')::numeric(18,6), 1);
    UPDATE {schema}.""{table}""
      SET ""ConversionFactor"" = 1
      WHERE ""ConversionFactor"" IS NULL OR ""ConversionFactor"" <= 0;
    ALTER TABLE {schema}.""{table}"" ALTER COLUMN ""ConversionFactor"" SET DEFAULT 1;
    ALTER TABLE {schema}.""{table}"" ALTER COLUMN ""ConversionFactor"" SET NOT NULL;
  END IF;
END $cfType$;");
        }

        context.Database.ExecuteSqlRaw(sql.ToString());
    }

    /// <summary>
    /// Creates account credit notes, account debit notes and purchase expense vouchers, each with
    /// an item table that cascade-deletes with its header. NoteNo and VoucherNo each have a unique
    /// index within their table. ExpenseAccountId appears in the CREATE and again as ADD COLUMN, so
    /// an expense item table created without it gains it with default 0. Item Qty defaults to 1,
    /// not 0.
    /// </summary>
    private static void EnsureAccountVoucherTables(YearDbContext context)
    {
        const string schema = "transactions";

        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""AccountCreditNotes"" (
    ""Id"" serial PRIMARY KEY,
    ""NoteNo"" character varying(50) NOT NULL,
    ""NoteDate"" timestamp without time zone NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""IsForCustomer"" boolean NOT NULL DEFAULT true,
    ""Reason"" character varying(500) NOT NULL DEFAULT '',
    ""Narration"" character varying(500),
    ""IsGSTApplicable"" boolean NOT NULL DEFAULT true,
    ""IsInterState"" boolean NOT NULL DEFAULT false,
    ""PartyGSTIN"" character varying(15),
    ""SubTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""CGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""TotalGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""RoundingAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Reference"" character varying(100),
    ""LinkedInvoiceType"" character varying(20),
    ""LinkedInvoiceId"" integer,
    ""DocumentSeriesId"" integer,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE TABLE IF NOT EXISTS {schema}.""AccountCreditNoteItems"" (
    ""Id"" serial PRIMARY KEY,
    ""AccountCreditNoteId"" integer NOT NULL,
    ""HSNCode"" character varying(20) NOT NULL DEFAULT '',
    ""Description"" character varying(200) NOT NULL DEFAULT '',
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 1,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""DiscountPercent"" numeric(5,2) NOT NULL DEFAULT 0,
    ""DiscountAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""TaxableAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""IGSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""CGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_AccountCreditNoteItems_AccountCreditNotes""
        FOREIGN KEY (""AccountCreditNoteId"")
        REFERENCES {schema}.""AccountCreditNotes"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""AccountDebitNotes"" (
    ""Id"" serial PRIMARY KEY,
    ""NoteNo"" character varying(50) NOT NULL,
    ""NoteDate"" timestamp without time zone NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""IsForCustomer"" boolean NOT NULL DEFAULT true,
    ""Reason"" character varying(500) NOT NULL DEFAULT '',
    ""Narration"" character varying(500),
    ""IsGSTApplicable"" boolean NOT NULL DEFAULT true,
    ""IsInterState"" boolean NOT NULL DEFAULT false,
    ""PartyGSTIN"" character varying(15),
    ""SubTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""CGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""TotalGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""RoundingAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Reference"" character varying(100),
    ""LinkedInvoiceType"" character varying(20),
    ""LinkedInvoiceId"" integer,
    ""DocumentSeriesId"" integer,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE TABLE IF NOT EXISTS {schema}.""AccountDebitNoteItems"" (
    ""Id"" serial PRIMARY KEY,
    ""AccountDebitNoteId"" integer NOT NULL,
    ""HSNCode"" character varying(20) NOT NULL DEFAULT '',
    ""Description"" character varying(200) NOT NULL DEFAULT '',
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 1,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""DiscountPercent"" numeric(5,2) NOT NULL DEFAULT 0,
    ""DiscountAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""TaxableAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""IGSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""CGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_AccountDebitNoteItems_AccountDebitNotes""
        FOREIGN KEY (""AccountDebitNoteId"")
        REFERENCES {schema}.""AccountDebitNotes"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""PurchaseExpenseVouchers"" (
    ""Id"" serial PRIMARY KEY,
    ""VoucherNo"" character varying(50) NOT NULL,
    ""VoucherDate"" timestamp without time zone NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""Narration"" character varying(500),
    ""IsGSTApplicable"" boolean NOT NULL DEFAULT true,
    ""IsRCM"" boolean NOT NULL DEFAULT false,
    ""IsInterState"" boolean NOT NULL DEFAULT false,
    ""PartyGSTIN"" character varying(15),
    ""SubTotal"" numeric(18,2) NOT NULL DEFAULT 0,
    ""CGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""TotalGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""RoundingAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Reference"" character varying(100),
    ""LinkedInvoiceId"" integer,
    ""DocumentSeriesId"" integer,
    ""PaymentMode"" integer NOT NULL DEFAULT 0,
    ""CashBankPartyId"" integer,
    ""ChequeNo"" character varying(50),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE TABLE IF NOT EXISTS {schema}.""PurchaseExpenseVoucherItems"" (
    ""Id"" serial PRIMARY KEY,
    ""PurchaseExpenseVoucherId"" integer NOT NULL,
    ""HSNCode"" character varying(20) NOT NULL DEFAULT '',
    ""Description"" character varying(200) NOT NULL DEFAULT '',
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 1,
    ""Rate"" numeric(18,2) NOT NULL DEFAULT 0,
    ""DiscountPercent"" numeric(5,2) NOT NULL DEFAULT 0,
    ""DiscountAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""TaxableAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""IGSTRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""CGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IGSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""GSTAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""ExpenseAccountId"" integer NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_PurchaseExpenseVoucherItems_PurchaseExpenseVouchers""
        FOREIGN KEY (""PurchaseExpenseVoucherId"")
        REFERENCES {schema}.""PurchaseExpenseVouchers"" (""Id"")
        ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_AccountCreditNotes_NoteNo""
    ON {schema}.""AccountCreditNotes"" (""NoteNo"");
CREATE INDEX IF NOT EXISTS ""IX_AccountCreditNotes_PartyId""
    ON {schema}.""AccountCreditNotes"" (""PartyId"", ""NoteDate"");

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_AccountDebitNotes_NoteNo""
    ON {schema}.""AccountDebitNotes"" (""NoteNo"");
CREATE INDEX IF NOT EXISTS ""IX_AccountDebitNotes_PartyId""
    ON {schema}.""AccountDebitNotes"" (""PartyId"", ""NoteDate"");

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PurchaseExpenseVouchers_VoucherNo""
    ON {schema}.""PurchaseExpenseVouchers"" (""VoucherNo"");
CREATE INDEX IF NOT EXISTS ""IX_PurchaseExpenseVouchers_PartyId""
    ON {schema}.""PurchaseExpenseVouchers"" (""PartyId"", ""VoucherDate"");

ALTER TABLE {schema}.""PurchaseExpenseVoucherItems""
    ADD COLUMN IF NOT EXISTS ""ExpenseAccountId"" integer NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Adds the applied credit and debit note totals to purchase invoices; existing rows get 0.
    /// </summary>
    private static void EnsurePurchaseSettlementColumns(YearDbContext context)
    {
        const string schema = "transactions";
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""PurchaseInvoices""
    ADD COLUMN IF NOT EXISTS ""AppliedCreditNoteAmount"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseInvoices""
    ADD COLUMN IF NOT EXISTS ""AppliedDebitNoteAmount"" numeric(18,2) NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Adds claim tracking to purchase return challans and creates the settlement table in one
    /// command.
    /// </summary>
    private static void EnsurePurchaseReturnChallanClaimColumns(YearDbContext context)
    {
        const string schema = "transactions";

        // The UPDATE copies NetTotal into ClaimAmount for rows still at 0, and it reruns on every
        // pass. A challan with NetTotal 1500 and ClaimAmount 0 gets 1500, while rows with any
        // non-zero ClaimAmount are untouched. It comes after the ADD COLUMN statements it relies
        // on. Settlements cascade-delete with their challan, and their PurchaseInvoiceId may be
        // null.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""PurchaseReturnChallans""
    ADD COLUMN IF NOT EXISTS ""ClaimAmount"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallans""
    ADD COLUMN IF NOT EXISTS ""SettledAmount"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallans""
    ADD COLUMN IF NOT EXISTS ""WrittenOffAmount"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallans""
    ADD COLUMN IF NOT EXISTS ""ConvertedToDnAmount"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""PurchaseReturnChallans""
    ADD COLUMN IF NOT EXISTS ""ClaimStatus"" integer NOT NULL DEFAULT 0;

UPDATE {schema}.""PurchaseReturnChallans""
SET ""ClaimAmount"" = ""NetTotal""
WHERE ""ClaimAmount"" = 0 AND ""NetTotal"" <> 0;

CREATE TABLE IF NOT EXISTS {schema}.""PurchaseReturnChallanSettlements"" (
    ""Id"" serial PRIMARY KEY,
    ""PurchaseReturnChallanId"" integer NOT NULL,
    ""PurchaseInvoiceId"" integer,
    ""SupplierCreditNoteNo"" character varying(50) NOT NULL,
    ""SupplierCreditNoteDate"" timestamp without time zone NOT NULL,
    ""SettledAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IsShortfallClose"" boolean NOT NULL DEFAULT FALSE,
    ""WrittenOffAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Remarks"" character varying(500),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    CONSTRAINT ""FK_PurchaseReturnChallanSettlements_Challans""
        FOREIGN KEY (""PurchaseReturnChallanId"")
        REFERENCES {schema}.""PurchaseReturnChallans"" (""Id"")
        ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ""IX_PurchaseReturnChallanSettlements_ChallanId""
    ON {schema}.""PurchaseReturnChallanSettlements"" (""PurchaseReturnChallanId"");
CREATE INDEX IF NOT EXISTS ""IX_PurchaseReturnChallanSettlements_InvoiceId""
    ON {schema}.""PurchaseReturnChallanSettlements"" (""PurchaseInvoiceId"");");
    }

    /// <summary>
    /// Adds the special-sale and replacement flags, and creates the scheme claim, claim item and
    /// settlement tables with their indexes.
    /// </summary>
    private static void EnsureSpecialSaleAndSchemeClaimSchema(YearDbContext context)
    {
        const string schema = "transactions";

        // The unique index on SourceSalesInvoiceItemId lets each sales invoice item appear in at
        // most one scheme claim item row, so the database rejects claiming the same item twice.
        // ClaimNo is unique within the table. Items and settlements cascade-delete with their
        // claim. Existing invoices and purchase items get false for the new flags.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""IsSpecialSale"" boolean NOT NULL DEFAULT FALSE;
ALTER TABLE {schema}.""PurchaseInvoiceItems""
    ADD COLUMN IF NOT EXISTS ""IsReplacement"" boolean NOT NULL DEFAULT FALSE;

CREATE TABLE IF NOT EXISTS {schema}.""SchemeClaims"" (
    ""Id"" serial PRIMARY KEY,
    ""ClaimNo"" character varying(50) NOT NULL,
    ""ClaimDate"" timestamp without time zone NOT NULL,
    ""CompanyDivisionId"" integer NOT NULL,
    ""FromDate"" timestamp without time zone NOT NULL,
    ""ToDate"" timestamp without time zone NOT NULL,
    ""RateBasis"" integer NOT NULL DEFAULT 4,
    ""FinancialYearId"" integer NOT NULL,
    ""DocumentSeriesId"" integer,
    ""ClaimAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""SettledAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""ClaimStatus"" integer NOT NULL DEFAULT 0,
    ""ItemCount"" integer NOT NULL DEFAULT 0,
    ""Remarks"" text,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS {schema}.""SchemeClaimItems"" (
    ""Id"" serial PRIMARY KEY,
    ""SchemeClaimId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""SourceSalesInvoiceItemId"" integer NOT NULL,
    ""SourceSalesInvoiceId"" integer NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""PartyName"" character varying(200) NOT NULL DEFAULT '',
    ""InvoiceNo"" character varying(50) NOT NULL DEFAULT '',
    ""InvoiceDate"" timestamp without time zone NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""ProductName"" character varying(200) NOT NULL DEFAULT '',
    ""Pack"" character varying(50) NOT NULL DEFAULT '',
    ""BatchNo"" character varying(50),
    ""Qty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""FreeQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""ClaimFreeQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""Mrp"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Pts"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Ptr"" numeric(18,2) NOT NULL DEFAULT 0,
    ""ClaimAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_SchemeClaimItems_SchemeClaims""
        FOREIGN KEY (""SchemeClaimId"")
        REFERENCES {schema}.""SchemeClaims"" (""Id"")
        ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS {schema}.""SchemeClaimSettlements"" (
    ""Id"" serial PRIMARY KEY,
    ""SchemeClaimId"" integer NOT NULL,
    ""PurchaseInvoiceId"" integer,
    ""SettledAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Remarks"" character varying(500),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    CONSTRAINT ""FK_SchemeClaimSettlements_SchemeClaims""
        FOREIGN KEY (""SchemeClaimId"")
        REFERENCES {schema}.""SchemeClaims"" (""Id"")
        ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SchemeClaims_ClaimNo""
    ON {schema}.""SchemeClaims"" (""ClaimNo"");
CREATE INDEX IF NOT EXISTS ""IX_SchemeClaims_Division_Date""
    ON {schema}.""SchemeClaims"" (""CompanyDivisionId"", ""ClaimDate"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_SchemeClaimItems_SourceSalesInvoiceItemId""
    ON {schema}.""SchemeClaimItems"" (""SourceSalesInvoiceItemId"");
CREATE INDEX IF NOT EXISTS ""IX_SchemeClaimItems_ClaimId""
    ON {schema}.""SchemeClaimItems"" (""SchemeClaimId"");
CREATE INDEX IF NOT EXISTS ""IX_SchemeClaimSettlements_ClaimId""
    ON {schema}.""SchemeClaimSettlements"" (""SchemeClaimId"");
CREATE INDEX IF NOT EXISTS ""IX_SchemeClaimSettlements_InvoiceId""
    ON {schema}.""SchemeClaimSettlements"" (""PurchaseInvoiceId"");");
    }

    /// <summary>
    /// Creates one line per purchase invoice item comparing physical values with billed ones.
    /// Billed fields are nullable while physical quantities default to 0. The table has no foreign
    /// keys, so the database does not remove these rows when an invoice is deleted.
    /// </summary>
    private static void EnsurePurchaseDifferenceTable(YearDbContext context)
    {
        const string schema = "transactions";
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""PurchaseDifferenceLines"" (
    ""Id"" serial PRIMARY KEY,
    ""FinancialYearId"" integer NOT NULL,
    ""PurchaseInvoiceId"" integer NOT NULL,
    ""PurchaseInvoiceItemId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""LineNo"" integer NOT NULL,
    ""PhysicalQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""PhysicalFreeQty"" numeric(18,3) NOT NULL DEFAULT 0,
    ""PhysicalBatchNo"" character varying(50),
    ""PhysicalExpiry"" timestamp without time zone,
    ""BilledQty"" numeric(18,3),
    ""BilledFreeQty"" numeric(18,3),
    ""BilledBatchNo"" character varying(50),
    ""BilledExpiry"" timestamp without time zone,
    ""SavedAt"" timestamp without time zone NOT NULL DEFAULT NOW()
);
CREATE INDEX IF NOT EXISTS ""IX_PurchaseDifferenceLines_Invoice""
    ON {schema}.""PurchaseDifferenceLines"" (""PurchaseInvoiceId"");
CREATE INDEX IF NOT EXISTS ""IX_PurchaseDifferenceLines_Year""
    ON {schema}.""PurchaseDifferenceLines"" (""FinancialYearId"");");
    }

    /// <summary>
    /// Uses an identity column instead of serial. The unique index on Kind and PartyId allows one
    /// adjustment row per kind and party in the year database.
    /// </summary>
    private static void EnsureAccountAdjustmentTable(YearDbContext context)
    {
        const string schema = "transactions";
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""AccountAdjustmentVouchers"" (
    ""Id"" integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    ""Kind"" character varying(20) NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""JournalVoucherId"" integer NOT NULL,
    ""PeriodFrom"" timestamp without time zone NOT NULL,
    ""PeriodTo"" timestamp without time zone NOT NULL,
    ""Amount"" numeric(18,2) NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_AccountAdjustmentVouchers_Kind_Party""
    ON {schema}.""AccountAdjustmentVouchers"" (""Kind"", ""PartyId"");");
    }

    /// <summary>
    /// Creates payroll runs and their lines. A partial unique index allows at most one run per
    /// financial year, pay year and pay month among rows whose Status is not 2; rows with Status 2
    /// are outside the index and may repeat a month. PayrollNo is unique outright, and lines
    /// cascade-delete with their run.
    /// </summary>
    private static void EnsurePayrollTables(YearDbContext context)
    {
        const string schema = "transactions";

        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""PayrollRuns"" (
    ""Id"" serial PRIMARY KEY,
    ""PayrollNo"" character varying(50) NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""PayYear"" integer NOT NULL,
    ""PayMonth"" integer NOT NULL,
    ""PayDate"" timestamp without time zone NOT NULL,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""PayFromPartyId"" integer NULL,
    ""PayFromName"" character varying(200) NULL,
    ""JournalVoucherId"" integer NULL,
    ""JournalNo"" character varying(50) NULL,
    ""PaymentVoucherId"" integer NULL,
    ""PaymentNo"" character varying(50) NULL,
    ""EarnedAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""AdvanceRecovery"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetPay"" numeric(18,2) NOT NULL DEFAULT 0,
    ""EmployeeCount"" integer NOT NULL DEFAULT 0,
    ""Remarks"" character varying(500) NULL,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL,
    ""PostedDate"" timestamp without time zone NULL,
    ""CancelledDate"" timestamp without time zone NULL
);

CREATE TABLE IF NOT EXISTS {schema}.""PayrollRunLines"" (
    ""Id"" serial PRIMARY KEY,
    ""PayrollRunId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""EmployeeId"" integer NOT NULL,
    ""EmployeeCode"" character varying(50) NOT NULL,
    ""EmployeeName"" character varying(200) NOT NULL,
    ""Designation"" character varying(100) NOT NULL DEFAULT '',
    ""Basic"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Allowances"" numeric(18,2) NOT NULL DEFAULT 0,
    ""FixedDeductions"" numeric(18,2) NOT NULL DEFAULT 0,
    ""DaysInMonth"" integer NOT NULL,
    ""DaysPresent"" integer NOT NULL,
    ""Earned"" numeric(18,2) NOT NULL DEFAULT 0,
    ""AdvanceRecovery"" numeric(18,2) NOT NULL DEFAULT 0,
    ""NetPay"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_PayrollRunLines_PayrollRuns""
        FOREIGN KEY (""PayrollRunId"")
        REFERENCES {schema}.""PayrollRuns"" (""Id"")
        ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PayrollRuns_PayrollNo""
    ON {schema}.""PayrollRuns"" (""PayrollNo"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PayrollRuns_ActiveMonth""
    ON {schema}.""PayrollRuns"" (""FinancialYearId"", ""PayYear"", ""PayMonth"")
    WHERE ""Status"" <> 2;
CREATE INDEX IF NOT EXISTS ""IX_PayrollRunLines_PayrollRunId""
    ON {schema}.""PayrollRunLines"" (""PayrollRunId"");
CREATE INDEX IF NOT EXISTS ""IX_PayrollRunLines_EmployeeId""
    ON {schema}.""PayrollRunLines"" (""EmployeeId"");");
    }

    /// <summary>
    /// Allows one attendance sheet per financial year, year and month, enforced by a unique index.
    /// Lines cascade-delete with their sheet, and both mask columns are plain integers defaulting
    /// to 0.
    /// </summary>
    private static void EnsureAttendanceTables(YearDbContext context)
    {
        const string schema = "transactions";

        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""AttendanceSheets"" (
    ""Id"" serial PRIMARY KEY,
    ""FinancialYearId"" integer NOT NULL,
    ""Year"" integer NOT NULL,
    ""Month"" integer NOT NULL,
    ""HolidayMask"" integer NOT NULL DEFAULT 0,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL
);

CREATE TABLE IF NOT EXISTS {schema}.""AttendanceSheetLines"" (
    ""Id"" serial PRIMARY KEY,
    ""AttendanceSheetId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""EmployeeId"" integer NOT NULL,
    ""EmployeeCode"" character varying(50) NOT NULL,
    ""EmployeeName"" character varying(200) NOT NULL,
    ""PresentMask"" integer NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_AttendanceSheetLines_AttendanceSheets""
        FOREIGN KEY (""AttendanceSheetId"")
        REFERENCES {schema}.""AttendanceSheets"" (""Id"")
        ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_AttendanceSheets_Month""
    ON {schema}.""AttendanceSheets"" (""FinancialYearId"", ""Year"", ""Month"");
CREATE INDEX IF NOT EXISTS ""IX_AttendanceSheetLines_SheetId""
    ON {schema}.""AttendanceSheetLines"" (""AttendanceSheetId"");
CREATE INDEX IF NOT EXISTS ""IX_AttendanceSheetLines_EmployeeId""
    ON {schema}.""AttendanceSheetLines"" (""EmployeeId"");");
    }

    /// <summary>
    /// Only SalesInvoices gets an applied credit-note total here; the purchase counterpart is added
    /// in EnsurePurchaseSettlementColumns.
    /// </summary>
    private static void EnsureSalesSettlementColumns(YearDbContext context)
    {
        const string schema = "transactions";
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""AppliedCreditNoteAmount"" numeric(18,2) NOT NULL DEFAULT 0;");
    }

    private static void EnsureBillToShipToColumns(YearDbContext context)
    {
        const string schema = "transactions";
        // Eleven sales and purchase document tables receive the same five ship-to columns, all
        // nullable.
        var tables = new[]
        {
            "SalesInvoices",
            "SalesOrders",
            "SalesChallans",
            "SalesQuotations",
            "SalesReturnChallans",
            "CreditNotes",
            "PurchaseInvoices",
            "PurchaseOrders",
            "PurchaseChallans",
            "PurchaseReturnChallans",
            "DebitNotes"
        };

        foreach (var table in tables)
        {
            // Sends one command per table. A failure on one table leaves the earlier tables
            // altered and stops before the later ones.
            context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""{table}""
    ADD COLUMN IF NOT EXISTS ""ShipToPartyId"" integer;
ALTER TABLE {schema}.""{table}""
    ADD COLUMN IF NOT EXISTS ""ShipToName"" character varying(200);
ALTER TABLE {schema}.""{table}""
    ADD COLUMN IF NOT EXISTS ""ShipToAddress"" character varying(500);
ALTER TABLE {schema}.""{table}""
    ADD COLUMN IF NOT EXISTS ""ShipToGstin"" character varying(15);
ALTER TABLE {schema}.""{table}""
    ADD COLUMN IF NOT EXISTS ""ShipToPlace"" character varying(100);");
        }
    }

    /// <summary>
    /// Adds the flag that EnsureStockOnlySettlementNoAccounts reads, with false for existing
    /// series.
    /// </summary>
    private static void EnsureStockOnlySeriesColumns(YearDbContext context)
    {
        const string schema = "transactions";
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""DocumentSeries""
    ADD COLUMN IF NOT EXISTS ""SettlesStockOnlyDocuments"" boolean NOT NULL DEFAULT false;");
    }

    /// <summary>
    /// Repairs data on every pass so that series flagged as settling stock-only documents carry no
    /// ledger effect.
    /// </summary>
    private static void EnsureStockOnlySettlementNoAccounts(YearDbContext context)
    {
        const string schema = "transactions";
        // First turns AccountEffect off for every series flagged SettlesStockOnlyDocuments, then
        // deletes ledger postings whose voucher is a Receipt or Payment in such a series. The
        // match goes through the voucher's DocumentSeriesId, so postings of vouchers without a
        // series are kept. For example, a receipt in a flagged series ends with no LedgerPostings
        // rows that have VoucherType 'Receipt' and its Id.
        context.Database.ExecuteSqlRaw($@"UPDATE {schema}.""DocumentSeries""
SET ""AccountEffect"" = FALSE
WHERE ""SettlesStockOnlyDocuments"" = TRUE
  AND ""AccountEffect"" = TRUE;

DELETE FROM {schema}.""LedgerPostings"" lp
WHERE (lp.""VoucherType"" = 'Receipt' AND EXISTS (
    SELECT 1
    FROM {schema}.""ReceiptVouchers"" rv
    INNER JOIN {schema}.""DocumentSeries"" ds ON ds.""Id"" = rv.""DocumentSeriesId""
    WHERE rv.""Id"" = lp.""VoucherId""
      AND ds.""SettlesStockOnlyDocuments"" = TRUE))
   OR (lp.""VoucherType"" = 'Payment' AND EXISTS (
    SELECT 1
    FROM {schema}.""PaymentVouchers"" pv
    INNER JOIN {schema}.""DocumentSeries"" ds ON ds.""Id"" = pv.""DocumentSeriesId""
    WHERE pv.""Id"" = lp.""VoucherId""
      AND ds.""SettlesStockOnlyDocuments"" = TRUE));");
    }

    /// <summary>
    /// Adds retail-sale and patient columns to SalesInvoices, plus the retail series flag on
    /// DocumentSeries.
    /// </summary>
    private static void EnsureRetailSalesColumns(YearDbContext context)
    {
        const string schema = "transactions";

        // IsRetailSale is an integer defaulting to 0, not a boolean. The separate ALTER COLUMN
        // TYPE on PatientPlace runs on every pass and widens a narrower existing column to 300
        // characters; when it is already 300, nothing changes. The patient index orders
        // InvoiceDate descending within each RetailPatientId.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""IsRetailSale"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""RetailPatientId"" integer;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""RetailDoctorId"" integer;
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""PatientCode"" character varying(50);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""PatientName"" character varying(150);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""PatientMobile"" character varying(20);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""PatientEmail"" character varying(200);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""PatientPlace"" character varying(300);
ALTER TABLE {schema}.""SalesInvoices""
    ALTER COLUMN ""PatientPlace"" TYPE character varying(300);
ALTER TABLE {schema}.""SalesInvoices""
    ADD COLUMN IF NOT EXISTS ""DoctorName"" character varying(150);
CREATE INDEX IF NOT EXISTS ""IX_SalesInvoices_Retail_Date""
    ON {schema}.""SalesInvoices"" (""IsRetailSale"", ""InvoiceDate"");
CREATE INDEX IF NOT EXISTS ""IX_SalesInvoices_RetailPatient_Date""
    ON {schema}.""SalesInvoices"" (""RetailPatientId"", ""InvoiceDate"" DESC);
ALTER TABLE {schema}.""DocumentSeries""
    ADD COLUMN IF NOT EXISTS ""IsRetailSeries"" boolean NOT NULL DEFAULT false;");
    }

    /// <summary>
    /// Mirrors the retail sales columns on CreditNotes, indexed on NoteDate instead of InvoiceDate.
    /// PatientPlace has no separate widening step here.
    /// </summary>
    private static void EnsureRetailSalesReturnColumns(YearDbContext context)
    {
        const string schema = "transactions";

        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""IsRetailSale"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""RetailPatientId"" integer;
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""RetailDoctorId"" integer;
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""PatientCode"" character varying(50);
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""PatientName"" character varying(150);
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""PatientMobile"" character varying(20);
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""PatientEmail"" character varying(200);
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""PatientPlace"" character varying(300);
ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""DoctorName"" character varying(150);
CREATE INDEX IF NOT EXISTS ""IX_CreditNotes_Retail_Date""
    ON {schema}.""CreditNotes"" (""IsRetailSale"", ""NoteDate"");
CREATE INDEX IF NOT EXISTS ""IX_CreditNotes_RetailPatient_Date""
    ON {schema}.""CreditNotes"" (""RetailPatientId"", ""NoteDate"" DESC);");
    }

    /// <summary>
    /// Creates one payment-split table for sales invoices and one for credit notes, with the same
    /// shape. Each cascade-deletes with its parent document and is indexed by the parent id.
    /// </summary>
    private static void EnsureRetailPaymentLineTables(YearDbContext context)
    {
        const string schema = "transactions";

        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""SalesInvoicePaymentLines"" (
    ""Id"" serial PRIMARY KEY,
    ""SalesInvoiceId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""SlotIndex"" integer NOT NULL DEFAULT 0,
    ""Label"" character varying(50) NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IsPendingSlot"" boolean NOT NULL DEFAULT FALSE,
    CONSTRAINT ""FK_SalesInvoicePaymentLines_SalesInvoices""
        FOREIGN KEY (""SalesInvoiceId"")
        REFERENCES {schema}.""SalesInvoices"" (""Id"")
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ""IX_SalesInvoicePaymentLines_SalesInvoiceId""
    ON {schema}.""SalesInvoicePaymentLines"" (""SalesInvoiceId"");

CREATE TABLE IF NOT EXISTS {schema}.""CreditNotePaymentLines"" (
    ""Id"" serial PRIMARY KEY,
    ""CreditNoteId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""SlotIndex"" integer NOT NULL DEFAULT 0,
    ""Label"" character varying(50) NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""IsPendingSlot"" boolean NOT NULL DEFAULT FALSE,
    CONSTRAINT ""FK_CreditNotePaymentLines_CreditNotes""
        FOREIGN KEY (""CreditNoteId"")
        REFERENCES {schema}.""CreditNotes"" (""Id"")
        ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ""IX_CreditNotePaymentLines_CreditNoteId""
    ON {schema}.""CreditNotePaymentLines"" (""CreditNoteId"");");
    }

    private static void EnsureSalesOrderIntakeColumns(YearDbContext context)
    {
        const string schema = "transactions";
        // Both indexes are partial: one covers only orders that have an ExternalRef, the other
        // only orders with NeedsReview true. Existing orders get NeedsReview false and so stay out
        // of the second index.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""SalesOrders""
    ADD COLUMN IF NOT EXISTS ""OrderSource"" character varying(20);
ALTER TABLE {schema}.""SalesOrders""
    ADD COLUMN IF NOT EXISTS ""ExternalRef"" character varying(100);
ALTER TABLE {schema}.""SalesOrders""
    ADD COLUMN IF NOT EXISTS ""NeedsReview"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""SalesOrders""
    ADD COLUMN IF NOT EXISTS ""ReviewedByUserId"" integer;
ALTER TABLE {schema}.""SalesOrders""
    ADD COLUMN IF NOT EXISTS ""ReviewedAtUtc"" timestamp without time zone;
CREATE INDEX IF NOT EXISTS ""IX_SalesOrders_ExternalRef""
    ON {schema}.""SalesOrders"" (""ExternalRef"")
    WHERE ""ExternalRef"" IS NOT NULL;
CREATE INDEX IF NOT EXISTS ""IX_SalesOrders_NeedsReview""
    ON {schema}.""SalesOrders"" (""NeedsReview"")
    WHERE ""NeedsReview"" = true;");
    }

    private static void EnsurePurchaseIndentTables(YearDbContext context)
    {
        const string schema = "transactions";
        // CHECK constraints require a positive Qty in both tables, so inserting zero or a negative
        // quantity fails. Allocations cascade when their purchase order is deleted, but their
        // reference to the indent has no delete action, so PostgreSQL refuses to delete an indent
        // that still has allocations. The unique index allows one allocation row per indent and
        // order pair.
        var ddl = $@"CREATE TABLE IF NOT EXISTS {schema}.""PurchaseIndents"" (
    ""Id"" serial PRIMARY KEY, ""ProductId"" integer NOT NULL,
    ""CompanyDivisionId"" integer NOT NULL, ""SupplierId"" integer NOT NULL,
    ""Qty"" numeric(18,4) NOT NULL CHECK (""Qty"" > 0),
    ""CreatedDate"" timestamp without time zone NOT NULL,
    ""CreatedBy"" text NOT NULL, ""Note"" text);
CREATE INDEX IF NOT EXISTS ""IX_PurchaseIndents_SupplierId_CompanyDivisionId""
    ON {schema}.""PurchaseIndents"" (""SupplierId"", ""CompanyDivisionId"");
CREATE TABLE IF NOT EXISTS {schema}.""PurchaseIndentAllocations"" (
    ""Id"" serial PRIMARY KEY,
    ""PurchaseIndentId"" integer NOT NULL REFERENCES {schema}.""PurchaseIndents"" (""Id""),
    ""PurchaseOrderId"" integer NOT NULL REFERENCES {schema}.""PurchaseOrders"" (""Id"") ON DELETE CASCADE,
    ""Qty"" numeric(18,4) NOT NULL CHECK (""Qty"" > 0));
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PurchaseIndentAllocations_PurchaseIndentId_PurchaseOrderId""
    ON {schema}.""PurchaseIndentAllocations"" (""PurchaseIndentId"", ""PurchaseOrderId"");
CREATE INDEX IF NOT EXISTS ""IX_PurchaseIndentAllocations_PurchaseOrderId""
    ON {schema}.""PurchaseIndentAllocations"" (""PurchaseOrderId"");";
        // The indent table is created before the allocation table in the same command, because the
        // allocation table references it.
        context.Database.ExecuteSqlRaw(ddl);
    }

    private static void EnsurePurchaseOrderSuggestColumns(YearDbContext context)
    {
        const string schema = "transactions";
        // SuggestRatio defaults to 1.5 for existing and new orders. The partial index covers only
        // orders that have a CompanyDivisionId.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""PurchaseOrders""
    ADD COLUMN IF NOT EXISTS ""CompanyDivisionId"" integer;
ALTER TABLE {schema}.""PurchaseOrders""
    ADD COLUMN IF NOT EXISTS ""SuggestRatio"" numeric(18,4) NOT NULL DEFAULT 1.5;
ALTER TABLE {schema}.""PurchaseOrders""
    ADD COLUMN IF NOT EXISTS ""PeriodFrom"" timestamp without time zone;
ALTER TABLE {schema}.""PurchaseOrders""
    ADD COLUMN IF NOT EXISTS ""PeriodTo"" timestamp without time zone;
ALTER TABLE {schema}.""PurchaseOrders""
    ADD COLUMN IF NOT EXISTS ""CompanyDivisionIds"" character varying(500);
CREATE INDEX IF NOT EXISTS ""IX_PurchaseOrders_CompanyDivisionId""
    ON {schema}.""PurchaseOrders"" (""CompanyDivisionId"")
    WHERE ""CompanyDivisionId"" IS NOT NULL;");
    }

    private static void EnsureChequeBankingTables(YearDbContext context)
    {
        const string schema = "transactions";

        // Creates cheque instruments, deposit slips with their lines, and bank reconciliation
        // sessions with statement lines. Slip lines and statement lines cascade-delete with their
        // parent, but the cheque and ledger ids they hold have no foreign keys. SlipNo is unique.
        // Two columns are added after the CREATE so that an existing ChequeInstruments table gains
        // them.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""ChequeInstruments"" (
    ""Id"" serial PRIMARY KEY,
    ""Direction"" integer NOT NULL DEFAULT 0,
    ""Purpose"" integer NOT NULL DEFAULT 1,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""ChequeNo"" character varying(50) NOT NULL,
    ""ChequeDate"" timestamp without time zone NOT NULL,
    ""MaturityDate"" timestamp without time zone,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""PartyId"" integer NOT NULL,
    ""OurBankLedgerId"" integer,
    ""PartyBankName"" character varying(200),
    ""FavouringName"" character varying(200),
    ""Remark"" character varying(500),
    ""LinkedVoucherType"" integer,
    ""LinkedVoucherId"" integer,
    ""LinkedVoucherNo"" character varying(50),
    ""DepositSlipId"" integer,
    ""DepositedDate"" timestamp without time zone,
    ""ClearedDate"" timestamp without time zone,
    ""BounceDate"" timestamp without time zone,
    ""BounceReason"" character varying(500),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE INDEX IF NOT EXISTS ""IX_ChequeInstruments_Status_Direction""
    ON {schema}.""ChequeInstruments"" (""Status"", ""Direction"");
CREATE INDEX IF NOT EXISTS ""IX_ChequeInstruments_PartyId""
    ON {schema}.""ChequeInstruments"" (""PartyId"");
CREATE INDEX IF NOT EXISTS ""IX_ChequeInstruments_ChequeNo""
    ON {schema}.""ChequeInstruments"" (""ChequeNo"");
CREATE INDEX IF NOT EXISTS ""IX_ChequeInstruments_OurBank""
    ON {schema}.""ChequeInstruments"" (""OurBankLedgerId"");

ALTER TABLE {schema}.""ChequeInstruments""
    ADD COLUMN IF NOT EXISTS ""CompanyDivisionId"" integer;
ALTER TABLE {schema}.""ChequeInstruments""
    ADD COLUMN IF NOT EXISTS ""WasBlankSecurity"" boolean NOT NULL DEFAULT FALSE;

CREATE TABLE IF NOT EXISTS {schema}.""BankDepositSlips"" (
    ""Id"" serial PRIMARY KEY,
    ""SlipNo"" character varying(50) NOT NULL,
    ""SlipDate"" timestamp without time zone NOT NULL,
    ""OurBankLedgerId"" integer NOT NULL,
    ""TotalAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Narration"" character varying(500),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_BankDepositSlips_SlipNo""
    ON {schema}.""BankDepositSlips"" (""SlipNo"");

CREATE TABLE IF NOT EXISTS {schema}.""BankDepositSlipLines"" (
    ""Id"" serial PRIMARY KEY,
    ""BankDepositSlipId"" integer NOT NULL
        REFERENCES {schema}.""BankDepositSlips"" (""Id"") ON DELETE CASCADE,
    ""ChequeInstrumentId"" integer NOT NULL,
    ""Amount"" numeric(18,2) NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ""IX_BankDepositSlipLines_SlipId""
    ON {schema}.""BankDepositSlipLines"" (""BankDepositSlipId"");

CREATE TABLE IF NOT EXISTS {schema}.""BankReconSessions"" (
    ""Id"" serial PRIMARY KEY,
    ""OurBankLedgerId"" integer NOT NULL,
    ""FromDate"" timestamp without time zone NOT NULL,
    ""ToDate"" timestamp without time zone NOT NULL,
    ""OpeningBalance"" numeric(18,2) NOT NULL DEFAULT 0,
    ""ClosingBalanceBook"" numeric(18,2) NOT NULL DEFAULT 0,
    ""ClosingBalanceStatement"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Remark"" character varying(200),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone
);

CREATE TABLE IF NOT EXISTS {schema}.""BankReconStatementLines"" (
    ""Id"" serial PRIMARY KEY,
    ""BankReconSessionId"" integer NOT NULL
        REFERENCES {schema}.""BankReconSessions"" (""Id"") ON DELETE CASCADE,
    ""StatementDate"" timestamp without time zone NOT NULL,
    ""ChequeNo"" character varying(50),
    ""Narration"" character varying(500),
    ""DebitAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""CreditAmount"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Balance"" numeric(18,2),
    ""MatchedLedgerPostingId"" integer,
    ""MatchedChequeInstrumentId"" integer,
    ""IsMatched"" boolean NOT NULL DEFAULT false
);
CREATE INDEX IF NOT EXISTS ""IX_BankReconStatementLines_SessionId""
    ON {schema}.""BankReconStatementLines"" (""BankReconSessionId"");");
    }

    private static void EnsureLedgerReconciliationColumns(YearDbContext context)
    {
        const string schema = "transactions";
        // Existing postings start as unreconciled through the default false. The new index leads
        // with PartyId, then IsReconciled.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""LedgerPostings""
    ADD COLUMN IF NOT EXISTS ""IsReconciled"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""LedgerPostings""
    ADD COLUMN IF NOT EXISTS ""ReconciledOn"" timestamp without time zone;
CREATE INDEX IF NOT EXISTS ""IX_LedgerPostings_IsReconciled""
    ON {schema}.""LedgerPostings"" (""PartyId"", ""IsReconciled"");");
    }

    private static void EnsureOpeningBillNoteAdjustments(YearDbContext context)
    {
        const string schema = "transactions";
        // Adjustment rows have no foreign keys. CreditNoteId is nullable while NoteNo, NoteDate
        // and AdjustedAmount are required. The rows are indexed by credit note and by opening
        // bill.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""OpeningBillNoteAdjustments"" (
    ""Id"" serial PRIMARY KEY,
    ""LedgerOpeningBillId"" integer NOT NULL,
    ""FinancialYearId"" integer NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""CreditNoteId"" integer,
    ""NoteNo"" character varying(50) NOT NULL,
    ""NoteDate"" timestamp without time zone NOT NULL,
    ""AdjustedAmount"" numeric(18,2) NOT NULL
);
CREATE INDEX IF NOT EXISTS ""IX_OpeningBillNoteAdjustments_CreditNoteId""
    ON {schema}.""OpeningBillNoteAdjustments"" (""CreditNoteId"");
CREATE INDEX IF NOT EXISTS ""IX_OpeningBillNoteAdjustments_OpeningBill""
    ON {schema}.""OpeningBillNoteAdjustments"" (""LedgerOpeningBillId"");");
    }

    private static void EnsureNoteTaxApplicableColumns(YearDbContext context)
    {
        const string schema = "transactions";
        // Existing credit and debit notes get TaxApplicable true through the column default.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""CreditNotes""
    ADD COLUMN IF NOT EXISTS ""TaxApplicable"" boolean NOT NULL DEFAULT true;
ALTER TABLE {schema}.""DebitNotes""
    ADD COLUMN IF NOT EXISTS ""TaxApplicable"" boolean NOT NULL DEFAULT true;");
    }

    private static void NotifySchemaUpgradeIfNeeded(YearDbContext year)
    {
        // Builds a fresh master context from YearDbContextFactory's master options; the using
        // declaration disposes it when the method returns.
        using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        DatabaseIndexMaintenanceService.NotifySchemaUpgradeIfNeeded(master);
    }

    /// <summary>
    /// Party data now lives in the master database. Drops FK constraints and
    /// orphaned shadow tables from legacy year DBs.
    /// </summary>
    private static void EnsureVoucherPartyForeignKeysRemoved(YearDbContext context)
    {
        const string schema = "transactions";
        // The two constraints are dropped before the Party table, because PostgreSQL refuses to
        // drop a table that foreign keys still reference unless CASCADE is given. Every statement
        // uses IF EXISTS, so a database that never had these objects passes through unchanged.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""ReceiptVouchers""
    DROP CONSTRAINT IF EXISTS ""FK_ReceiptVouchers_Party_PartyId"";
ALTER TABLE {schema}.""PaymentVouchers""
    DROP CONSTRAINT IF EXISTS ""FK_PaymentVouchers_Party_PartyId"";
DROP TABLE IF EXISTS {schema}.""Party"";");
    }

    private static void EnsureOpeningBalanceColumns(YearDbContext context)
    {
        const string schema = "transactions";
        // FirmId is added with default 1, so existing rows belong to firm 1. OpeningDate is filled
        // from master.FinancialYears with make_date(StartYear, 4, 1), so a start year N gives the
        // first of April of N; this happens before SET NOT NULL, which refuses remaining nulls.
        // Old unique indexes are replaced by ones that include FirmId, and IsStockOnly for
        // balances, so a party may hold one stock-only and one regular balance per year and firm.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""LedgerOpeningBalances""
    ADD COLUMN IF NOT EXISTS ""FirmId"" integer NOT NULL DEFAULT 1;
ALTER TABLE {schema}.""LedgerOpeningBalances""
    ADD COLUMN IF NOT EXISTS ""OpeningDate"" date;
UPDATE {schema}.""LedgerOpeningBalances""
SET ""OpeningDate"" = make_date(
    (SELECT fy.""StartYear"" FROM master.""FinancialYears"" fy
     WHERE fy.""Id"" = ""LedgerOpeningBalances"".""FinancialYearId"" LIMIT 1),
    4, 1)
WHERE ""OpeningDate"" IS NULL;
ALTER TABLE {schema}.""LedgerOpeningBalances""
    ALTER COLUMN ""OpeningDate"" SET NOT NULL;

ALTER TABLE {schema}.""LedgerOpeningBills""
    ADD COLUMN IF NOT EXISTS ""FirmId"" integer NOT NULL DEFAULT 1;

ALTER TABLE {schema}.""ProductOpeningStocks""
    ADD COLUMN IF NOT EXISTS ""FirmId"" integer NOT NULL DEFAULT 1;
ALTER TABLE {schema}.""ProductOpeningStocks""
    ADD COLUMN IF NOT EXISTS ""OpeningDate"" date;
UPDATE {schema}.""ProductOpeningStocks""
SET ""OpeningDate"" = make_date(
    (SELECT fy.""StartYear"" FROM master.""FinancialYears"" fy
     WHERE fy.""Id"" = ""ProductOpeningStocks"".""FinancialYearId"" LIMIT 1),
    4, 1)
WHERE ""OpeningDate"" IS NULL;
ALTER TABLE {schema}.""ProductOpeningStocks""
    ALTER COLUMN ""OpeningDate"" SET NOT NULL;

ALTER TABLE {schema}.""ProductOpeningBatches""
    ADD COLUMN IF NOT EXISTS ""FirmId"" integer NOT NULL DEFAULT 1;

ALTER TABLE {schema}.""LedgerOpeningBalances""
    ADD COLUMN IF NOT EXISTS ""IsStockOnly"" boolean NOT NULL DEFAULT FALSE;
DROP INDEX IF EXISTS {schema}.""IX_LedgerOpeningBalances_FinancialYearId_PartyId"";
DROP INDEX IF EXISTS {schema}.""IX_LedgerOpeningBalances_FinancialYearId_FirmId_PartyId"";
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_LedgerOpeningBalances_FinancialYearId_FirmId_PartyId_IsStockOnly""
    ON {schema}.""LedgerOpeningBalances"" (""FinancialYearId"", ""FirmId"", ""PartyId"", ""IsStockOnly"");
DROP INDEX IF EXISTS {schema}.""IX_ProductOpeningStocks_FinancialYearId_ProductId"";
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ProductOpeningStocks_FinancialYearId_FirmId_ProductId""
    ON {schema}.""ProductOpeningStocks"" (""FinancialYearId"", ""FirmId"", ""ProductId"");

CREATE INDEX IF NOT EXISTS ""IX_SalesInvoiceItems_SalesInvoiceId""
    ON {schema}.""SalesInvoiceItems"" (""SalesInvoiceId"");
CREATE INDEX IF NOT EXISTS ""IX_SalesInvoices_PartyId_FinancialYearId""
    ON {schema}.""SalesInvoices"" (""PartyId"", ""FinancialYearId"");");
    }

    /// <summary>
    /// Adds header <c>ItemCount</c> columns on legacy year databases and creates
    /// self-expiry item-count columns. Existing rows are computed in
    /// <see cref="BackfillLineItemCounts"/>.
    /// </summary>
    private static void EnsureLineItemCountSchemaColumns(YearDbContext context)
    {
        const string schema = "transactions";
        var sql = new StringBuilder();
        // Uses the same HeaderTables list that the main batch iterates, and builds everything into
        // one command.
        foreach (var table in TransactionSchemaColumns.HeaderTables)
        {
            sql.AppendLine(
                $@"ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""ItemCount"" integer NOT NULL DEFAULT 0;");
        }

        // Repeats the SelfExpiryEntries additions made in EnsureStockAdjustmentTables; IF NOT
        // EXISTS makes the second one a no-op.
        sql.AppendLine($@"ALTER TABLE {schema}.""SelfExpiryEntries""
    ADD COLUMN IF NOT EXISTS ""ItemCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""SelfExpiryEntries""
    ADD COLUMN IF NOT EXISTS ""TotalQty"" numeric(18,3) NOT NULL DEFAULT 0;");

        context.Database.ExecuteSqlRaw(sql.ToString());
    }

    private static void EnsureDocumentUserAuditColumns(YearDbContext context)
    {
        const string schema = "transactions";
        var sql = new StringBuilder();
        // Each document audit table gets print and modify counters defaulting to 0, plus nullable
        // created-by and last-modified-by user id and username columns. All tables go into one
        // command.
        foreach (var table in TransactionSchemaColumns.DocumentAuditTables)
        {
            sql.AppendLine($@"ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""PrintCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""ModifyCount"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""CreatedByUserId"" integer NULL;
ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""CreatedByUsername"" character varying(50) NULL;
ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""LastModifiedByUserId"" integer NULL;
ALTER TABLE {schema}.""{table}"" ADD COLUMN IF NOT EXISTS ""LastModifiedByUsername"" character varying(50) NULL;");
        }

        context.Database.ExecuteSqlRaw(sql.ToString());
    }

    /// <summary>
    /// Computes <c>ItemCount</c> for existing documents that were saved before the
    /// column existed.
    /// </summary>
    private static void BackfillLineItemCounts(YearDbContext context)
    {
        // Skip immediately when another session is still busy — heavy migrations from
        // older builds can hold long locks; never block startup for minutes.
        if (AnotherSessionIsBusy(context))
        {
            // The deferral is only logged. The caller still records the pass as finished, so the
            // counts stay at 0 until a later pass.
            NoteDeferredBackfill("another database session is still working");
            return;
        }

        const string schema = "transactions";
        var originalTimeout = context.Database.GetCommandTimeout();
        // Thirty minutes allows for grouped UPDATEs over large item tables. The lock timeout set
        // below limits only the wait for locks, not the total run time.
        context.Database.SetCommandTimeout(TimeSpan.FromMinutes(30));

        try
        {
            // Opening the connection explicitly keeps one session in use until CloseConnection, so
            // the lock_timeout set next applies to the UPDATE batch on that same connection.
            context.Database.OpenConnection();
            // Any statement that waits more than five seconds for a lock fails with a
            // lock-not-available error. The catch below turns that error into a logged deferral
            // instead of a startup failure.
            context.Database.ExecuteSqlRaw("SET lock_timeout = '5s'");
            // Each UPDATE joins a header to a grouped count of its items and writes only rows
            // still at ItemCount 0. An invoice with three item rows and ItemCount 0 becomes 3,
            // while one already at 5 is skipped even if it now has 6 items. Headers with no items
            // never appear in the grouped source, so they stay 0 and are matched again on every
            // pass. Stock adjustment and self-expiry headers also get summed quantities, with
            // COALESCE turning a null sum into 0.
            context.Database.ExecuteSqlRaw($@"UPDATE {schema}.""SalesInvoices"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""SalesInvoiceId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""SalesInvoiceItems"" GROUP BY ""SalesInvoiceId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""PurchaseInvoices"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""PurchaseInvoiceId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""PurchaseInvoiceItems"" GROUP BY ""PurchaseInvoiceId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""SalesChallans"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""SalesChallanId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""SalesChallanItems"" GROUP BY ""SalesChallanId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""PurchaseChallans"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""PurchaseChallanId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""PurchaseChallanItems"" GROUP BY ""PurchaseChallanId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""SalesReturnChallans"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""SalesReturnChallanId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""SalesReturnChallanItems"" GROUP BY ""SalesReturnChallanId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""PurchaseReturnChallans"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""PurchaseReturnChallanId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""PurchaseReturnChallanItems"" GROUP BY ""PurchaseReturnChallanId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""CreditNotes"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""CreditNoteId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""CreditNoteItems"" GROUP BY ""CreditNoteId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""DebitNotes"" h
SET ""ItemCount"" = src.cnt
FROM (SELECT ""DebitNoteId"" AS id, COUNT(*)::int AS cnt FROM {schema}.""DebitNoteItems"" GROUP BY ""DebitNoteId"") src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""StockAdjustmentEntries"" h
SET ""ItemCount"" = src.cnt,
    ""TotalSystemQty"" = src.system_qty,
    ""TotalRackQty"" = src.rack_qty,
    ""TotalAdjustmentQty"" = src.adjust_qty
FROM (
    SELECT ""StockAdjustmentEntryId"" AS id,
           COUNT(*)::int AS cnt,
           COALESCE(SUM(""SystemQty""), 0) AS system_qty,
           COALESCE(SUM(""RackQty""), 0) AS rack_qty,
           COALESCE(SUM(""AdjustmentQty""), 0) AS adjust_qty
    FROM {schema}.""StockAdjustmentEntryItems""
    GROUP BY ""StockAdjustmentEntryId""
) src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;

UPDATE {schema}.""SelfExpiryEntries"" h
SET ""ItemCount"" = src.cnt,
    ""TotalQty"" = src.total_qty
FROM (
    SELECT ""SelfExpiryEntryId"" AS id,
           COUNT(*)::int AS cnt,
           COALESCE(SUM(""Qty""), 0) AS total_qty
    FROM {schema}.""SelfExpiryEntryItems""
    GROUP BY ""SelfExpiryEntryId""
) src
WHERE h.""Id"" = src.id AND h.""ItemCount"" = 0;");
            return;
        }
        catch (Exception exception) when (IsLockOrReadTimeout(exception))
        {
            // Only lock and read timeouts are caught here. GetBaseException supplies the innermost
            // message for the log. Any other exception passes through the finally block and out of
            // EnsureUpToDate.
            NoteDeferredBackfill(exception.GetBaseException().Message);
            return;
        }
        finally
        {
            // Resets lock_timeout to 0, which disables it, so the connection does not keep the
            // five-second limit for later commands. A failure here, such as on a broken
            // connection, is ignored so that the remaining cleanup still runs.
            try
            {
                context.Database.ExecuteSqlRaw("SET lock_timeout = '0'");
            }
            catch
            {
            }

            // Restores the caller's command timeout, then closes the connection opened above.
            context.Database.SetCommandTimeout(originalTimeout);
            context.Database.CloseConnection();
        }
    }

    /// <summary>Another process can keep UPDATE/VACUUM busy for minutes.</summary>
    private static bool AnotherSessionIsBusy(YearDbContext context)
    {
        try
        {
            // Uses the context's own connection rather than a new one. It opens the connection
            // only when closed and closes it again afterwards, so the caller finds it in the state
            // it had.
            var connection = context.Database.GetDbConnection();
            var wasOpen = connection.State == ConnectionState.Open;
            if (!wasOpen)
            {
                connection.Open();
            }

            try
            {
                using var command = connection.CreateCommand();
                // Counts other sessions on the current database, excluding this backend, that are
                // running a statement or sitting inside an open or aborted transaction. Any such
                // client counts, including an unrelated instance of the application, so a single
                // one is enough to skip the backfill. Idle sessions outside a transaction are not
                // counted.
                command.CommandText = @"SELECT COUNT(*)
FROM pg_stat_activity
WHERE datname = current_database()
  AND pid <> pg_backend_pid()
  AND state IN ('active', 'idle in transaction', 'idle in transaction (aborted)')";
                // ExecuteScalar returns the count as a bigint, and Convert.ToInt32 narrows it for
                // the comparison.
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
            finally
            {
                if (!wasOpen)
                {
                    connection.Close();
                }
            }
        }
        catch
        {
            // Any failure, from opening the connection to running the query, reports "not busy".
            // The backfill then goes ahead and relies on its five-second lock timeout instead.
            return false;
        }
    }

    private static bool IsLockOrReadTimeout(Exception exception)
    {
        // Walks the exception and each InnerException in turn until none is left, so a
        // PostgresException wrapped by EF Core or Npgsql is still found.
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            // Matches on the lock-not-available SQLSTATE, which is the error PostgreSQL raises
            // when lock_timeout expires.
            if (current is PostgresException postgres && postgres.SqlState == PostgresErrorCodes.LockNotAvailable)
            {
                return true;
            }

            // Falls back to the message text, compared case-insensitively, for failures that carry
            // no such SQLSTATE, such as a client-side read timeout.
            if (current.Message.Contains("lock timeout", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("Timeout during reading attempt", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void NoteDeferredBackfill(string reason)
    {
        try
        {
            // Appends one line per deferral, stamped with local time, to bootstrap.log under the
            // project root directory; the file grows with every call.
            var path = Path.Combine(DatabaseConnectionSettings.GetProjectRootDirectory(), "bootstrap.log");
            System.IO.File.AppendAllText(
                path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Item count backfill deferred: {reason}{Environment.NewLine}");
        }
        catch
        {
            // Best-effort diagnostics only.
        }
    }

    /// <summary>
    /// Translates a type string from TransactionSchemaColumns into a PostgreSQL column definition
    /// based on its leading keyword. Keywords are checked in the order BOOLEAN, INTEGER, REAL,
    /// NUMERIC, without regard to case, and anything else becomes nullable text.
    /// </summary>
    private static string ToPostgresColumnDefinition(string sqliteType)
    {
        // For BOOLEAN, INTEGER and REAL, only NOT NULL is read from the input, and any default is
        // replaced by false or 0. For example, 'BOOLEAN NOT NULL DEFAULT 1' yields 'boolean NOT
        // NULL DEFAULT false', and 'INTEGER' yields plain 'integer'.
        if (sqliteType.StartsWith("BOOLEAN", StringComparison.OrdinalIgnoreCase))
        {
            return sqliteType.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase)
                ? "boolean NOT NULL DEFAULT false"
                : "boolean";
        }

        if (sqliteType.StartsWith("INTEGER", StringComparison.OrdinalIgnoreCase))
        {
            return sqliteType.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase)
                ? "integer NOT NULL DEFAULT 0"
                : "integer";
        }

        // REAL maps to numeric(18,2), not to a floating-point type, so values are stored with two
        // decimal places.
        if (sqliteType.StartsWith("REAL", StringComparison.OrdinalIgnoreCase))
        {
            return sqliteType.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase)
                ? "numeric(18,2) NOT NULL DEFAULT 0"
                : "numeric(18,2)";
        }

        if (sqliteType.StartsWith("NUMERIC", StringComparison.OrdinalIgnoreCase))
        {
            // The precision is the text from the first '(' through the first ')', used only when
            // '(' is not at position 0 and ')' comes after it; otherwise it is (18,2).
            // 'NUMERIC(18,3)' gives '(18,3)', while plain 'NUMERIC' gives '(18,2)'.
            var precisionStart = sqliteType.IndexOf('(');
            var precisionEnd = sqliteType.IndexOf(')');
            var precision = precisionStart > 0 && precisionEnd > precisionStart
                ? sqliteType[precisionStart..(precisionEnd + 1)]
                : "(18,2)";
            var notNull = sqliteType.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase);
            // Takes the first DEFAULT followed by an optional minus sign and a decimal number,
            // such as 'DEFAULT -1' or 'DEFAULT 1.5'. A default that is not numeric does not match.
            var defaultMatch = Regex.Match(sqliteType, @"DEFAULT\s+(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            // A matched default is kept as written. Without one, a NOT NULL column gets DEFAULT 0
            // so that existing rows can be filled when the column is added, and a nullable column
            // gets no default.
            var defaultClause = defaultMatch.Success
                ? " DEFAULT " + defaultMatch.Groups[1].Value
                : notNull
                    ? " DEFAULT 0"
                    : string.Empty;

            // 'NUMERIC(18,3) NOT NULL DEFAULT 1' becomes 'numeric(18,3) NOT NULL DEFAULT 1', and
            // 'NUMERIC(18,6) DEFAULT 1' becomes 'numeric(18,6) DEFAULT 1'.
            return notNull
                ? $"numeric{precision} NOT NULL{defaultClause}"
                : $"numeric{precision}{defaultClause}";
        }

        // Any unrecognised type, TEXT included, becomes nullable text with no default, whatever
        // NOT NULL or DEFAULT the input string contains.
        return "text";
    }
}
