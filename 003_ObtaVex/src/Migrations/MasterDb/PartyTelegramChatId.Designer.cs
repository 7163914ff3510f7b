#pragma warning disable 219, 612, 618
#nullable disable

using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ObtaVex.Migrations.MasterDb
{
    public partial class PartyTelegramChatId : Migration
    {
    }
}
