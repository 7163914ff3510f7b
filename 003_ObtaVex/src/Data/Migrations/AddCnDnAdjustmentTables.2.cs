using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable
namespace ObtaVex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(YearDbContext))]
    [Migration("20260625105530_AddCnDnAdjustmentTables")]
    public partial class AddCnDnAdjustmentTables : Migration
    {
    }
}
