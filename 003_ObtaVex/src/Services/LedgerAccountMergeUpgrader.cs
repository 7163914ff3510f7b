/*
 * Folds rows of a legacy master LedgerAccounts table into Parties, then points references in
 * master and year transaction tables at the new party ids. EnsureMerged works in the master
 * schema. It adds party columns and builds a _LedgerAccountMergeMap table that links each old
 * account id to a party id by matching Code. It then fills PartyId on SystemLedgerAccountSettings
 * and LevyTypes and drops LedgerAccounts. EnsureTransactionColumnsMerged runs against a year
 * database and reads that map from the master schema, so it can only move links after EnsureMerged
 * has built the map. Every step is guarded by IF NOT EXISTS, IF EXISTS, ON CONFLICT or NULL-only
 * updates, so repeated runs cause no errors or duplicate rows.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>
/// One-time upgrade: merge master LedgerAccounts into Parties (same business entity).
/// </summary>
public static class LedgerAccountMergeUpgrader
{
    /// <summary>
    /// Matching is by Code, and a party that already has an account's Code is reused instead of
    /// duplicated. Example: LedgerAccount 7 "CASH", with Party 42 "CASH" already present, inserts
    /// no party and maps (7, 42). New parties get constant values for the party-only columns. The
    /// map table is never dropped, because year databases read it later.
    /// </summary>
    public static void EnsureMerged(MasterDbContext context)
    {
        // The schema name is spliced into the SQL text, both as identifiers and as the
        // information_schema literal. It is not a parameter, so it must stay a plain identifier.
        const string schema = "master";

        // Order within the batch matters. The Parties columns must exist before the INSERT copies
        // Description and IsSystemAccount. The map must be filled before the two UPDATEs read it.
        // DROP ... CASCADE comes last and also removes any objects that depend on LedgerAccounts,
        // while the LedgerAccountId columns on the settings and levy tables stay in place. Once
        // the table is gone, the DO block skips everything on later runs.
        context.Database.ExecuteSqlRaw($@"
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""Description"" character varying(500);
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""IsSystemAccount"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""TelegramChatId"" character varying(50) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""TelegramUsername"" character varying(80) NULL;

CREATE TABLE IF NOT EXISTS {schema}.""_LedgerAccountMergeMap"" (
    ""OldLedgerAccountId"" integer PRIMARY KEY,
    ""NewPartyId"" integer NOT NULL
);

DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_schema = '{schema}' AND table_name = 'LedgerAccounts') THEN

        INSERT INTO {schema}.""Parties"" (
            ""Code"", ""Name"", ""LedgerAccountGroupId"", ""Description"", ""IsSystemAccount"",
            ""IsActive"", ""CreatedDate"", ""BalanceType"", ""DefaultBillType"", ""DefaultRateType"",
            ""GstStatus"", ""OutstandingControl"")
        SELECT
            la.""Code"", la.""Name"", la.""LedgerAccountGroupId"", la.""Description"", la.""IsSystemAccount"",
            la.""IsActive"", la.""CreatedDate"", 0, 1, 0, 0, 0
        FROM {schema}.""LedgerAccounts"" la
        WHERE NOT EXISTS (
            SELECT 1 FROM {schema}.""Parties"" p WHERE p.""Code"" = la.""Code"");

        INSERT INTO {schema}.""_LedgerAccountMergeMap"" (""OldLedgerAccountId"", ""NewPartyId"")
        SELECT la.""Id"", p.""Id""
        FROM {schema}.""LedgerAccounts"" la
        INNER JOIN {schema}.""Parties"" p ON p.""Code"" = la.""Code""
        ON CONFLICT (""OldLedgerAccountId"") DO NOTHING;

        ALTER TABLE {schema}.""SystemLedgerAccountSettings""
            ADD COLUMN IF NOT EXISTS ""PartyId"" integer;

        UPDATE {schema}.""SystemLedgerAccountSettings"" s
        SET ""PartyId"" = m.""NewPartyId""
        FROM {schema}.""_LedgerAccountMergeMap"" m
        WHERE s.""LedgerAccountId"" = m.""OldLedgerAccountId""
          AND s.""PartyId"" IS NULL;

        ALTER TABLE {schema}.""LevyTypes""
            ADD COLUMN IF NOT EXISTS ""PartyId"" integer;

        UPDATE {schema}.""LevyTypes"" l
        SET ""PartyId"" = m.""NewPartyId""
        FROM {schema}.""_LedgerAccountMergeMap"" m
        WHERE l.""LedgerAccountId"" = m.""OldLedgerAccountId""
          AND l.""PartyId"" IS NULL;

        DROP TABLE IF EXISTS {schema}.""LedgerAccounts"" CASCADE;
    END IF;
END $$;");
    }

    /// <summary>
    /// The voucher ALTERs sit between the two DO blocks and outside the map check. A year schema
    /// therefore gets the BankPartyId and ShortExcessPartyId columns even when no map exists. Each
    /// DO block quietly does nothing when the map table is missing.
    /// </summary>
    public static void EnsureTransactionColumnsMerged(YearDbContext context)
    {
        const string txSchema = "transactions";
        // The map lives in the master schema but is read through the year context's connection.
        // Both schemas must therefore be reachable from that one database.
        const string masterSchema = "master";

        // Each UPDATE first checks that its legacy column exists, so a year schema that was
        // created after the merge, without those columns, goes through without error. Bank and
        // short/excess links fill only NULL targets. PartyId on vouchers is overwritten when
        // PartySideLedgerAccountId maps, so the party-side link wins over the existing PartyId;
        // the link is cleared as it is moved, so a later run keeps a PartyId the user changed.
        context.Database.ExecuteSqlRaw($@"
DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_schema = '{masterSchema}' AND table_name = '_LedgerAccountMergeMap') THEN

        IF EXISTS (
            SELECT 1 FROM information_schema.columns
            WHERE table_schema = '{txSchema}' AND table_name = 'LedgerPostings'
              AND column_name = 'LedgerAccountId') THEN
            UPDATE {txSchema}.""LedgerPostings"" lp
            SET ""PartyId"" = m.""NewPartyId""
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE lp.""LedgerAccountId"" = m.""OldLedgerAccountId""
              AND lp.""PartyId"" IS NULL;
        END IF;

        IF EXISTS (
            SELECT 1 FROM information_schema.columns
            WHERE table_schema = '{txSchema}' AND table_name = 'JournalVoucherItems'
              AND column_name = 'LedgerAccountId') THEN
            UPDATE {txSchema}.""JournalVoucherItems"" j
            SET ""PartyId"" = m.""NewPartyId""
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE j.""LedgerAccountId"" = m.""OldLedgerAccountId""
              AND j.""PartyId"" IS NULL;
        END IF;
    END IF;
END $$;

ALTER TABLE {txSchema}.""ReceiptVouchers""
    ADD COLUMN IF NOT EXISTS ""BankPartyId"" integer;
ALTER TABLE {txSchema}.""ReceiptVouchers""
    ADD COLUMN IF NOT EXISTS ""ShortExcessPartyId"" integer;
ALTER TABLE {txSchema}.""PaymentVouchers""
    ADD COLUMN IF NOT EXISTS ""BankPartyId"" integer;
ALTER TABLE {txSchema}.""PaymentVouchers""
    ADD COLUMN IF NOT EXISTS ""ShortExcessPartyId"" integer;

DO $$
BEGIN
    IF EXISTS (
        SELECT 1 FROM information_schema.tables
        WHERE table_schema = '{masterSchema}' AND table_name = '_LedgerAccountMergeMap') THEN

        IF EXISTS (
            SELECT 1 FROM information_schema.columns
            WHERE table_schema = '{txSchema}' AND table_name = 'ReceiptVouchers'
              AND column_name = 'BankLedgerAccountId') THEN
            UPDATE {txSchema}.""ReceiptVouchers"" v
            SET ""BankPartyId"" = m.""NewPartyId""
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE v.""BankLedgerAccountId"" = m.""OldLedgerAccountId""
              AND v.""BankPartyId"" IS NULL;

            UPDATE {txSchema}.""ReceiptVouchers"" v
            SET ""ShortExcessPartyId"" = m.""NewPartyId""
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE v.""ShortExcessLedgerAccountId"" = m.""OldLedgerAccountId""
              AND v.""ShortExcessPartyId"" IS NULL;

            UPDATE {txSchema}.""ReceiptVouchers"" v
            SET ""PartyId"" = m.""NewPartyId"", ""PartySideLedgerAccountId"" = NULL
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE v.""PartySideLedgerAccountId"" = m.""OldLedgerAccountId""
              AND v.""PartySideLedgerAccountId"" IS NOT NULL;
        END IF;

        IF EXISTS (
            SELECT 1 FROM information_schema.columns
            WHERE table_schema = '{txSchema}' AND table_name = 'PaymentVouchers'
              AND column_name = 'BankLedgerAccountId') THEN
            UPDATE {txSchema}.""PaymentVouchers"" v
            SET ""BankPartyId"" = m.""NewPartyId""
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE v.""BankLedgerAccountId"" = m.""OldLedgerAccountId""
              AND v.""BankPartyId"" IS NULL;

            UPDATE {txSchema}.""PaymentVouchers"" v
            SET ""ShortExcessPartyId"" = m.""NewPartyId""
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE v.""ShortExcessLedgerAccountId"" = m.""OldLedgerAccountId""
              AND v.""ShortExcessPartyId"" IS NULL;

            UPDATE {txSchema}.""PaymentVouchers"" v
            SET ""PartyId"" = m.""NewPartyId"", ""PartySideLedgerAccountId"" = NULL
            FROM {masterSchema}.""_LedgerAccountMergeMap"" m
            WHERE v.""PartySideLedgerAccountId"" = m.""OldLedgerAccountId""
              AND v.""PartySideLedgerAccountId"" IS NOT NULL;
        END IF;
    END IF;
END $$;");
    }
}
