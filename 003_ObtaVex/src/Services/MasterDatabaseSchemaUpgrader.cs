/*
 * Brings the PostgreSQL "master" schema up to the layout the application expects by running
 * idempotent DDL and data fixes through EF Core raw SQL. EnsureUpToDate is the single entry point:
 * it runs a few private column helpers and other upgraders, one large batch of CREATE/ALTER
 * statements, then more private helpers and upgraders in a fixed order. Two static fields, shared
 * by every caller in the process, remember which version was last fully applied and to which
 * connection string. Later steps rely on tables and columns created by earlier ones, so the order
 * of calls inside EnsureUpToDate matters.
 */
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>
/// Static holder with no instance state; the only state is the pair of static fields at the bottom,
/// so every context in the process shares the "already applied" marker.
/// </summary>
public static class MasterDatabaseSchemaUpgrader
{
    /// <summary>
    /// Runs the whole upgrade chain against the database behind the given context, or returns at
    /// once when this process has already finished the same version for the same connection string.
    /// </summary>
    public static void EnsureUpToDate(Data.MasterDbContext context)
    {
        // Compared with _appliedVersionInSession; raising this number makes the chain run again in
        // each process even for a database that was already upgraded under the old number.
        const int version = 26;
        // The version and the database are held in static fields, so once the whole chain has
        // finished it runs again in this process only for another database. If any step throws,
        // the fields are not set and the next call repeats every step. That is why each statement
        // must tolerate an existing object, using IF NOT EXISTS or a guard.
        var databaseKey = context.Database.GetConnectionString();
        // Both values must match to skip. The key is the raw connection string compared ordinally,
        // so two strings that differ only in formatting count as different databases and the chain
        // runs again.
        if (_appliedVersionInSession == version && _appliedDatabaseInSession == databaseKey)
            return;

        // Both helpers only add Parties columns with ADD COLUMN IF NOT EXISTS, so calling them on
        // an already upgraded database changes nothing.
        EnsureCustomerAppColumns(context);
        EnsureAccountRateColumns(context);
        LedgerAccountMergeUpgrader.EnsureMerged(context);
        // A C# constant inserted by string interpolation into every statement below, not a SQL
        // parameter; renaming the schema means changing it here and in each private helper.
        var schema = "master";

        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""ChequeBooks"" (
    ""Id"" serial PRIMARY KEY,
    ""OurBankLedgerId"" integer NOT NULL,
    ""Prefix"" character varying(20) NOT NULL DEFAULT '',
    ""FirstNumber"" bigint NOT NULL,
    ""LastNumber"" bigint NOT NULL,
    ""NumberWidth"" integer NOT NULL DEFAULT 6,
    ""IsClosed"" boolean NOT NULL DEFAULT false,
    ""Remark"" character varying(200),
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    CONSTRAINT ""CK_ChequeBooks_Range"" CHECK (""FirstNumber"" > 0 AND ""LastNumber"" >= ""FirstNumber""),
    CONSTRAINT ""CK_ChequeBooks_Width"" CHECK (""NumberWidth"" BETWEEN 1 AND 18)
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ChequeBooks_OurBankLedgerId_Prefix_FirstNumber_LastNumber""
    ON {schema}.""ChequeBooks"" (""OurBankLedgerId"", ""Prefix"", ""FirstNumber"", ""LastNumber"");

ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CreditDays"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CreditLimit"" numeric NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""OutstandingControl"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""TelegramChatId"" character varying(50) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""TelegramUsername"" character varying(80) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""WhatsAppOptIn"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""WhatsAppOptInUtc"" timestamp without time zone NULL;

ALTER TABLE {schema}.""MainCompanies""
    ADD COLUMN IF NOT EXISTS ""Email"" character varying(200) NULL;

ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""Cycle"" integer NOT NULL DEFAULT 1;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""StatementFrequency"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""WeeklyCollectionDay"" integer NULL;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""WhatsAppOptIn"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""WhatsAppOptInUtc"" timestamp without time zone NULL;

CREATE TABLE IF NOT EXISTS {schema}.""LevyTypes"" (
    ""Id"" serial PRIMARY KEY,
    ""Code"" character varying(20) NOT NULL,
    ""Name"" character varying(100) NOT NULL,
    ""AppliesTo"" integer NOT NULL DEFAULT 2,
    ""Effect"" integer NOT NULL DEFAULT 0,
    ""Sign"" integer NOT NULL DEFAULT 0,
    ""CalculationMode"" integer NOT NULL DEFAULT 0,
    ""GstApplicable"" boolean NOT NULL DEFAULT false,
    ""DefaultGstRate"" numeric(5,2) NOT NULL DEFAULT 0,
    ""DefaultRate"" numeric(8,4) NOT NULL DEFAULT 0,
    ""PartyId"" integer NULL,
    ""DisplayOrder"" integer NOT NULL DEFAULT 0,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""ShowOnEntryByDefault"" boolean NOT NULL DEFAULT false
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_LevyTypes_Code""
    ON {schema}.""LevyTypes"" (""Code"");

ALTER TABLE {schema}.""MainCompanies""
    ALTER COLUMN ""Email"" TYPE character varying(500);
ALTER TABLE {schema}.""Parties""
    ALTER COLUMN ""Email"" TYPE character varying(500);
ALTER TABLE {schema}.""Salesmen""
    ALTER COLUMN ""Email"" TYPE character varying(500);
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""LegacyCode"" character varying(50) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""Mobile"" character varying(20) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""Phone1"" character varying(20) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""Phone2"" character varying(20) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""DrugLicenseNumber2"" character varying(30) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""FssaiNumber"" character varying(30) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""ContactPerson"" character varying(100) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""Remark"" character varying(500) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""DeliveryManId"" integer NULL;
ALTER TABLE {schema}.""Salesmen""
    ADD COLUMN IF NOT EXISTS ""LegacyCode"" character varying(50) NULL;
ALTER TABLE {schema}.""Salesmen""
    ADD COLUMN IF NOT EXISTS ""Mobile"" character varying(20) NULL;
ALTER TABLE {schema}.""MainCompanies""
    ADD COLUMN IF NOT EXISTS ""LegacyCode"" character varying(50) NULL;
ALTER TABLE {schema}.""MainCompanies""
    ADD COLUMN IF NOT EXISTS ""Phone"" character varying(20) NULL;
ALTER TABLE {schema}.""MainCompanies""
    ADD COLUMN IF NOT EXISTS ""Mobile"" character varying(20) NULL;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""LegacyCode"" character varying(50) NULL;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""Phone"" character varying(20) NULL;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""Mobile"" character varying(20) NULL;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""Rack"" character varying(50) NULL;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""Shelf"" character varying(50) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""DisplayOrder"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""AreaDisplayOrder"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""RouteDisplayOrder"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CityDisplayOrder"" integer NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS {schema}.""DeliveryMen"" (
    ""Id"" serial PRIMARY KEY,
    ""Code"" character varying(50) NOT NULL,
    ""LegacyCode"" character varying(50) NULL,
    ""Name"" character varying(200) NOT NULL,
    ""Mobile"" character varying(20) NULL,
    ""Phone"" character varying(20) NULL,
    ""Email"" character varying(500) NULL,
    ""Address"" character varying(500) NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_DeliveryMen_Code""
    ON {schema}.""DeliveryMen"" (""Code"");

CREATE TABLE IF NOT EXISTS {schema}.""DrugSchedules"" (
    ""Id"" serial PRIMARY KEY,
    ""Code"" character varying(50) NOT NULL,
    ""LegacyCode"" character varying(50) NULL,
    ""Name"" character varying(200) NOT NULL,
    ""WarningMessage"" character varying(500) NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_DrugSchedules_Code""
    ON {schema}.""DrugSchedules"" (""Code"");

CREATE TABLE IF NOT EXISTS {schema}.""RetailPatients"" (
    ""Id"" serial PRIMARY KEY,
    ""Code"" character varying(50) NOT NULL,
    ""Name"" character varying(150) NOT NULL,
    ""Mobile"" character varying(20) NULL,
    ""Email"" character varying(200) NULL,
    ""PlaceOrAddress"" character varying(300) NULL,
    ""DefaultDoctorId"" integer NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_RetailPatients_Code""
    ON {schema}.""RetailPatients"" (""Code"");
CREATE INDEX IF NOT EXISTS ""IX_RetailPatients_Mobile""
    ON {schema}.""RetailPatients"" (""Mobile"");
CREATE INDEX IF NOT EXISTS ""IX_RetailPatients_Name""
    ON {schema}.""RetailPatients"" (""Name"");

CREATE TABLE IF NOT EXISTS {schema}.""RetailDoctors"" (
    ""Id"" serial PRIMARY KEY,
    ""Code"" character varying(50) NOT NULL,
    ""Name"" character varying(150) NOT NULL,
    ""Mobile"" character varying(20) NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_RetailDoctors_Code""
    ON {schema}.""RetailDoctors"" (""Code"");
CREATE INDEX IF NOT EXISTS ""IX_RetailDoctors_Name""
    ON {schema}.""RetailDoctors"" (""Name"");

ALTER TABLE {schema}.""RetailPatients""
    ADD COLUMN IF NOT EXISTS ""DefaultDoctorId"" integer NULL;
ALTER TABLE {schema}.""RetailPatients""
    ADD COLUMN IF NOT EXISTS ""Email"" character varying(200) NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_RetailPatients_Code_Lower""
    ON {schema}.""RetailPatients"" (LOWER(""Code""));
CREATE INDEX IF NOT EXISTS ""IX_RetailPatients_DefaultDoctorId""
    ON {schema}.""RetailPatients"" (""DefaultDoctorId"");
DO $retail_patient_doctor_fk$
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM pg_constraint
        WHERE conname = 'FK_RetailPatients_RetailDoctors_DefaultDoctorId') THEN
        ALTER TABLE {schema}.""RetailPatients""
            ADD CONSTRAINT ""FK_RetailPatients_RetailDoctors_DefaultDoctorId""
            FOREIGN KEY (""DefaultDoctorId"") REFERENCES {schema}.""RetailDoctors"" (""Id"")
            ON DELETE SET NULL;
    END IF;
END $retail_patient_doctor_fk$;

ALTER TABLE {schema}.""Products""
    ADD COLUMN IF NOT EXISTS ""NoDiscount"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""Products""
    ADD COLUMN IF NOT EXISTS ""Remark"" character varying(500) NULL;
ALTER TABLE {schema}.""Products""
    ADD COLUMN IF NOT EXISTS ""DrugScheduleId"" integer NULL;
ALTER TABLE {schema}.""Products""
    ADD COLUMN IF NOT EXISTS ""Barcode"" character varying(50) NULL;

CREATE TABLE IF NOT EXISTS {schema}.""CompanyDivisionSuppliers"" (
    ""Id"" serial PRIMARY KEY,
    ""CompanyDivisionId"" integer NOT NULL,
    ""PartyId"" integer NOT NULL,
    ""IsPrimary"" boolean NOT NULL DEFAULT false,
    ""DisplayOrder"" integer NOT NULL DEFAULT 0,
    ""IsActive"" boolean NOT NULL DEFAULT true
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CompanyDivisionSuppliers_Division_Party""
    ON {schema}.""CompanyDivisionSuppliers"" (""CompanyDivisionId"", ""PartyId"");
CREATE INDEX IF NOT EXISTS ""IX_CompanyDivisionSuppliers_PartyId""
    ON {schema}.""CompanyDivisionSuppliers"" (""PartyId"");

ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""LegacyCode"" character varying(50) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""AddressLine1"" character varying(200) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""AddressLine2"" character varying(200) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""AddressLine3"" character varying(200) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""CityId"" integer NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""Pin"" character varying(10) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""StateId"" integer NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""Mobile"" character varying(20) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""Phone2"" character varying(20) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""Email"" character varying(100) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""GSTNo"" character varying(15) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""PAN"" character varying(10) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""DLNo1"" character varying(30) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""DLNo2"" character varying(30) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""FSSAINo"" character varying(30) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""MSMENo"" character varying(30) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""RegistrationNo"" character varying(50) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""BankName"" character varying(100) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""BankAccountNo"" character varying(30) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""BankIFSC"" character varying(20) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""BankBranch"" character varying(100) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""LogoPath"" character varying(500) NULL;
ALTER TABLE {schema}.""MainFirms""
    ADD COLUMN IF NOT EXISTS ""GstStatus"" integer NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""MainFirms""
    ALTER COLUMN ""Mobile"" TYPE character varying(50);
ALTER TABLE {schema}.""MainFirms""
    ALTER COLUMN ""Phone2"" TYPE character varying(50);

ALTER TABLE {schema}.""LedgerAccountGroups""
    ADD COLUMN IF NOT EXISTS ""PrintMode"" integer NOT NULL DEFAULT 0;

-- Remap known Trading A/c system groups from P&L (2) to TradingAccount (3).
UPDATE {schema}.""LedgerAccountGroups""
   SET ""FinancialStatement"" = 3
 WHERE ""Code"" IN ('1200', '1300', '2700', '2800', '3000')
   AND ""FinancialStatement"" = 2;");
        // A separate command whose single guarded ADD COLUMN makes it repeatable on its own.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""States""
    ADD COLUMN IF NOT EXISTS ""IsUnionTerritory"" boolean NOT NULL DEFAULT false;");

        // Runs after both batches above, so the Parties columns they add are present by the time
        // it executes.
        PartyLedgerGroupBackfillUpgrader.EnsurePartyGroups(context);

        LegacyCodeSchemaUpgrader.EnsureMasterColumns(context);
        UserAuthSchemaUpgrader.EnsureUpToDate(context);
        PurchaseImportSchemaUpgrader.EnsureMasterUpToDate(context);
        NumericPrecisionSchemaUpgrader.EnsureMasterUpToDate(context);
        // The private helpers below each issue one raw command. EnsurePartyProductSaleRates
        // declares foreign keys to Parties and Products, and EnsureDrugDepartmentMarks joins
        // DrugSchedules through Products.DrugScheduleId from the main batch, so neither may be
        // moved above the main batch.
        EnsureEmployeeTables(context);
        EnsureNocCertificateTable(context);
        EnsureDeliveryUsageTable(context);
        EnsurePartyProductSaleRates(context);
        EnsureDrugDepartmentMarks(context);
        // These two are the last steps before the marker is recorded; an exception from either
        // leaves the fields unchanged, so the next call repeats every step.
        DatabasePerformanceUpgrader.EnsureMasterIndexes(context);
        DatabaseIndexMaintenanceService.NotifySchemaUpgradeIfNeeded(context);
        // Reached only when every step above returned normally. The version is stored on the next
        // line, after the database key.
        _appliedDatabaseInSession = databaseKey;
        _appliedVersionInSession = version;
    }

    /// <summary>
    /// Creates the employee and salary revision tables. Employees.Code is unique, and SalesmanId is
    /// indexed but has no foreign key. Each revision points to an employee with ON DELETE CASCADE,
    /// so deleting an employee removes all of that employee's revisions. The unique (EmployeeId,
    /// EffectiveFrom) index allows one revision per employee per timestamp: two rows for employee 7
    /// effective on the same date and time are rejected, while a different timestamp is accepted.
    /// </summary>
    private static void EnsureEmployeeTables(Data.MasterDbContext context)
    {
        var schema = "master";
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""Employees"" (
    ""Id"" serial PRIMARY KEY,
    ""Code"" character varying(50) NOT NULL,
    ""Name"" character varying(200) NOT NULL,
    ""Designation"" character varying(100) NULL,
    ""Phone"" character varying(20) NULL,
    ""JoinDate"" timestamp without time zone NOT NULL,
    ""LeftDate"" timestamp without time zone NULL,
    ""BankName"" character varying(100) NULL,
    ""BankAccountNo"" character varying(30) NULL,
    ""BankIfsc"" character varying(20) NULL,
    ""SalesmanId"" integer NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Employees_Code""
    ON {schema}.""Employees"" (""Code"");
CREATE INDEX IF NOT EXISTS ""IX_Employees_SalesmanId""
    ON {schema}.""Employees"" (""SalesmanId"");

CREATE TABLE IF NOT EXISTS {schema}.""EmployeeSalaryRevisions"" (
    ""Id"" serial PRIMARY KEY,
    ""EmployeeId"" integer NOT NULL,
    ""EffectiveFrom"" timestamp without time zone NOT NULL,
    ""Basic"" numeric(18,2) NOT NULL DEFAULT 0,
    ""Allowances"" numeric(18,2) NOT NULL DEFAULT 0,
    ""FixedDeductions"" numeric(18,2) NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_EmployeeSalaryRevisions_Employees""
        FOREIGN KEY (""EmployeeId"")
        REFERENCES {schema}.""Employees"" (""Id"")
        ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_EmployeeSalaryRevisions_Employee_Effective""
    ON {schema}.""EmployeeSalaryRevisions"" (""EmployeeId"", ""EffectiveFrom"");");
    }

    /// <summary>
    /// Creates the certificate table with a unique DocNo, so inserting a second row with an
    /// existing number fails, and a non-unique index on DocDate. DivisionName and FirmName are
    /// stored as plain text next to CompanyDivisionId, which has no foreign key, so the stored
    /// names are not tied to the division row by any constraint.
    /// </summary>
    private static void EnsureNocCertificateTable(Data.MasterDbContext context)
    {
        var schema = "master";
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""NocCertificates"" (
    ""Id"" serial PRIMARY KEY,
    ""DocNo"" character varying(30) NOT NULL,
    ""DocDate"" timestamp without time zone NOT NULL,
    ""MrName"" character varying(200) NOT NULL,
    ""UseFemininePronouns"" boolean NOT NULL DEFAULT false,
    ""CompanyDivisionId"" integer NOT NULL,
    ""DivisionName"" character varying(200) NOT NULL,
    ""FirmName"" character varying(200) NOT NULL,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_NocCertificates_DocNo""
    ON {schema}.""NocCertificates"" (""DocNo"");
CREATE INDEX IF NOT EXISTS ""IX_NocCertificates_DocDate""
    ON {schema}.""NocCertificates"" (""DocDate"");");
    }

    /// <summary>
    /// Creates the per-party, per-product rate table; the unique (PartyId, ProductId) index allows
    /// one row per pair, and both foreign keys cascade, so deleting a party or a product removes
    /// its rate rows.
    /// </summary>
    private static void EnsurePartyProductSaleRates(Data.MasterDbContext context)
    {
        var schema = "master";
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""PartyProductSaleRates"" (
    ""Id"" serial PRIMARY KEY,
    ""PartyId"" integer NOT NULL,
    ""ProductId"" integer NOT NULL,
    ""SaleRate"" numeric(18,3) NOT NULL,
    ""ModifiedDate"" timestamp without time zone NULL,
    CONSTRAINT ""FK_PartyProductSaleRates_Parties""
        FOREIGN KEY (""PartyId"")
        REFERENCES {schema}.""Parties"" (""Id"")
        ON DELETE CASCADE,
    CONSTRAINT ""FK_PartyProductSaleRates_Products""
        FOREIGN KEY (""ProductId"")
        REFERENCES {schema}.""Products"" (""Id"")
        ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PartyProductSaleRates_PartyId_ProductId""
    ON {schema}.""PartyProductSaleRates"" (""PartyId"", ""ProductId"");

ALTER TABLE {schema}.""PartyProductSaleRates""
    ADD COLUMN IF NOT EXISTS ""Ptr"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""SaleRate2"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""SaleRate3"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""SaleRate4"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Mrp"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""PurchaseRate"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Epr"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Npr"" numeric(18,3) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""HasDiscount"" boolean NOT NULL DEFAULT false;

ALTER TABLE {schema}.""Products""
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""CompanyDivisions""
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""MainCompanies""
    ADD COLUMN IF NOT EXISTS ""Discount1"" numeric(18,2) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Discount2"" numeric(18,2) NOT NULL DEFAULT 0;");
    }

    // Party depreciation rate and partner capital share.
    private static void EnsureAccountRateColumns(Data.MasterDbContext context)
    {
        var schema = "master";
        // numeric(18,4) keeps four decimal places, so 12.5 is stored as 12.5000. NOT NULL DEFAULT
        // 0 fills existing parties with 0 when the column is added.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""DepreciationRate"" numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CapitalSharePercent"" numeric(18,4) NOT NULL DEFAULT 0;");
    }
    /// <summary>
    /// Adds the customer app columns to Parties. The enabled flag defaults to false, so existing
    /// parties start with the app off; the hash and salt stay NULL until something writes them.
    /// </summary>
    private static void EnsureCustomerAppColumns(Data.MasterDbContext context)
    {
        var schema = "master";
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CustomerAppEnabled"" boolean NOT NULL DEFAULT false;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CustomerAppPinHash"" character varying(100) NULL;
ALTER TABLE {schema}.""Parties""
    ADD COLUMN IF NOT EXISTS ""CustomerAppPinSalt"" character varying(100) NULL;");
    }

    /// <summary>
    /// Adds TbDrug, then sets drug flags from the text "Code Name" of each product's schedule,
    /// upper-cased and with NULL treated as empty. Products without a DrugScheduleId are never
    /// touched by the joins.
    /// </summary>
    private static void EnsureDrugDepartmentMarks(Data.MasterDbContext context)
    {
        var schema = "master";
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {schema}.""Products""
    ADD COLUMN IF NOT EXISTS ""TbDrug"" boolean NOT NULL DEFAULT false;

UPDATE {schema}.""Products"" p
   SET ""TbDrug"" = TRUE
  FROM {schema}.""DrugSchedules"" sch
 WHERE p.""DrugScheduleId"" = sch.""Id""
   AND (
        upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) ~ '(^|[^A-Z0-9])TB([^A-Z0-9]|$)'
        OR upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%TUBERCUL%'
   );

UPDATE {schema}.""Products"" p
   SET ""Narcotic"" = TRUE
  FROM {schema}.""DrugSchedules"" sch
 WHERE p.""DrugScheduleId"" = sch.""Id""
   AND p.""Narcotic"" = FALSE
   AND (
        upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%NRX%'
        OR upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%NARCOTIC%'
        OR upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%NDPS%'
   );

UPDATE {schema}.""Products"" p
   SET ""ScheduleX"" = FALSE
  FROM {schema}.""DrugSchedules"" sch
 WHERE p.""DrugScheduleId"" = sch.""Id""
   AND p.""ScheduleX"" = TRUE
   AND (
        upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%NRX%'
        OR upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%NARCOTIC%'
        OR upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) LIKE '%NDPS%'
   )
   AND upper(coalesce(sch.""Code"", '') || ' ' || coalesce(sch.""Name"", '')) !~ '(^|[^A-Z0-9])X([^A-Z0-9]|$)';");
    }

    // Capacity tracker for basic delivery send counters.
    private static void EnsureDeliveryUsageTable(Data.MasterDbContext context)
    {
        var schema = "master";
        // MonthStart is the primary key, so there is one row per date value. The four counters
        // start at 0 and UpdatedAt is filled by NOW() on insert.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""DeliveryUsageMonths"" (
    ""MonthStart"" date PRIMARY KEY,
    ""WhatsAppCount"" integer NOT NULL DEFAULT 0,
    ""EmailCount"" integer NOT NULL DEFAULT 0,
    ""EInvoiceCount"" integer NOT NULL DEFAULT 0,
    ""EWayBillCount"" integer NOT NULL DEFAULT 0,
    ""UpdatedAt"" timestamp without time zone NOT NULL DEFAULT NOW()
);");
    }

    /// <summary>
    /// -1 never equals the version constant, so the first call in a process always runs the full
    /// chain.
    /// </summary>
    private static int _appliedVersionInSession = -1;

    /// <summary>
    /// Holds the connection string of the single database last upgraded in full and stays null
    /// until then. Only one database is remembered, so alternating calls for databases A, B, A run
    /// the full chain on every call.
    /// </summary>
    private static string? _appliedDatabaseInSession;
}
