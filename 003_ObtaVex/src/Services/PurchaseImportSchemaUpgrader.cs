/*
 * Creates the purchase-import tables and indexes in PostgreSQL by running raw DDL batches through
 * two contexts. The master-data method adds the supplier product alias and bill-format tables in
 * the "master" schema. The year method adds the import header and line tables in the
 * "transactions" schema. Each method sends one multi-statement string through ExecuteSqlRaw, so a
 * database error, such as a missing referenced table, comes back as an exception from that call.
 * The two methods share no state and can run in either order, but each needs the tables its
 * foreign keys point at to exist already.
 */
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
namespace ObtaVex.Services;
/// <summary>
/// D-043 (2.2.20): idempotent safety-net DDL for the purchase-import pipeline.
/// Creates missing schema objects so an upgrade never leaves an operator
/// without the tables they just received. Every statement is
/// CREATE TABLE IF NOT EXISTS / CREATE INDEX IF NOT EXISTS / ADD COLUMN IF NOT EXISTS — safe to run
/// repeatedly, and a no-op once the objects exist.
/// </summary>
public static class PurchaseImportSchemaUpgrader
{
    /// <summary>
    /// Runs against the master database. master."Parties" and master."Products" must already exist,
    /// because the mapping table declares foreign keys to them and CREATE TABLE fails without them.
    /// Both keys use ON DELETE RESTRICT, so a party or product that any alias row refers to cannot
    /// be deleted.
    /// </summary>
    public static void EnsureMasterUpToDate(MasterDbContext context)
    {
        // C# interpolation writes the schema name into the SQL text before the call; it is not
        // sent as a parameter, so it must stay a plain identifier.
        var schema = "master";
        // The alias index allows one mapping per party for each combination of normalized code,
        // name and pack. These columns are NOT NULL, so every row takes part in that check;
        // PostgreSQL treats NULLs as distinct in unique indexes. The format-name index is built on
        // lower("Name"), so names such as "Format A" and "format a" collide.
        context.Database.ExecuteSqlRaw($$"""
CREATE TABLE IF NOT EXISTS {{schema}}."SupplierProductMappings" (
    "Id" serial PRIMARY KEY,
    "PartyId" integer NOT NULL,
    "SupplierProductCode" character varying(100) NULL,
    "PrintedProductName" character varying(300) NOT NULL,
    "PrintedPack" character varying(50) NULL,
    "NormalizedProductCode" character varying(100) NOT NULL DEFAULT '',
    "NormalizedProductName" character varying(300) NOT NULL,
    "NormalizedPack" character varying(50) NOT NULL DEFAULT '',
    "ProductId" integer NOT NULL,
    "IsActive" boolean NOT NULL DEFAULT true,
    "CreatedBy" character varying(100) NOT NULL DEFAULT '',
    "CreatedDate" timestamp without time zone NOT NULL DEFAULT NOW(),
    "ModifiedBy" character varying(100) NULL,
    "ModifiedDate" timestamp without time zone NULL,
    "LastUsedDate" timestamp without time zone NULL,
    "UseCount" integer NOT NULL DEFAULT 0,
    CONSTRAINT "FK_SupplierProductMappings_Parties"
        FOREIGN KEY ("PartyId") REFERENCES {{schema}}."Parties" ("Id") ON DELETE RESTRICT,
    CONSTRAINT "FK_SupplierProductMappings_Products"
        FOREIGN KEY ("ProductId") REFERENCES {{schema}}."Products" ("Id") ON DELETE RESTRICT
);

CREATE INDEX IF NOT EXISTS "IX_SupplierProductMappings_PartyId"
    ON {{schema}}."SupplierProductMappings" ("PartyId");
CREATE INDEX IF NOT EXISTS "IX_SupplierProductMappings_ProductId"
    ON {{schema}}."SupplierProductMappings" ("ProductId");
CREATE UNIQUE INDEX IF NOT EXISTS "UX_SupplierProductMappings_Alias"
    ON {{schema}}."SupplierProductMappings"
    ("PartyId", "NormalizedProductCode", "NormalizedProductName", "NormalizedPack");

CREATE TABLE IF NOT EXISTS {{schema}}."PurchaseBillFormats" (
    "Id" serial PRIMARY KEY,
    "Name" character varying(120) NOT NULL,
    "Signature" character varying(500) NOT NULL,
    "ColumnMapJson" text NOT NULL,
    "SampleSupplier" character varying(200) NULL,
    "IsActive" boolean NOT NULL DEFAULT true,
    "CreatedBy" character varying(100) NOT NULL DEFAULT '',
    "CreatedDate" timestamp without time zone NOT NULL DEFAULT NOW(),
    "ModifiedDate" timestamp without time zone NULL,
    "LastUsedDate" timestamp without time zone NULL,
    "UseCount" integer NOT NULL DEFAULT 0
);

CREATE UNIQUE INDEX IF NOT EXISTS "UX_PurchaseBillFormats_Name"
    ON {{schema}}."PurchaseBillFormats" (lower("Name"));
""");
    }

