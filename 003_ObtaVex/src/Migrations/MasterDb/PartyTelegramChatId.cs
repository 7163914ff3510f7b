/*
 * Creates the whole master schema in PostgreSQL as one EF Core migration, and removes it again. Up
 * first builds the tables that point at nothing, then the tables whose foreign keys need them:
 * States before Cities, Cities before MainFirms and Parties, and Parties before
 * SystemLedgerAccountSettings. Indexes come only after every table exists. Down drops the same
 * tables so that each referencing table goes before the table it points at. Both methods only
 * queue schema operations on the MigrationBuilder that the EF Core migrator hands them, and
 * neither touches row data.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ObtaVex.Migrations.MasterDb
{
    /// <inheritdoc />
    public partial class PartyTelegramChatId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table in this migration gets an int Id that PostgreSQL creates as an identity
            // column with the by-default strategy. An insert that leaves out Id gets the next
            // sequence value, and an insert that supplies one keeps the value given. Example:
            // after three default inserts take 1, 2 and 3, an explicit insert with Id 4 does not
            // move the sequence. The next default insert then also gets 4 and fails on the primary
            // key.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Key = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true),
                    Category = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    // Key is not the primary key; IX_AppSettings_Key, created at the end of Up,
                    // makes it unique. Value is unbounded text and may be null, so a setting row
                    // can exist with no value. A Key longer than 200 characters is rejected by the
                    // varchar(200) limit rather than truncated.
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // Areas, Categories and Roots share one layout: Code and Name are required, LegacyCode
            // and Description are optional, and each row has an IsActive flag and creation and
            // modification timestamps. This migration puts no unique index on Code, so two rows
            // may carry the same Code unless the code that writes them checks for it. Parties
            // refers to all three tables through nullable columns.
            migrationBuilder.CreateTable(
                name: "Areas",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // CreatedDate is non-null and has no database default, so each insert must
                    // supply it; ModifiedDate stays null until something writes it. Both columns
                    // are timestamp without time zone, which stores no offset. Whether a value
                    // means local time or UTC is therefore decided only by the code that writes
                    // and reads it.
                    table.PrimaryKey("PK_Areas", x => x.Id);
                });

            // Same layout as Areas. The only reference to this table is Parties.CategoryId, and
            // that column is nullable, so a party may have no category at all.
            migrationBuilder.CreateTable(
                name: "Categories",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // A category that a party still uses cannot be deleted.
                    // FK_Parties_Categories_CategoryId is declared without an onDelete argument,
                    // and EF Core's migration builder then emits NO ACTION.
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // DrugSalts has no CreatedDate or ModifiedDate columns, and neither do HSNs,
            // ItemCategories, ItemGroups or Taxes, so nothing in the schema records when their
            // rows change. Products refers to this table through the nullable DrugSaltId.
            migrationBuilder.CreateTable(
                name: "DrugSalts",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // This table has to exist before the Products block runs, because
                    // FK_Products_DrugSalts_DrugSaltId targets this primary key. Moving this
                    // CreateTable below Products would make Up fail.
                    table.PrimaryKey("PK_DrugSalts", x => x.Id);
                });

            // Each row holds its period twice: as StartDate and EndDate, and as the integers
            // StartYear and EndYear. No check constraint links the two forms or requires the end
            // to come after the start. For example, the database accepts an EndYear smaller than
            // StartYear, so the two forms agree only if the writer keeps them so.
            migrationBuilder.CreateTable(
                name: "FinancialYears",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    StartYear = table.Column<int>(type: "integer", nullable: false),
                    EndYear = table.Column<int>(type: "integer", nullable: false),
                    DatabaseFileName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    ClosedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    IsReadOnly = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // No table references FinancialYears and it references none, so its place in
                    // the creation and drop order does not matter for constraints. IsActive,
                    // IsReadOnly and ClosedDate are separate columns with no check linking them,
                    // so any combination of their values can be stored.
                    table.PrimaryKey("PK_FinancialYears", x => x.Id);
                });

            // Code is limited to 20 characters here, against the 50 used by most other master
            // tables, and Description is unbounded text. A 21-character code makes PostgreSQL
            // raise a value-too-long error, and the insert fails.
            migrationBuilder.CreateTable(
                name: "HSNs",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Products.HSNId refers to this key with no delete action, so an HSN row
                    // cannot be deleted while any product still links to it. IsActive can be
                    // changed without touching that link.
                    table.PrimaryKey("PK_HSNs", x => x.Id);
                });

            // Same layout as DrugSalts. Products.ItemCategoryId refers to it and is nullable, so a
            // product can be saved without a category.
            migrationBuilder.CreateTable(
                name: "ItemCategories",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Created before Products, because FK_Products_ItemCategories_ItemCategoryId
                    // needs this primary key.
                    table.PrimaryKey("PK_ItemCategories", x => x.Id);
                });

            // Same layout as ItemCategories, but a separate table: Products links to each one
            // through its own nullable column, so a product can have a group, a category, both or
            // neither.
            migrationBuilder.CreateTable(
                name: "ItemGroups",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Created before Products, because FK_Products_ItemGroups_ItemGroupId targets
                    // this primary key.
                    table.PrimaryKey("PK_ItemGroups", x => x.Id);
                });

            // The rows form a tree: ParentGroupId points back into this same table and is
            // nullable, so a row with a null parent is a root. Nature, FinancialStatement and
            // PrintMode are plain integers with no check constraint, so the database accepts any
            // int. Their meaning is kept outside the schema.
            migrationBuilder.CreateTable(
                name: "LedgerAccountGroups",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ParentGroupId = table.Column<int>(type: "integer", nullable: true),
                    Nature = table.Column<int>(type: "integer", nullable: false),
                    FinancialStatement = table.Column<int>(type: "integer", nullable: false),
                    PrimaryPurpose = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PrintMode = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // The self-referencing key can be declared inside this CreateTable because its
                    // principal is the table being created, so no earlier table is needed.
                    table.PrimaryKey("PK_LedgerAccountGroups", x => x.Id);
                    // Restrict makes PostgreSQL reject deleting a group while another group names
                    // it as parent, and the check is made at once rather than deferred. Example:
                    // group 1 is parent of groups 2 and 3, and deleting 1 fails. Deleting 2 and 3
                    // first, or setting their ParentGroupId to null or to another group, lets the
                    // delete of 1 succeed.
                    table.ForeignKey(
                        name: "FK_LedgerAccountGroups_LedgerAccountGroups_ParentGroupId",
                        column: x => x.ParentGroupId,
                        principalSchema: "master",
                        principalTable: "LedgerAccountGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Effect, Sign, CalculationMode and AppliesTo are integer codes with no range check.
            // DefaultRate and DefaultGstRate are numeric with no precision, which PostgreSQL
            // stores as exact decimals at the scale written, so 18 and 18.000 both fit with no
            // rounding. Both rate columns are non-null and have no default, so each insert must
            // give them.
            migrationBuilder.CreateTable(
                name: "LevyTypes",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Effect = table.Column<int>(type: "integer", nullable: false),
                    Sign = table.Column<int>(type: "integer", nullable: false),
                    CalculationMode = table.Column<int>(type: "integer", nullable: false),
                    AppliesTo = table.Column<int>(type: "integer", nullable: false),
                    GstApplicable = table.Column<bool>(type: "boolean", nullable: false),
                    DefaultGstRate = table.Column<decimal>(type: "numeric", nullable: false),
                    DefaultRate = table.Column<decimal>(type: "numeric", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: true),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    ShowOnEntryByDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // PartyId holds an int but has no foreign key and no index in this migration.
                    // The database does not check it against Parties, and deleting a party leaves
                    // the number in place here.
                    table.PrimaryKey("PK_LevyTypes", x => x.Id);
                });

            // Parent table of CompanyDivisions. Email allows 500 characters while Phone and Mobile
            // allow 20. Discount1 and Discount2 are non-null numerics, so a company with no
            // discount stores 0, not null.
            migrationBuilder.CreateTable(
                name: "MainCompanies",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Email = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Mobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // CompanyDivisions cascades from this key. That is why this table is created
                    // before CompanyDivisions in Up and dropped after it in Down.
                    table.PrimaryKey("PK_MainCompanies", x => x.Id);
                });

            // Same layout as Areas and Categories. Parties links to it through the nullable RootId
            // column.
            migrationBuilder.CreateTable(
                name: "Roots",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Must exist before Parties, whose FK_Parties_Roots_RootId targets this
                    // primary key.
                    table.PrimaryKey("PK_Roots", x => x.Id);
                });

            // A table of contact columns: Phone, Mobile, Email and Address. Parties.SalesmanId is
            // the only reference to it and is nullable, so one salesman row can be linked to many
            // parties and a party can have none.
            migrationBuilder.CreateTable(
                name: "Salesmen",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Mobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Email = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Address = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // A salesman linked to any party cannot be deleted, because
                    // FK_Parties_Salesmen_SalesmanId has no delete action; clearing the party's
                    // SalesmanId first allows the delete.
                    table.PrimaryKey("PK_Salesmen", x => x.Id);
                });

            // GSTCode is an optional string of up to 10 characters, kept apart from Code, so the
            // two can hold different values. States is referenced by Cities, MainFirms and
            // Parties, which is why it is the last table dropped in Down.
            migrationBuilder.CreateTable(
                name: "States",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    GSTCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Created before Cities, MainFirms and Parties, which each declare a foreign
                    // key to this primary key.
                    table.PrimaryKey("PK_States", x => x.Id);
                });

            // Rate is a non-null numeric with no precision or range check, so values such as
            // negative or very large rates are stored as given. Products refers here through the
            // nullable TaxId.
            migrationBuilder.CreateTable(
                name: "Taxes",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // A tax row linked to any product cannot be deleted, because
                    // FK_Products_Taxes_TaxId is created without a delete action.
                    table.PrimaryKey("PK_Taxes", x => x.Id);
                });

            // A table with no links: no foreign key points into it or out of it in this migration,
            // so its position in Up and Down has no effect on constraints.
            migrationBuilder.CreateTable(
                name: "Transports",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Address = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared, so duplicate Codes or Names are accepted
                    // by the database.
                    table.PrimaryKey("PK_Transports", x => x.Id);
                });

            // Each row may sit under one ledger account group through the nullable
            // LedgerAccountGroupId. The table is created after LedgerAccountGroups because its
            // foreign key targets that table.
            migrationBuilder.CreateTable(
                name: "LedgerGroups",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LedgerAccountGroupId = table.Column<int>(type: "integer", nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LedgerGroups", x => x.Id);
                    // No onDelete argument is passed, so the constraint is NO ACTION. Deleting a
                    // LedgerAccountGroups row that any ledger group still names fails at the end
                    // of the statement; the ledger group is not cleared or deleted.
                    table.ForeignKey(
                        name: "FK_LedgerGroups_LedgerAccountGroups_LedgerAccountGroupId",
                        column: x => x.LedgerAccountGroupId,
                        principalSchema: "master",
                        principalTable: "LedgerAccountGroups",
                        principalColumn: "Id");
                });

            // MainCompanyId is non-null, so every division must belong to an existing main
            // company, unlike the nullable links in most other tables. Cycle and
            // StatementFrequency are required integer codes, while WeeklyCollectionDay may be
            // null. MultipleEmails is one varchar(1000) column, so the whole list, separators
            // included, must fit in 1000 characters. WhatsAppOptInUtc is stored without a time
            // zone, so it holds UTC only if writers convert the value before saving.
            migrationBuilder.CreateTable(
                name: "CompanyDivisions",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    MainCompanyId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ShortName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Mobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    MultipleEmails = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Rack = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Shelf = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Cycle = table.Column<int>(type: "integer", nullable: false),
                    StatementFrequency = table.Column<int>(type: "integer", nullable: false),
                    WeeklyCollectionDay = table.Column<int>(type: "integer", nullable: true),
                    WhatsAppOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    WhatsAppOptInUtc = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Division Code is a plain column with no unique index, so uniqueness across
                    // divisions is not enforced by the database.
                    table.PrimaryKey("PK_CompanyDivisions", x => x.Id);
                    // Cascade: deleting main company 5 deletes every division whose MainCompanyId
                    // is 5. If a product still points at one of those divisions, the NO ACTION key
                    // FK_Products_CompanyDivisions_CompanyDivisionId fails. The whole statement is
                    // then rolled back, and the main company stays too.
                    table.ForeignKey(
                        name: "FK_CompanyDivisions_MainCompanies_MainCompanyId",
                        column: x => x.MainCompanyId,
                        principalSchema: "master",
                        principalTable: "MainCompanies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StateId is optional, so a city can exist without a state. Pincode is one varchar(10)
            // value per city. MainFirms.Pin and Parties.PinCode are separate columns, and the
            // database does not keep them in step with this one.
            migrationBuilder.CreateTable(
                name: "Cities",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    StateId = table.Column<int>(type: "integer", nullable: true),
                    Pincode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cities", x => x.Id);
                    // Without an onDelete action, a state cannot be deleted while any city still
                    // names it; the city's StateId must be cleared or changed first.
                    table.ForeignKey(
                        name: "FK_Cities_States_StateId",
                        column: x => x.StateId,
                        principalSchema: "master",
                        principalTable: "States",
                        principalColumn: "Id");
                });

            // The widest catalog table, with code and naming, stock location, units, prices,
            // regulatory flags and running quantities all in one row. Six of its link columns
            // carry foreign keys. DrugScheduleId is indexed at the end of Up but has no foreign
            // key here, so the database accepts any integer in it. Every numeric column is
            // non-null and has no default, so an insert must give all rates, discounts,
            // conversions and quantities, even when they are 0.
            migrationBuilder.CreateTable(
                name: "Products",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ItemName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Pack = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Barcode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Shelf = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Rack = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CompanyDivisionId = table.Column<int>(type: "integer", nullable: true),
                    ItemGroupId = table.Column<int>(type: "integer", nullable: true),
                    ItemCategoryId = table.Column<int>(type: "integer", nullable: true),
                    HSNId = table.Column<int>(type: "integer", nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    PrimaryUnit = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    SecondaryUnit = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    SubSecondaryUnit = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    SecondaryConversion = table.Column<decimal>(type: "numeric", nullable: false),
                    SubSecondaryConversion = table.Column<decimal>(type: "numeric", nullable: false),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    MinStock = table.Column<decimal>(type: "numeric", nullable: false),
                    MaxStock = table.Column<decimal>(type: "numeric", nullable: false),
                    ReorderLevel = table.Column<decimal>(type: "numeric", nullable: false),
                    ScheduleH = table.Column<bool>(type: "boolean", nullable: false),
                    ScheduleH1 = table.Column<bool>(type: "boolean", nullable: false),
                    ScheduleX = table.Column<bool>(type: "boolean", nullable: false),
                    Narcotic = table.Column<bool>(type: "boolean", nullable: false),
                    TbDrug = table.Column<bool>(type: "boolean", nullable: false),
                    NoDiscount = table.Column<bool>(type: "boolean", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Remark = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    DrugSaltId = table.Column<int>(type: "integer", nullable: true),
                    DrugScheduleId = table.Column<int>(type: "integer", nullable: true),
                    OpeningQty = table.Column<decimal>(type: "numeric", nullable: false),
                    ReceivedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    DespatchedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    ClosingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    OpeningFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    ReceivedFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    DespatchedFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    ClosingFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // PrimaryUnit, SecondaryUnit and SubSecondaryUnit are free text.
                    // SecondaryConversion and SubSecondaryConversion are exact numerics with no
                    // check against 0. The Opening, Received, Despatched and Closing quantities,
                    // and their Free counterparts, are independent stored columns; none is
                    // computed by the database, so any relation between them is kept only by
                    // whatever writes the row.
                    table.PrimaryKey("PK_Products", x => x.Id);
                    // Every Products foreign key is nullable and has no onDelete action. A product
                    // can be saved with none of these links set, and no referenced row can be
                    // deleted while a product still points at it. This key is the one that stops a
                    // MainCompanies cascade when a division still has products.
                    table.ForeignKey(
                        name: "FK_Products_CompanyDivisions_CompanyDivisionId",
                        column: x => x.CompanyDivisionId,
                        principalSchema: "master",
                        principalTable: "CompanyDivisions",
                        principalColumn: "Id");
                    // The link to DrugSalts follows the same NO ACTION rule: the salt row stays
                    // while any product uses it.
                    table.ForeignKey(
                        name: "FK_Products_DrugSalts_DrugSaltId",
                        column: x => x.DrugSaltId,
                        principalSchema: "master",
                        principalTable: "DrugSalts",
                        principalColumn: "Id");
                    // A product may have no HSN; a non-null HSNId must match an existing HSNs.Id,
                    // or the insert or update fails.
                    table.ForeignKey(
                        name: "FK_Products_HSNs_HSNId",
                        column: x => x.HSNId,
                        principalSchema: "master",
                        principalTable: "HSNs",
                        principalColumn: "Id");
                    // The link to ItemCategories is optional; deleting a category in use fails
                    // rather than nulling the product's ItemCategoryId.
                    table.ForeignKey(
                        name: "FK_Products_ItemCategories_ItemCategoryId",
                        column: x => x.ItemCategoryId,
                        principalSchema: "master",
                        principalTable: "ItemCategories",
                        principalColumn: "Id");
                    // The link to ItemGroups works the same way as the category link above, and
                    // the two are independent of each other.
                    table.ForeignKey(
                        name: "FK_Products_ItemGroups_ItemGroupId",
                        column: x => x.ItemGroupId,
                        principalSchema: "master",
                        principalTable: "ItemGroups",
                        principalColumn: "Id");
                    // TaxId is optional; when set, it must name an existing Taxes row, and that
                    // row cannot be deleted while the product points at it.
                    table.ForeignKey(
                        name: "FK_Products_Taxes_TaxId",
                        column: x => x.TaxId,
                        principalSchema: "master",
                        principalTable: "Taxes",
                        principalColumn: "Id");
                });

            // Holds address, registration and bank columns, each with a fixed length: GSTNo 15,
            // PAN 10 and BankIFSC 20 characters. A 16-character GSTNo is rejected by PostgreSQL
            // with an error, not truncated. GstStatus is a non-null integer code with no range
            // check, and LogoPath is just a string of up to 500 characters.
            migrationBuilder.CreateTable(
                name: "MainFirms",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    AddressLine1 = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddressLine2 = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddressLine3 = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CityId = table.Column<int>(type: "integer", nullable: true),
                    Pin = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    StateId = table.Column<int>(type: "integer", nullable: true),
                    Mobile = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Phone2 = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Email = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    GSTNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    PAN = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    DLNo1 = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    DLNo2 = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    FSSAINo = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    MSMENo = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    RegistrationNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BankName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    BankAccountNo = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    BankIFSC = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    BankBranch = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    GstStatus = table.Column<int>(type: "integer", nullable: false),
                    LogoPath = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Created after Cities and States, because both of its foreign keys target
                    // those tables.
                    table.PrimaryKey("PK_MainFirms", x => x.Id);
                    // CityId and StateId are independent nullable keys. Nothing requires the
                    // chosen city's StateId to equal the firm's StateId, so both are stored as
                    // given.
                    table.ForeignKey(
                        name: "FK_MainFirms_Cities_CityId",
                        column: x => x.CityId,
                        principalSchema: "master",
                        principalTable: "Cities",
                        principalColumn: "Id");
                    // Like the city link, this one has no delete action, so a state named here
                    // cannot be deleted until the firm's StateId is cleared or changed.
                    table.ForeignKey(
                        name: "FK_MainFirms_States_StateId",
                        column: x => x.StateId,
                        principalSchema: "master",
                        principalTable: "States",
                        principalColumn: "Id");
                });

            // The table with the most links in this schema: seven nullable foreign keys go out to
            // States, Cities, Areas, Roots, LedgerAccountGroups, Categories and Salesmen, so a
            // party can be saved with any subset of them. The Telegram, WhatsApp and customer-app
            // columns are plain nullable strings and flags. CustomerAppPinHash and
            // CustomerAppPinSalt are separate columns of up to 100 characters each.
            migrationBuilder.CreateTable(
                name: "Parties",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ReferenceNumber = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PrintName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddressLine1 = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddressLine2 = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    AddressLine3 = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Address = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    StateId = table.Column<int>(type: "integer", nullable: true),
                    CityId = table.Column<int>(type: "integer", nullable: true),
                    AreaId = table.Column<int>(type: "integer", nullable: true),
                    RootId = table.Column<int>(type: "integer", nullable: true),
                    LedgerAccountGroupId = table.Column<int>(type: "integer", nullable: true),
                    CategoryId = table.Column<int>(type: "integer", nullable: true),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    PinCode = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    GSTIN = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    DrugLicenseNumber = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    PanNumber = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    AadhaarNumber = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Mobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    WhatsAppOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    WhatsAppOptInUtc = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    CustomerAppEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    CustomerAppPinHash = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    CustomerAppPinSalt = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Phone1 = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Phone2 = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Phone = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    DrugLicenseNumber2 = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    FssaiNumber = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    ContactPerson = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Remark = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Email = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    DeliveryManId = table.Column<int>(type: "integer", nullable: true),
                    TelegramChatId = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    TelegramUsername = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    DefaultBillType = table.Column<int>(type: "integer", nullable: false),
                    BalanceType = table.Column<int>(type: "integer", nullable: false),
                    DefaultRateType = table.Column<int>(type: "integer", nullable: false),
                    GstStatus = table.Column<int>(type: "integer", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    InterestRate = table.Column<decimal>(type: "numeric", nullable: false),
                    DepreciationRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CapitalSharePercent = table.Column<decimal>(type: "numeric", nullable: false),
                    CreditDays = table.Column<int>(type: "integer", nullable: false),
                    CreditLimit = table.Column<decimal>(type: "numeric", nullable: false),
                    OutstandingControl = table.Column<int>(type: "integer", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "numeric", nullable: false),
                    TotalDebit = table.Column<decimal>(type: "numeric", nullable: false),
                    TotalCredit = table.Column<decimal>(type: "numeric", nullable: false),
                    ClosingBalance = table.Column<decimal>(type: "numeric", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsSystemAccount = table.Column<bool>(type: "boolean", nullable: false),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    AreaDisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    RouteDisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    CityDisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // OpeningBalance, TotalDebit, TotalCredit and ClosingBalance are four separate
                    // non-null numerics, not computed columns, so the database does not derive
                    // ClosingBalance from the others. DefaultBillType, BalanceType,
                    // DefaultRateType, GstStatus and OutstandingControl accept any int.
                    // DeliveryManId gets an index later but has no foreign key, so it is not
                    // checked against any table.
                    table.PrimaryKey("PK_Parties", x => x.Id);
                    // All seven Parties foreign keys use NO ACTION. Example: deleting Areas row 3
                    // while a party has AreaId 3 fails. Setting that party's AreaId to null first
                    // lets the delete go through, since AreaId is nullable.
                    table.ForeignKey(
                        name: "FK_Parties_Areas_AreaId",
                        column: x => x.AreaId,
                        principalSchema: "master",
                        principalTable: "Areas",
                        principalColumn: "Id");
                    // A category in use by any party stays until every party's CategoryId stops
                    // pointing at it.
                    table.ForeignKey(
                        name: "FK_Parties_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalSchema: "master",
                        principalTable: "Categories",
                        principalColumn: "Id");
                    // CityId and StateId on a party are checked separately, so the database does
                    // not require the city to belong to the party's state.
                    table.ForeignKey(
                        name: "FK_Parties_Cities_CityId",
                        column: x => x.CityId,
                        principalSchema: "master",
                        principalTable: "Cities",
                        principalColumn: "Id");
                    // The link goes to LedgerAccountGroups directly, not to LedgerGroups, so a
                    // party's group comes from the tree table.
                    table.ForeignKey(
                        name: "FK_Parties_LedgerAccountGroups_LedgerAccountGroupId",
                        column: x => x.LedgerAccountGroupId,
                        principalSchema: "master",
                        principalTable: "LedgerAccountGroups",
                        principalColumn: "Id");
                    // RootId must match an existing Roots row when it is not null.
                    table.ForeignKey(
                        name: "FK_Parties_Roots_RootId",
                        column: x => x.RootId,
                        principalSchema: "master",
                        principalTable: "Roots",
                        principalColumn: "Id");
                    // SalesmanId keeps a salesman row from being deleted while it is set.
                    table.ForeignKey(
                        name: "FK_Parties_Salesmen_SalesmanId",
                        column: x => x.SalesmanId,
                        principalSchema: "master",
                        principalTable: "Salesmen",
                        principalColumn: "Id");
                    // The last Parties key; all of its principal tables were created earlier in
                    // Up, so every constraint can be added in the same CreateTable.
                    table.ForeignKey(
                        name: "FK_Parties_States_StateId",
                        column: x => x.StateId,
                        principalSchema: "master",
                        principalTable: "States",
                        principalColumn: "Id");
                });

            // Each row links an integer Role to one party. PartyId is non-null, so every row must
            // name an existing party. There is no unique index on Role or on the pair, so the
            // schema allows several rows for one role and several roles for one party.
            migrationBuilder.CreateTable(
                name: "SystemLedgerAccountSettings",
                schema: "master",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemLedgerAccountSettings", x => x.Id);
                    // Cascade: deleting a party also deletes every row here that names it, rather
                    // than failing. Example: a party referenced by two setting rows and by no
                    // other constrained row is deleted together with both rows in one statement.
                    table.ForeignKey(
                        name: "FK_SystemLedgerAccountSettings_Parties_PartyId",
                        column: x => x.PartyId,
                        principalSchema: "master",
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Inserting a second row whose Key equals an existing one fails with a unique
            // violation, so a lookup by Key returns at most one row. The comparison is exact under
            // the default deterministic collation, so keys that differ only in letter case count
            // as different keys.
            migrationBuilder.CreateIndex(
                name: "IX_AppSettings_Key",
                schema: "master",
                table: "AppSettings",
                column: "Key",
                unique: true);

            // Indexes are added only after every CreateTable has run, since each one targets a
            // table built above. PostgreSQL does not index foreign key columns on its own. These
            // non-unique indexes let joins on a key, and the check made when a parent row is
            // deleted, avoid scanning the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_Cities_StateId",
                schema: "master",
                table: "Cities",
                column: "StateId");

            // This index backs the cascade from MainCompanies: finding the divisions to delete
            // uses it instead of a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyDivisions_MainCompanyId",
                schema: "master",
                table: "CompanyDivisions",
                column: "MainCompanyId");

            // Finding the children of a group, including the Restrict check on deleting a parent,
            // reads this index.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerAccountGroups_ParentGroupId",
                schema: "master",
                table: "LedgerAccountGroups",
                column: "ParentGroupId");

            // Supports the NO ACTION check when a LedgerAccountGroups row is deleted, and lookups
            // of the ledger groups under one account group.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerGroups_LedgerAccountGroupId",
                schema: "master",
                table: "LedgerGroups",
                column: "LedgerAccountGroupId");

            // MainFirms gets one index per foreign key, this one for CityId and the next for
            // StateId.
            migrationBuilder.CreateIndex(
                name: "IX_MainFirms_CityId",
                schema: "master",
                table: "MainFirms",
                column: "CityId");

            migrationBuilder.CreateIndex(
                name: "IX_MainFirms_StateId",
                schema: "master",
                table: "MainFirms",
                column: "StateId");

            // Parties gets an index on each of its seven foreign key columns and one more on
            // DeliveryManId.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_AreaId",
                schema: "master",
                table: "Parties",
                column: "AreaId");

            migrationBuilder.CreateIndex(
                name: "IX_Parties_CategoryId",
                schema: "master",
                table: "Parties",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Parties_CityId",
                schema: "master",
                table: "Parties",
                column: "CityId");

            // DeliveryManId is indexed although no foreign key is declared on it, so the index
            // only speeds lookups by that column.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_DeliveryManId",
                schema: "master",
                table: "Parties",
                column: "DeliveryManId");

            // Serves the NO ACTION check and queries that list parties under a given ledger
            // account group.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_LedgerAccountGroupId",
                schema: "master",
                table: "Parties",
                column: "LedgerAccountGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Parties_RootId",
                schema: "master",
                table: "Parties",
                column: "RootId");

            migrationBuilder.CreateIndex(
                name: "IX_Parties_SalesmanId",
                schema: "master",
                table: "Parties",
                column: "SalesmanId");

            // The last Parties index; States is reached from Parties, Cities and MainFirms, and
            // each of those columns has its own index.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_StateId",
                schema: "master",
                table: "Parties",
                column: "StateId");

            // Products gets an index on each of its six foreign keys and on DrugScheduleId.
            migrationBuilder.CreateIndex(
                name: "IX_Products_CompanyDivisionId",
                schema: "master",
                table: "Products",
                column: "CompanyDivisionId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_DrugSaltId",
                schema: "master",
                table: "Products",
                column: "DrugSaltId");

            // DrugScheduleId is indexed though no foreign key is declared on it in this migration.
            migrationBuilder.CreateIndex(
                name: "IX_Products_DrugScheduleId",
                schema: "master",
                table: "Products",
                column: "DrugScheduleId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_HSNId",
                schema: "master",
                table: "Products",
                column: "HSNId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_ItemCategoryId",
                schema: "master",
                table: "Products",
                column: "ItemCategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_ItemGroupId",
                schema: "master",
                table: "Products",
                column: "ItemGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Products_TaxId",
                schema: "master",
                table: "Products",
                column: "TaxId");

            // Backs the cascade from Parties, so deleting a party finds its setting rows through
            // this index. This is the last operation in Up.
            migrationBuilder.CreateIndex(
                name: "IX_SystemLedgerAccountSettings_PartyId",
                schema: "master",
                table: "SystemLedgerAccountSettings",
                column: "PartyId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each referencing table before the table it references, because PostgreSQL
            // refuses to drop a table that another table's foreign key still targets. AppSettings
            // through Transports are tables that no other table references. Dropping a table also
            // removes its indexes and its own foreign keys, so no separate DropIndex or
            // DropForeignKey calls are needed.
            migrationBuilder.DropTable(
                name: "AppSettings",
                schema: "master");

            migrationBuilder.DropTable(
                name: "FinancialYears",
                schema: "master");

            // LedgerGroups goes before LedgerAccountGroups, which its key targets.
            migrationBuilder.DropTable(
                name: "LedgerGroups",
                schema: "master");

            migrationBuilder.DropTable(
                name: "LevyTypes",
                schema: "master");

            // MainFirms goes before Cities and States, the two tables it references.
            migrationBuilder.DropTable(
                name: "MainFirms",
                schema: "master");

            // Products goes before CompanyDivisions, DrugSalts, HSNs, ItemCategories, ItemGroups
            // and Taxes, since it holds keys to all six.
            migrationBuilder.DropTable(
                name: "Products",
                schema: "master");

            // SystemLedgerAccountSettings goes before Parties, which its cascading key targets.
            migrationBuilder.DropTable(
                name: "SystemLedgerAccountSettings",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Transports",
                schema: "master");

            // With Products gone, nothing references CompanyDivisions any more; it must in turn go
            // before MainCompanies.
            migrationBuilder.DropTable(
                name: "CompanyDivisions",
                schema: "master");

            // DrugSalts, HSNs, ItemCategories, ItemGroups and Taxes were referenced only by
            // Products, so they can be dropped in any order from here on.
            migrationBuilder.DropTable(
                name: "DrugSalts",
                schema: "master");

            migrationBuilder.DropTable(
                name: "HSNs",
                schema: "master");

            migrationBuilder.DropTable(
                name: "ItemCategories",
                schema: "master");

            migrationBuilder.DropTable(
                name: "ItemGroups",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Taxes",
                schema: "master");

            // Parties is dropped after SystemLedgerAccountSettings and before the seven tables it
            // references.
            migrationBuilder.DropTable(
                name: "Parties",
                schema: "master");

            // MainCompanies can go once CompanyDivisions is gone.
            migrationBuilder.DropTable(
                name: "MainCompanies",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Areas",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Categories",
                schema: "master");

            // Cities goes after MainFirms and Parties, which referenced it, and before States,
            // which it references.
            migrationBuilder.DropTable(
                name: "Cities",
                schema: "master");

            // LedgerAccountGroups goes after LedgerGroups and Parties; its own self-reference does
            // not block dropping the table.
            migrationBuilder.DropTable(
                name: "LedgerAccountGroups",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Roots",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Salesmen",
                schema: "master");

            // States is dropped last, because Cities, MainFirms and Parties, the tables that
            // referenced it, are already gone.
            migrationBuilder.DropTable(
                name: "States",
                schema: "master");
        }
    }
}
