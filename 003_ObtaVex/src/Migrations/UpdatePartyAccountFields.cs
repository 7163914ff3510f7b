/*
 * Up adds two non-nullable numeric(18,4) columns to the master.Parties table and Down drops the
 * same two, so rolling back discards any values stored in them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ObtaVex.Migrations
{
    /// <summary>
    /// Adds the ledger-account rate fields of a party: depreciation rate (fixed-asset accounts) and
    /// capital share (partner capital accounts), both 0 for existing parties.
    /// </summary>
    public partial class UpdatePartyAccountFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // numeric(18,4) keeps four decimal places, so a rate of 12.5 is stored as 12.5000; the
            // default of 0 fills rows already present, since the column cannot be null.
            migrationBuilder.AddColumn<decimal>(
                name: "DepreciationRate",
                schema: "master",
                table: "Parties",
                type: "numeric(18,4)",
                nullable: false,
                defaultValue: 0m);

            // Same type and default as DepreciationRate, so existing parties start with no capital
            // share.
            migrationBuilder.AddColumn<decimal>(
                name: "CapitalSharePercent",
                schema: "master",
                table: "Parties",
                type: "numeric(18,4)",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes every stored depreciation rate with it.
            migrationBuilder.DropColumn(
                name: "DepreciationRate",
                schema: "master",
                table: "Parties");

            migrationBuilder.DropColumn(
                name: "CapitalSharePercent",
                schema: "master",
                table: "Parties");
        }
    }
}