    /// <summary>
    /// Runs against a year database and creates the import header table before its line table,
    /// because the line table's foreign key points at the header. transactions."PurchaseInvoices"
    /// must already exist for the header's foreign key. RESTRICT on that key blocks deleting an
    /// invoice that an import still points at, while CASCADE on the line key deletes an import's
    /// lines together with the import.
    /// </summary>
    public static void EnsureTransactionsUpToDate(YearDbContext context)
    {
        var schema = "transactions";
        // The partial unique index lets any number of imports have no invoice yet, but puts each
        // invoice id on at most one import. CREATE TABLE IF NOT EXISTS leaves an existing table as
        // it is, so a header table that lacks the credit-note, debit-note or TDS columns gets them
        // only from the trailing ALTER statements. On a table just created here, those statements
        // do nothing. The other indexes serve lookups scoped by FinancialYearId: by status and
        // date, by party bill number, or by file hash.
        context.Database.ExecuteSqlRaw($$"""
CREATE TABLE IF NOT EXISTS {{schema}}."PurchaseBillImports" (
    "Id" serial PRIMARY KEY,
    "FinancialYearId" integer NOT NULL,
    "ImportNo" character varying(50) NOT NULL,
    "Status" integer NOT NULL DEFAULT 0,
    "SourceFileName" character varying(260) NOT NULL,
    "SourceMimeType" character varying(100) NULL,
    "SourceFileHash" character varying(64) NOT NULL,
    "SourceDocument" bytea NULL,
    "RawExtractedText" text NULL,
    "RawExtractionJson" text NULL,
    "ExtractionProvider" character varying(50) NULL,
    "PrintedSupplierName" character varying(200) NULL,
    "PrintedSupplierGstin" character varying(15) NULL,
    "PartyId" integer NULL,
    "PartyBillNo" character varying(50) NULL,
    "PartyBillDate" timestamp without time zone NULL,
    "DueDate" timestamp without time zone NULL,
    "BillType" integer NOT NULL DEFAULT 1,
    "Transport" character varying(100) NULL,
    "Remarks" character varying(500) NULL,
    "ExtractedTaxableAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "ExtractedGstAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "ExtractedCreditNoteAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "ExtractedDebitNoteAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "ExtractedTdsAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "ExtractedRoundOff" numeric(18,2) NOT NULL DEFAULT 0,
    "ExtractedNetAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "CalculatedTaxableAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "CalculatedGstAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "CalculatedNetAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "DifferenceAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "ImportedBy" character varying(100) NOT NULL DEFAULT '',
    "ImportedDate" timestamp without time zone NOT NULL DEFAULT NOW(),
    "ReviewedBy" character varying(100) NULL,
    "ReviewedDate" timestamp without time zone NULL,
    "ClaimedBy" character varying(100) NULL,
    "ClaimedDate" timestamp without time zone NULL,
    "TransferredBy" character varying(100) NULL,
    "TransferredDate" timestamp without time zone NULL,
    "PurchaseInvoiceId" integer NULL,
    "RejectedReason" character varying(500) NULL,
    "ModifiedDate" timestamp without time zone NOT NULL DEFAULT NOW(),
    CONSTRAINT "FK_PurchaseBillImports_PurchaseInvoices"
        FOREIGN KEY ("PurchaseInvoiceId")
        REFERENCES {{schema}}."PurchaseInvoices" ("Id") ON DELETE RESTRICT
);

CREATE TABLE IF NOT EXISTS {{schema}}."PurchaseBillImportItems" (
    "Id" serial PRIMARY KEY,
    "PurchaseBillImportId" integer NOT NULL,
    "FinancialYearId" integer NOT NULL,
    "LineNumber" integer NOT NULL,
    "SupplierProductCode" character varying(100) NULL,
    "PrintedProductName" character varying(300) NOT NULL,
    "PrintedPack" character varying(50) NULL,
    "ProductId" integer NULL,
    "SupplierProductMappingId" integer NULL,
    "MatchMethod" character varying(50) NULL,
    "MatchConfidence" numeric(5,2) NOT NULL DEFAULT 0,
    "BatchNo" character varying(50) NULL,
    "ExpiryDate" timestamp without time zone NULL,
    "Qty" numeric(18,3) NOT NULL DEFAULT 0,
    "FreeQty" numeric(18,3) NOT NULL DEFAULT 0,
    "Rate" numeric(18,2) NOT NULL DEFAULT 0,
    "Discount1" numeric(18,2) NOT NULL DEFAULT 0,
    "Discount2" numeric(18,2) NOT NULL DEFAULT 0,
    "Discount3" numeric(18,2) NOT NULL DEFAULT 0,
    "GSTRate" numeric(5,2) NOT NULL DEFAULT 0,
    "Mrp" numeric(18,2) NOT NULL DEFAULT 0,
    "SaleRate1" numeric(18,2) NOT NULL DEFAULT 0,
    "TaxableAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "GstAmount" numeric(18,2) NOT NULL DEFAULT 0,
    "Amount" numeric(18,2) NOT NULL DEFAULT 0,
    "ValidationMessage" character varying(500) NULL,
    CONSTRAINT "FK_PurchaseBillImportItems_Import"
        FOREIGN KEY ("PurchaseBillImportId")
        REFERENCES {{schema}}."PurchaseBillImports" ("Id") ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS "UX_PurchaseBillImports_FY_ImportNo"
    ON {{schema}}."PurchaseBillImports" ("FinancialYearId", "ImportNo");
CREATE INDEX IF NOT EXISTS "IX_PurchaseBillImports_Status_Date"
    ON {{schema}}."PurchaseBillImports" ("FinancialYearId", "Status", "ImportedDate");
CREATE INDEX IF NOT EXISTS "IX_PurchaseBillImports_PartyBill"
    ON {{schema}}."PurchaseBillImports" ("FinancialYearId", "PartyId", "PartyBillNo");
CREATE INDEX IF NOT EXISTS "IX_PurchaseBillImports_FileHash"
    ON {{schema}}."PurchaseBillImports" ("FinancialYearId", "SourceFileHash");
CREATE UNIQUE INDEX IF NOT EXISTS "UX_PurchaseBillImports_PurchaseInvoiceId"
    ON {{schema}}."PurchaseBillImports" ("PurchaseInvoiceId")
    WHERE "PurchaseInvoiceId" IS NOT NULL;
CREATE INDEX IF NOT EXISTS "IX_PurchaseBillImportItems_Import"
    ON {{schema}}."PurchaseBillImportItems" ("PurchaseBillImportId", "LineNumber");

ALTER TABLE {{schema}}."PurchaseBillImports"
    ADD COLUMN IF NOT EXISTS "ExtractedCreditNoteAmount" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {{schema}}."PurchaseBillImports"
    ADD COLUMN IF NOT EXISTS "ExtractedDebitNoteAmount" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {{schema}}."PurchaseBillImports"
    ADD COLUMN IF NOT EXISTS "ExtractedTdsAmount" numeric(18,2) NOT NULL DEFAULT 0;
""");
    }
}
