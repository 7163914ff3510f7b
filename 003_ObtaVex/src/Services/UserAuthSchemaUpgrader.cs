/*
 * Creates or repairs the user-auth tables in the "master" schema of one PostgreSQL database, using
 * raw SQL sent through the context passed in. The order of steps follows the foreign keys. Roles
 * come first, then users, then the tables that reference users: mobile territories, permissions,
 * sessions and the two 2FA tables. Menu visibility, licensing and the activity log depend on
 * nothing. The role rows are inserted only if missing and then overwritten with fixed values, so
 * every run resets the standard roles' flags. No state is kept between calls; each call sends its
 * statements again in the same order.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// Light, idempotent, per-database schema step that creates/repairs the roles, users, sessions, 2FA,
/// permissions, menu-visibility, licensing and activity-log tables inside the "master" schema.
/// Every statement uses IF NOT EXISTS / ON CONFLICT, so it can run again safely on a database that
/// already has these objects.
/// </summary>
public static class UserAuthSchemaUpgrader
{
    /// <summary>
    /// Makes one database's user-auth objects match the current model. The MasterDbContext passed in is the
    /// one pointed at the database under repair, so its Database.ExecuteSqlRaw commands run against THAT
    /// database while referencing the "master" schema by name.
    /// </summary>
    public static void EnsureUpToDate(MasterDbContext context)
    {
        // The schema name is pasted into the SQL text unquoted, so PostgreSQL folds it to lower
        // case, while each table and column name is double-quoted to keep its mixed case. Any
        // value placed here must be a plain identifier, because it is not escaped.
        var master = "master";   // schema that holds the user-auth tables

        // ── Schema (idempotent; safe on a DB that already has these tables) ────────────
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""UserRoles"" (
    ""Id"" integer PRIMARY KEY,
    ""RoleName"" character varying(50) NOT NULL,
    ""Description"" character varying(255) NULL,
    ""CanManageUsers"" boolean NOT NULL DEFAULT false,
    ""CanManageSettings"" boolean NOT NULL DEFAULT false,
    ""CanCreateTransactions"" boolean NOT NULL DEFAULT true,
    ""CanViewReports"" boolean NOT NULL DEFAULT true,
    ""CanManageLicensing"" boolean NOT NULL DEFAULT false,
    ""SortOrder"" integer NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_UserRoles_RoleName""
    ON {master}.""UserRoles"" (""RoleName"");");

        // Extra capability flags added after the first release — CREATE TABLE IF NOT EXISTS
        // cannot add columns to a table that already exists, so each is its own ALTER (Postgres
        // 9.6+ accepts IF NOT EXISTS). Seeded defaults below keep the existing roles working.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {master}.""UserRoles""
    ADD COLUMN IF NOT EXISTS ""CanEditTransactions"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""UserRoles""
    ADD COLUMN IF NOT EXISTS ""CanEditMasters"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""UserRoles""
    ADD COLUMN IF NOT EXISTS ""CanDeleteTransactions"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""UserRoles""
    ADD COLUMN IF NOT EXISTS ""CanManageBackup"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""UserRoles""
    ADD COLUMN IF NOT EXISTS ""CanRunYearEnd"" boolean NOT NULL DEFAULT false;");

        // Seeding has to come after the ALTERs above, because the INSERT names columns such as
        // "CanEditTransactions" and "CanRunYearEnd". On a roles table from before those columns
        // existed, the insert would fail if they had not been added first.
        SeedDefaultRoles(context, master);
        // Seeding skips rows whose Id already exists, so this step is what brings existing rows
        // into line. For example, an old Manager row (Id 2) gets "CanDeleteTransactions" added as
        // false by the ALTER. The seed then leaves that row alone on conflict, and this sync sets
        // the flag to true.
        SyncRoleCapabilities(context, master);

        // "RoleId" has a foreign key with no ON DELETE clause, so PostgreSQL refuses to delete a
        // role that any user still holds. Username uniqueness comes from the unique index, which
        // is case-sensitive, so "Admin" and "admin" can both exist.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""AppUsers"" (
    ""Id"" serial PRIMARY KEY,
    ""Username"" character varying(50) NOT NULL,
    ""PasswordHash"" text NOT NULL,
    ""PasswordSalt"" text NOT NULL,
    ""Email"" character varying(100) NULL,
    ""FullName"" character varying(100) NOT NULL,
    ""RoleId"" integer NOT NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""LastLogin"" timestamp without time zone NULL,
    ""FailedLoginAttempts"" integer NOT NULL DEFAULT 0,
    ""LockedUntil"" timestamp without time zone NULL,
    ""CreatedBy"" integer NULL,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedBy"" integer NULL,
    ""ModifiedDate"" timestamp without time zone NULL,
    CONSTRAINT ""FK_AppUsers_Role"" FOREIGN KEY (""RoleId"")
        REFERENCES {master}.""UserRoles"" (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_AppUsers_Username""
    ON {master}.""AppUsers"" (""Username"");");

        // Mobile-data section — the mobile app's permissions, carried by the user account.
        context.Database.ExecuteSqlRaw($@"ALTER TABLE {master}.""AppUsers""
    ADD COLUMN IF NOT EXISTS ""IsMobileUser"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""AppUsers""
    ADD COLUMN IF NOT EXISTS ""MobileAllowAllParties"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""AppUsers""
    ADD COLUMN IF NOT EXISTS ""MobileShowRate"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""AppUsers""
    ADD COLUMN IF NOT EXISTS ""MobileShowMrp"" boolean NOT NULL DEFAULT false;
ALTER TABLE {master}.""AppUsers""
    ADD COLUMN IF NOT EXISTS ""MobileEnableBatchSelection"" boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS {master}.""MobileUserTerritories"" (
    ""Id"" serial PRIMARY KEY,
    ""UserId"" integer NOT NULL,
    ""TerritoryType"" integer NOT NULL,
    ""LocalTerritoryId"" integer NOT NULL,
    CONSTRAINT ""FK_MobileUserTerritories_AppUsers_UserId""
        FOREIGN KEY (""UserId"") REFERENCES {master}.""AppUsers"" (""Id"") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MobileUserTerritories_UserId_TerritoryType_LocalTerritoryId""
    ON {master}.""MobileUserTerritories"" (""UserId"", ""TerritoryType"", ""LocalTerritoryId"");");

        // Each permission code is stored per user, and the unique index on (UserId,
        // PermissionCode) allows at most one row per pair. A second save of the same code must
        // therefore update the row, not insert a new one. Rows are removed together with their
        // user by the cascade.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""UserPermissions"" (
    ""Id"" serial PRIMARY KEY,
    ""UserId"" integer NOT NULL,
    ""PermissionCode"" character varying(100) NOT NULL,
    ""Allowed"" boolean NOT NULL DEFAULT true,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    CONSTRAINT ""FK_UserPermissions_User"" FOREIGN KEY (""UserId"")
        REFERENCES {master}.""AppUsers"" (""Id"") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_UserPermissions_User_Code""
    ON {master}.""UserPermissions"" (""UserId"", ""PermissionCode"");");

        // These settings are global rather than tied to a user. Each menu item is identified by
        // its unique "MenuKey" (up to 500 characters). The editor is stored only as a username
        // string, with no foreign key, so the value stays after that user is deleted.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""MenuVisibilitySettings"" (
    ""Id"" serial PRIMARY KEY,
    ""MenuKey"" character varying(500) NOT NULL,
    ""DisplayPath"" character varying(500) NOT NULL,
    ""IsHidden"" boolean NOT NULL DEFAULT false,
    ""ModifiedByUsername"" character varying(50) NULL,
    ""ModifiedDate"" timestamp without time zone NOT NULL DEFAULT NOW()
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MenuVisibilitySettings_MenuKey""
    ON {master}.""MenuVisibilitySettings"" (""MenuKey"");");

        // Sessions reference users without a cascade, so a user who still has session rows cannot
        // be deleted until those rows are removed. The token is unique across all sessions. The
        // separate indexes on "UserId" and "IsActive" serve lookups by user and by active state.
        // "IPAddress" is 45 characters wide, enough for the longest textual IPv6 form.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""UserSessions"" (
    ""Id"" serial PRIMARY KEY,
    ""UserId"" integer NOT NULL,
    ""SessionToken"" character varying(255) NOT NULL,
    ""MachineName"" character varying(100) NULL,
    ""MachineId"" character varying(64) NULL,
    ""IPAddress"" character varying(45) NULL,
    ""LoginTime"" timestamp without time zone NOT NULL,
    ""LogoutTime"" timestamp without time zone NULL,
    ""LastActivity"" timestamp without time zone NOT NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""SessionType"" character varying(20) NOT NULL DEFAULT 'Interactive',
    CONSTRAINT ""FK_UserSessions_User"" FOREIGN KEY (""UserId"")
        REFERENCES {master}.""AppUsers"" (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_UserSessions_SessionToken""
    ON {master}.""UserSessions"" (""SessionToken"");
CREATE INDEX IF NOT EXISTS ""IX_UserSessions_UserId""
    ON {master}.""UserSessions"" (""UserId"");
CREATE INDEX IF NOT EXISTS ""IX_UserSessions_IsActive""
    ON {master}.""UserSessions"" (""IsActive"");");

        // "UserId" is the primary key here, so each user has at most one 2FA settings row. The row
        // is deleted with the user through the cascade.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""User2FASettings"" (
    ""UserId"" integer PRIMARY KEY,
    ""IsEnabled"" boolean NOT NULL DEFAULT false,
    ""Email2FAEnabled"" boolean NOT NULL DEFAULT true,
    ""TOTP2FAEnabled"" boolean NOT NULL DEFAULT false,
    ""SecretKey2FA"" text NULL,
    ""RecoveryCodes"" text NULL,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedDate"" timestamp without time zone NULL,
    CONSTRAINT ""FK_User2FASettings_User"" FOREIGN KEY (""UserId"")
        REFERENCES {master}.""AppUsers"" (""Id"") ON DELETE CASCADE
);");

        // A pending 2FA challenge. "OneTimePassword" is limited to six characters, and a longer
        // code is rejected by the column. Unlike the 2FA settings, these rows do not cascade, so
        // they also block deleting their user. "SessionToken" has no unique index here, unlike in
        // "UserSessions".
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""User2FASessions"" (
    ""Id"" serial PRIMARY KEY,
    ""UserId"" integer NOT NULL,
    ""SessionToken"" character varying(255) NOT NULL,
    ""OneTimePassword"" character varying(6) NOT NULL,
    ""CreatedTime"" timestamp without time zone NOT NULL,
    ""ExpiresTime"" timestamp without time zone NOT NULL,
    ""IsUsed"" boolean NOT NULL DEFAULT false,
    ""AttemptCount"" integer NOT NULL DEFAULT 0,
    CONSTRAINT ""FK_User2FASessions_User"" FOREIGN KEY (""UserId"")
        REFERENCES {master}.""AppUsers"" (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_User2FASessions_UserId""
    ON {master}.""User2FASessions"" (""UserId"");");

        // The default Id of 1 together with the CHECK on Id = 1 allows only one license row. A
        // second insert fails on the primary key or on the check. "ExpiresOn" defaults to the
        // insert date plus 14 days, since date + integer adds days in PostgreSQL. A row created
        // without an explicit date therefore starts as a 14-day trial ("IsTrial" defaults to
        // true). The trailing ALTERs add columns missing from older tables. The "LicenseKey" type
        // change has no IF clause and runs again on every call.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""LicenseSettings"" (
    ""Id"" integer PRIMARY KEY DEFAULT 1,
    ""Edition"" character varying(50) NOT NULL DEFAULT 'Standard',
    ""MaxUsers"" integer NOT NULL DEFAULT 1,
    ""MaxConcurrentUsers"" integer NOT NULL DEFAULT 1,
    ""ClientName"" character varying(100) NULL,
    ""ClientCode"" character varying(50) NULL,
    ""MachineId"" character varying(64) NULL,
    ""LicenseKey"" character varying(4000) NULL,
    ""WhatsAppEnabled"" boolean NOT NULL DEFAULT false,
    ""IssueDate"" date NOT NULL DEFAULT CURRENT_DATE,
    ""ExpiresOn"" date NOT NULL DEFAULT (CURRENT_DATE + 14),
    ""RenewalDate"" date NULL,
    ""RenewalCode"" character varying(100) NULL,
    ""IsTrial"" boolean NOT NULL DEFAULT true,
    ""TrialExtensions"" integer NOT NULL DEFAULT 0,
    ""GracePeriodEnd"" date NULL,
    ""GraceExtensions"" integer NOT NULL DEFAULT 0,
    ""LastValidatedOnline"" timestamp without time zone NULL,
    ""IsOnlineActivation"" boolean NOT NULL DEFAULT false,
    ""CreatedBy"" character varying(50) NULL,
    ""CreatedDate"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""ModifiedBy"" character varying(50) NULL,
    ""ModifiedDate"" timestamp without time zone NULL,
    CONSTRAINT ""CK_LicenseSettings_Id"" CHECK (""Id"" = 1)
);
ALTER TABLE {master}.""LicenseSettings"" ADD COLUMN IF NOT EXISTS ""ClientCode"" character varying(50) NULL;
ALTER TABLE {master}.""LicenseSettings"" ALTER COLUMN ""LicenseKey"" TYPE character varying(4000);
ALTER TABLE {master}.""LicenseSettings"" ADD COLUMN IF NOT EXISTS ""WhatsAppEnabled"" boolean NOT NULL DEFAULT false;");

        // User activity audit — who logged in/out and what they saved, by machine.
        context.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {master}.""UserActivityLogs"" (
    ""Id"" bigserial PRIMARY KEY,
    ""OccurredAt"" timestamp without time zone NOT NULL DEFAULT NOW(),
    ""UserId"" integer NULL,
    ""Username"" character varying(50) NOT NULL,
    ""Action"" character varying(30) NOT NULL,
    ""EntityType"" character varying(80) NULL,
    ""EntityId"" integer NULL,
    ""DocumentNo"" character varying(50) NULL,
    ""Description"" character varying(500) NULL,
    ""FinancialYearId"" integer NULL,
    ""FinancialYearName"" character varying(80) NULL,
    ""MachineName"" character varying(100) NULL
);
CREATE INDEX IF NOT EXISTS ""IX_UserActivityLogs_OccurredAt""
    ON {master}.""UserActivityLogs"" (""OccurredAt"" DESC);
CREATE INDEX IF NOT EXISTS ""IX_UserActivityLogs_UserId_OccurredAt""
    ON {master}.""UserActivityLogs"" (""UserId"", ""OccurredAt"" DESC);");
    }

    // ── Seeding (idempotent upserts) ──────────────────────────────────────────────────────────

    private static void SeedDefaultRoles(MasterDbContext context, string master)
    {
        // All six standard roles are sent in one statement with fixed Ids 0 to 5 (the column is a
        // plain integer key, not serial), so they are inserted together or not at all. The
        // conflict target is only "Id". An existing row with the same Id is kept as it is, even if
        // renamed. However, a name already held under a different Id hits the unique "RoleName"
        // index and makes the whole statement fail. The value order follows the column list, not
        // the table order. For example, Admin's sixth flag is "CanManageLicensing" = false.
        context.Database.ExecuteSqlRaw($@"INSERT INTO {master}.""UserRoles""
    (""Id"", ""RoleName"", ""Description"", ""CanManageUsers"", ""CanManageSettings"",
     ""CanCreateTransactions"", ""CanEditTransactions"", ""CanViewReports"", ""CanManageLicensing"",
     ""CanEditMasters"", ""CanDeleteTransactions"", ""CanManageBackup"", ""CanRunYearEnd"",
     ""SortOrder"")
VALUES
    (0, 'SuperAdmin', 'Vendor/developer master account — full control incl. licensing',
     true, true, true, true, true, true, true, true, true, true, 0),
    (1, 'Admin', 'Full client access including user management',
     true, true, true, true, true, false, true, true, true, true, 1),
    (2, 'Manager', 'Create/edit/delete transactions + masters + reports; no user/settings admin',
     false, false, true, true, true, false, true, true, false, false, 2),
    (3, 'User', 'Create and edit transactions + reports; no delete/masters/admin',
     false, false, true, true, true, false, false, false, false, false, 3),
    (4, 'Viewer', 'Read-only access to reports and data',
     false, false, false, false, true, false, false, false, false, false, 4),
    (5, 'Operator', 'Create new transactions only; cannot edit or delete existing bills',
     false, false, true, false, true, false, false, false, false, false, 5)
ON CONFLICT (""Id"") DO NOTHING;");
    }

    /// <summary>
    /// Keeps the standard roles' capability flags, description and order in line with their fixed
    /// purpose. Backup and year-end rights stay with SuperAdmin and Admin only. Rows of any other
    /// (custom) roles are left alone.
    /// </summary>
    private static void SyncRoleCapabilities(MasterDbContext context, string master)
    {
        // Roles 0 to 4 are reset by plain UPDATEs that match on Id. A missing row is simply
        // skipped (zero rows updated), and "RoleName" is not touched, so a renamed standard role
        // keeps its name. Any flag an administrator changed on these roles is overwritten on every
        // run. Operator (Id 5) instead goes through an upsert that inserts it if absent and
        // otherwise also resets its name. The values match those in SeedDefaultRoles, so a fresh
        // database ends up the same whether or not the updates change anything.
        context.Database.ExecuteSqlRaw($@"UPDATE {master}.""UserRoles"" SET
    ""CanManageUsers"" = true, ""CanManageSettings"" = true,
    ""CanCreateTransactions"" = true, ""CanEditTransactions"" = true,
    ""CanViewReports"" = true, ""CanManageLicensing"" = true, ""CanEditMasters"" = true,
    ""CanDeleteTransactions"" = true, ""CanManageBackup"" = true, ""CanRunYearEnd"" = true,
    ""Description"" = 'Vendor/developer master account — full control incl. licensing',
    ""SortOrder"" = 0
WHERE ""Id"" = 0;

UPDATE {master}.""UserRoles"" SET
    ""CanManageUsers"" = true, ""CanManageSettings"" = true,
    ""CanCreateTransactions"" = true, ""CanEditTransactions"" = true,
    ""CanViewReports"" = true, ""CanManageLicensing"" = false, ""CanEditMasters"" = true,
    ""CanDeleteTransactions"" = true, ""CanManageBackup"" = true, ""CanRunYearEnd"" = true,
    ""Description"" = 'Full client access including user management',
    ""SortOrder"" = 1
WHERE ""Id"" = 1;

UPDATE {master}.""UserRoles"" SET
    ""CanManageUsers"" = false, ""CanManageSettings"" = false,
    ""CanCreateTransactions"" = true, ""CanEditTransactions"" = true,
    ""CanViewReports"" = true, ""CanManageLicensing"" = false, ""CanEditMasters"" = true,
    ""CanDeleteTransactions"" = true, ""CanManageBackup"" = false, ""CanRunYearEnd"" = false,
    ""Description"" = 'Create/edit/delete transactions + masters + reports; no user/settings admin',
    ""SortOrder"" = 2
WHERE ""Id"" = 2;

UPDATE {master}.""UserRoles"" SET
    ""CanManageUsers"" = false, ""CanManageSettings"" = false,
    ""CanCreateTransactions"" = true, ""CanEditTransactions"" = true,
    ""CanViewReports"" = true, ""CanManageLicensing"" = false, ""CanEditMasters"" = false,
    ""CanDeleteTransactions"" = false, ""CanManageBackup"" = false, ""CanRunYearEnd"" = false,
    ""Description"" = 'Create and edit transactions + reports; no delete/masters/admin',
    ""SortOrder"" = 3
WHERE ""Id"" = 3;

UPDATE {master}.""UserRoles"" SET
    ""CanManageUsers"" = false, ""CanManageSettings"" = false,
    ""CanCreateTransactions"" = false, ""CanEditTransactions"" = false,
    ""CanViewReports"" = true, ""CanManageLicensing"" = false, ""CanEditMasters"" = false,
    ""CanDeleteTransactions"" = false, ""CanManageBackup"" = false, ""CanRunYearEnd"" = false,
    ""Description"" = 'Read-only access to reports and data',
    ""SortOrder"" = 4
WHERE ""Id"" = 4;

INSERT INTO {master}.""UserRoles""
    (""Id"", ""RoleName"", ""Description"", ""CanManageUsers"", ""CanManageSettings"",
     ""CanCreateTransactions"", ""CanEditTransactions"", ""CanViewReports"", ""CanManageLicensing"",
     ""CanEditMasters"", ""CanDeleteTransactions"", ""CanManageBackup"", ""CanRunYearEnd"", ""SortOrder"")
VALUES
    (5, 'Operator', 'Create new transactions only; cannot edit or delete existing bills',
     false, false, true, false, true, false, false, false, false, false, 5)
ON CONFLICT (""Id"") DO UPDATE SET
    ""RoleName"" = EXCLUDED.""RoleName"",
    ""Description"" = EXCLUDED.""Description"",
    ""CanManageUsers"" = EXCLUDED.""CanManageUsers"",
    ""CanManageSettings"" = EXCLUDED.""CanManageSettings"",
    ""CanCreateTransactions"" = EXCLUDED.""CanCreateTransactions"",
    ""CanEditTransactions"" = EXCLUDED.""CanEditTransactions"",
    ""CanViewReports"" = EXCLUDED.""CanViewReports"",
    ""CanManageLicensing"" = EXCLUDED.""CanManageLicensing"",
    ""CanEditMasters"" = EXCLUDED.""CanEditMasters"",
    ""CanDeleteTransactions"" = EXCLUDED.""CanDeleteTransactions"",
    ""CanManageBackup"" = EXCLUDED.""CanManageBackup"",
    ""CanRunYearEnd"" = EXCLUDED.""CanRunYearEnd"",
    ""SortOrder"" = EXCLUDED.""SortOrder"";");
    }
}
