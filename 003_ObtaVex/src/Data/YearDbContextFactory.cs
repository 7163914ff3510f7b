/*
 * Builds Npgsql options for the year and master contexts from one connection string, with the same
 * report interceptor instance attached to both.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Data;

public static class YearDbContextFactory
{
    public static DbContextOptions<YearDbContext> CreateOptions() =>
        new DbContextOptionsBuilder<YearDbContext>()
            .UseNpgsql(DatabaseConnectionSettings.GetConnectionString(), npgsql =>
                npgsql.MigrationsHistoryTable("__EFYearMigrationsHistory", "transactions"))
            .AddInterceptors(ReportConnectionInterceptor.Instance)
            .Options;

    public static DbContextOptions<MasterDbContext> CreateMasterOptions() =>
        new DbContextOptionsBuilder<MasterDbContext>()
            .UseNpgsql(DatabaseConnectionSettings.GetConnectionString(), npgsql =>
                npgsql.MigrationsHistoryTable("__EFMasterMigrationsHistory", "master"))
            .AddInterceptors(ReportConnectionInterceptor.Instance)
            .Options;
}
