#pragma warning disable 219, 612, 618
#nullable disable

using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ObtaVex.Migrations.MasterDb
{
    [DbContext(typeof(MasterDbContext))]
    [Migration("20251101000000_PartyTelegramChatId")]
    public partial class PartyTelegramChatId : Migration
    {
    }
}
