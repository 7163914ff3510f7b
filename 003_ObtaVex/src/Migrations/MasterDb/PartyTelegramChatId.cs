using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ObtaVex.Migrations.MasterDb
{
    /// <inheritdoc />
    public partial class PartyTelegramChatId : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped in dependency order: tables whose rows reference other master
            // tables go first, so no drop fails on a foreign key still pointing at it.
            migrationBuilder.DropTable(
                name: "AppSettings",
                schema: "master");

            migrationBuilder.DropTable(
                name: "FinancialYears",
                schema: "master");

            migrationBuilder.DropTable(
                name: "LedgerGroups",
                schema: "master");

            migrationBuilder.DropTable(
                name: "LevyTypes",
                schema: "master");

            migrationBuilder.DropTable(
                name: "MainFirms",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Products",
                schema: "master");

            migrationBuilder.DropTable(
                name: "SystemLedgerAccountSettings",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Transports",
                schema: "master");

            // These lookup tables are dropped only after every table above that may reference
            // them, such as Products, is already gone.
            migrationBuilder.DropTable(
                name: "CompanyDivisions",
                schema: "master");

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

            // Parties goes after the tables above it and before the region tables below, which it
            // may reference.
            migrationBuilder.DropTable(
                name: "Parties",
                schema: "master");

            migrationBuilder.DropTable(
                name: "MainCompanies",
                schema: "master");

            // Areas, Categories, Cities, Roots, Salesmen and States come last because earlier
            // tables may point at them. Moving any of them higher can make the rollback stop
            // partway.
            migrationBuilder.DropTable(
                name: "Areas",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Categories",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Cities",
                schema: "master");

            migrationBuilder.DropTable(
                name: "LedgerAccountGroups",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Roots",
                schema: "master");

            migrationBuilder.DropTable(
                name: "Salesmen",
                schema: "master");

            // States is the final drop, so every table that might still reference it has already
            // been removed.
            migrationBuilder.DropTable(
                name: "States",
                schema: "master");
        }
    }
}
