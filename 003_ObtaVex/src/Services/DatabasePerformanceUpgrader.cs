/*
 * Adds lookup indexes to the master and transactions schemas with raw SQL, one method per database
 * context. Every statement uses IF NOT EXISTS, so running the methods again skips indexes already
 * present by name. The check looks only at the index name, so an existing index with that name but
 * different columns is left as it is. Each target table must already exist, because IF NOT EXISTS
 * applies to the index and not to the table. The two methods do not depend on each other.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

public static class DatabasePerformanceUpgrader
{
    /// <summary>
    /// Sends the whole batch in one ExecuteSqlRaw call, and any failing statement surfaces as an
    /// exception. The LOWER("Name") and LOWER("ItemName") expression indexes serve a query only
    /// when it filters on that same LOWER expression. The unique ChequeBooks index cannot be built
    /// while duplicate rows already exist for those four columns.
    /// </summary>
    public static void EnsureMasterIndexes(MasterDbContext context)
    {
        // The schema name is spliced into the SQL as literal text by string interpolation, so
        // tables must live in this schema.
        var mSchema = "master";
        // A composite index helps queries that filter on its leading column. For example,
        // ("IsActive", "Code") serves lookups by IsActive alone or by IsActive and Code, but not
        // by Code alone, which is why "IX_Parties_Code" also exists.
        context.Database.ExecuteSqlRaw($"""
CREATE INDEX IF NOT EXISTS "IX_Parties_IsActive_Name"

    ON {mSchema}."Parties" ("IsActive", "Name");

CREATE INDEX IF NOT EXISTS "IX_Parties_Name_Lower"

    ON {mSchema}."Parties" (LOWER("Name"));

CREATE INDEX IF NOT EXISTS "IX_Parties_Code"

    ON {mSchema}."Parties" ("Code");

CREATE INDEX IF NOT EXISTS "IX_Parties_IsActive_Code"

    ON {mSchema}."Parties" ("IsActive", "Code");

CREATE INDEX IF NOT EXISTS "IX_Parties_LedgerAccountGroupId"

    ON {mSchema}."Parties" ("LedgerAccountGroupId");

CREATE INDEX IF NOT EXISTS "IX_Parties_AreaId_DisplayOrder"

    ON {mSchema}."Parties" ("AreaId", "DisplayOrder");

CREATE INDEX IF NOT EXISTS "IX_Parties_RootId_DisplayOrder"

    ON {mSchema}."Parties" ("RootId", "DisplayOrder");

CREATE INDEX IF NOT EXISTS "IX_Products_ItemName"

    ON {mSchema}."Products" ("ItemName");

CREATE INDEX IF NOT EXISTS "IX_Products_IsActive_Code"

    ON {mSchema}."Products" ("IsActive", "Code");

CREATE INDEX IF NOT EXISTS "IX_Products_ItemName_Lower"

    ON {mSchema}."Products" (LOWER("ItemName"));
CREATE INDEX IF NOT EXISTS "IX_UserActivityLogs_OccurredAt"
    ON {mSchema}."UserActivityLogs" ("OccurredAt" DESC);
CREATE INDEX IF NOT EXISTS "IX_UserActivityLogs_UserId_OccurredAt"
    ON {mSchema}."UserActivityLogs" ("UserId", "OccurredAt" DESC);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_ChequeBooks_OurBankLedgerId_Prefix_FirstNumber_LastNumber"
    ON {mSchema}."ChequeBooks" ("OurBankLedgerId", "Prefix", "FirstNumber", "LastNumber");
""");
    }

    /// <summary>
    /// Runs against the year database context and issues two separate ExecuteSqlRaw calls. The
    /// three adjustment-table indexes are created before the main batch.
    /// </summary>
    public static void EnsureTransactionIndexes(YearDbContext context)
    {
        // Interpolated into every statement below as plain text, so each table is looked up in
        // this schema.
        var tSchema = "transactions";
        // An ordinary interpolated string with escaped quotes and line breaks that indexes the
        // note-number columns of the three adjustment tables.
        context.Database.ExecuteSqlRaw($"CREATE INDEX IF NOT EXISTS \"IX_SalesInvoiceCreditAdjustments_CreditNoteNo\"\r\n    ON {tSchema}.\"SalesInvoiceCreditAdjustments\" (\"CreditNoteNo\");\r\nCREATE INDEX IF NOT EXISTS \"IX_PurchaseInvoiceCreditAdjustments_CreditNoteNo\"\r\n    ON {tSchema}.\"PurchaseInvoiceCreditAdjustments\" (\"CreditNoteNo\");\r\nCREATE INDEX IF NOT EXISTS \"IX_PurchaseInvoiceDebitAdjustments_DebitNoteNo\"\r\n    ON {tSchema}.\"PurchaseInvoiceDebitAdjustments\" (\"DebitNoteNo\");");
        // Date columns marked DESC let party- or year-filtered lists return the newest rows first
        // straight from the index. For example, ("FinancialYearId", "PartyId", "InvoiceDate" DESC)
        // serves a filter on year and party ordered by latest invoice date. The unique
        // IdempotencyKey index fails to build while duplicate keys exist. The IsSalesReturn index
        // is partial and covers only rows where the flag is true.
        context.Database.ExecuteSqlRaw($"""
CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_InvoiceDate"

    ON {tSchema}."SalesInvoices" ("InvoiceDate");

CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_DocumentSeriesId"

    ON {tSchema}."SalesInvoices" ("DocumentSeriesId");

CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_PartyId"

    ON {tSchema}."SalesInvoices" ("PartyId");

CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_PartyId_InvoiceDate"

    ON {tSchema}."SalesInvoices" ("PartyId", "InvoiceDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_GstComplianceOutbox_Pending"

    ON {tSchema}."GstComplianceOutbox" ("Status", "NextAttemptUtc", "CreatedUtc");

CREATE UNIQUE INDEX IF NOT EXISTS "UX_GstComplianceOutbox_IdempotencyKey"

    ON {tSchema}."GstComplianceOutbox" ("IdempotencyKey");

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_InvoiceDate"

    ON {tSchema}."PurchaseInvoices" ("InvoiceDate");

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_DocumentSeriesId"

    ON {tSchema}."PurchaseInvoices" ("DocumentSeriesId");

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_PartyId"

    ON {tSchema}."PurchaseInvoices" ("PartyId");

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_PartyId_InvoiceDate"

    ON {tSchema}."PurchaseInvoices" ("PartyId", "InvoiceDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_FY_InvoiceDate"

    ON {tSchema}."SalesInvoices" ("FinancialYearId", "InvoiceDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_SalesInvoices_FY_PartyId_InvoiceDate"

    ON {tSchema}."SalesInvoices" ("FinancialYearId", "PartyId", "InvoiceDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_FY_InvoiceDate"

    ON {tSchema}."PurchaseInvoices" ("FinancialYearId", "InvoiceDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoices_FY_PartyId_InvoiceDate"

    ON {tSchema}."PurchaseInvoices" ("FinancialYearId", "PartyId", "InvoiceDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_CreditNotes_NoteDate"

    ON {tSchema}."CreditNotes" ("NoteDate");

CREATE INDEX IF NOT EXISTS "IX_CreditNotes_PartyId_NoteDate"

    ON {tSchema}."CreditNotes" ("PartyId", "NoteDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_CreditNotes_IsSalesReturn"

    ON {tSchema}."CreditNotes" ("IsSalesReturn")

    WHERE "IsSalesReturn" = true;

CREATE INDEX IF NOT EXISTS "IX_DebitNotes_NoteDate"

    ON {tSchema}."DebitNotes" ("NoteDate");

CREATE INDEX IF NOT EXISTS "IX_DebitNotes_PartyId_NoteDate"

    ON {tSchema}."DebitNotes" ("PartyId", "NoteDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_ReceiptVouchers_VoucherDate"

    ON {tSchema}."ReceiptVouchers" ("VoucherDate");

CREATE INDEX IF NOT EXISTS "IX_ReceiptVouchers_PartyId_VoucherDate"

    ON {tSchema}."ReceiptVouchers" ("PartyId", "VoucherDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_PaymentVouchers_VoucherDate"

    ON {tSchema}."PaymentVouchers" ("VoucherDate");

CREATE INDEX IF NOT EXISTS "IX_PaymentVouchers_PartyId_VoucherDate"

    ON {tSchema}."PaymentVouchers" ("PartyId", "VoucherDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_JournalVouchers_VoucherDate"

    ON {tSchema}."JournalVouchers" ("VoucherDate");

CREATE INDEX IF NOT EXISTS "IX_LedgerPostings_VoucherType_Id"

    ON {tSchema}."LedgerPostings" ("VoucherType", "VoucherId");

CREATE INDEX IF NOT EXISTS "IX_LedgerPostings_PostingDate"

    ON {tSchema}."LedgerPostings" ("PostingDate");

CREATE INDEX IF NOT EXISTS "IX_LedgerPostings_PartyId_PostingDate"

    ON {tSchema}."LedgerPostings" ("PartyId", "PostingDate" DESC);

CREATE INDEX IF NOT EXISTS "IX_LedgerOpeningBalances_FY_PartyId"

    ON {tSchema}."LedgerOpeningBalances" ("FinancialYearId", "PartyId");

CREATE INDEX IF NOT EXISTS "IX_BillAllocations_BillPartyId_BillNumber"

    ON {tSchema}."BillAllocations" ("BillPartyId", "BillNumber");
CREATE INDEX IF NOT EXISTS "IX_BillAllocations_BillNumber"

    ON {tSchema}."BillAllocations" ("BillNumber");

CREATE INDEX IF NOT EXISTS "IX_StockEntries_ProductId"

    ON {tSchema}."StockEntries" ("ProductId");

CREATE INDEX IF NOT EXISTS "IX_StockBatches_ProductId"

    ON {tSchema}."StockBatches" ("ProductId");

CREATE INDEX IF NOT EXISTS "IX_SalesInvoiceItems_ProductId"

    ON {tSchema}."SalesInvoiceItems" ("ProductId");
CREATE INDEX IF NOT EXISTS "IX_SalesInvoiceItems_SalesInvoiceId"

    ON {tSchema}."SalesInvoiceItems" ("SalesInvoiceId");

CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoiceItems_ProductId"

    ON {tSchema}."PurchaseInvoiceItems" ("ProductId");
CREATE INDEX IF NOT EXISTS "IX_PurchaseInvoiceItems_PurchaseInvoiceId"

    ON {tSchema}."PurchaseInvoiceItems" ("PurchaseInvoiceId");

CREATE INDEX IF NOT EXISTS "IX_CreditNoteItems_ProductId"

    ON {tSchema}."CreditNoteItems" ("ProductId");
CREATE INDEX IF NOT EXISTS "IX_CreditNoteItems_CreditNoteId"

    ON {tSchema}."CreditNoteItems" ("CreditNoteId");
CREATE INDEX IF NOT EXISTS "IX_DebitNoteItems_DebitNoteId"

    ON {tSchema}."DebitNoteItems" ("DebitNoteId");
CREATE INDEX IF NOT EXISTS "IX_SalesChallans_FY_ChallanDate"

    ON {tSchema}."SalesChallans" ("FinancialYearId", "ChallanDate" DESC);
CREATE INDEX IF NOT EXISTS "IX_SalesChallanItems_SalesChallanId"

    ON {tSchema}."SalesChallanItems" ("SalesChallanId");
CREATE INDEX IF NOT EXISTS "IX_PurchaseChallans_FY_ChallanDate"

    ON {tSchema}."PurchaseChallans" ("FinancialYearId", "ChallanDate" DESC);
CREATE INDEX IF NOT EXISTS "IX_PurchaseChallanItems_PurchaseChallanId"

    ON {tSchema}."PurchaseChallanItems" ("PurchaseChallanId");
CREATE INDEX IF NOT EXISTS "IX_SalesReturnChallans_FY_ChallanDate"

    ON {tSchema}."SalesReturnChallans" ("FinancialYearId", "ChallanDate" DESC);
CREATE INDEX IF NOT EXISTS "IX_SalesReturnChallanItems_SalesReturnChallanId"

    ON {tSchema}."SalesReturnChallanItems" ("SalesReturnChallanId");
CREATE INDEX IF NOT EXISTS "IX_PurchaseReturnChallans_FY_ChallanDate"

    ON {tSchema}."PurchaseReturnChallans" ("FinancialYearId", "ChallanDate" DESC);
CREATE INDEX IF NOT EXISTS "IX_PurchaseReturnChallanItems_PurchaseReturnChallanId"

    ON {tSchema}."PurchaseReturnChallanItems" ("PurchaseReturnChallanId");

CREATE INDEX IF NOT EXISTS "IX_DocumentSeries_DocumentType"

    ON {tSchema}."DocumentSeries" ("DocumentType", "IsActive");
""");
    }
}
