using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ObtaVex.Data;

#nullable disable

namespace ObtaVex.Migrations
{
    [DbContext(typeof(MasterDbContext))]
    [Migration("20251108185649_UpdatePartyAccountFields")]
    public partial class UpdatePartyAccountFields : Migration
    {
    }
}
