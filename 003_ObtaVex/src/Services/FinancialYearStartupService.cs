/*
 * Picks the newest financial year the database manager reports, switches to it, and marks only
 * that year's master row as active.
 */
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public static class FinancialYearStartupService
    {
        public static FinancialYearInfo? GetLatestYear(IDatabaseManager databaseManager)
        {
            // The highest start year wins and the end year breaks ties, while an empty list yields
            // null.
            return databaseManager.GetAvailableYears()
                .OrderByDescending(y => y.StartYear)
                .ThenByDescending(y => y.EndYear)
                .FirstOrDefault();
        }

        public static async Task ActivateLatestFinancialYearAsync(IDatabaseManager databaseManager)
        {
            var latest = GetLatestYear(databaseManager);
            if (latest == null)
                return;

            await databaseManager.SwitchActiveYear(latest.StartYear, latest.EndYear);
            SyncDatabaseActiveFlag(latest.FinancialYearId);
        }

        public static void SyncDatabaseActiveFlag(int activeFinancialYearId)
        {
            using var ctx = MasterDbContextFactory.Create();
            // Loads every row and sets IsActive true only where the Id matches, so an Id with no
            // matching row leaves all years inactive.
            foreach (var year in ctx.FinancialYears.ToList())
                year.IsActive = year.Id == activeFinancialYearId;

            ctx.SaveChanges();
        }
    }
}
