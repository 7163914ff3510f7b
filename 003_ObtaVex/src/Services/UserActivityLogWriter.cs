using System;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Best-effort writer for the permanent master-DB user activity log.
/// Every call is wrapped in its own try/catch and opens its own master
/// context — audit logging must never fail the business operation it's
/// tagging.
/// </summary>
public static class UserActivityLogWriter
{
    /// <summary>
    /// Writes one activity entry. <paramref name="userId"/>/<paramref name="username"/>
    /// default to the current session's user; the active financial year is
    /// looked up when a database manager is available.
    /// </summary>
    public static void Write(
        string action,
        string? entityType = null,
        int? entityId = null,
        string? documentNo = null,
        string? description = null,
        int? userId = null,
        string? username = null)
    {
        try
        {
            // An explicit userId or username wins; otherwise the signed-in session user is used,
            // and a blank name becomes "—" so the entry is never stored without a name.
            int? userId2 = userId ?? UserAuthorization.Session?.CurrentUser?.Id;
            string? username2 = string.IsNullOrWhiteSpace(username) ? UserAuthorization.Session?.CurrentUser?.Username : username.Trim();
            if (string.IsNullOrWhiteSpace(username2)) username2 = "—";

            int? fyId = null;
            string? fyName = null;
            IDatabaseManager? dbm = null;
            try
            {
                // AppServiceProvider.Current may be null (e.g. before the container is built); the financial
                // year then stays null and a factory context is used instead.
                dbm = AppServiceProvider.Current?.GetService(typeof(IDatabaseManager)) as IDatabaseManager;
                if (dbm is not null)
                {
                    fyId = dbm.ActiveFinancialYearId;
                    // A year id with no matching entry in the available years leaves the name null
                    // but keeps the id.
                    fyName = dbm.GetAvailableYears().Find(y => y.FinancialYearId == fyId)?.DisplayName;
                }
            }
            catch { /* fall through to a fresh factory context below */ }

            using MasterDbContext db = dbm?.GetMasterContext() ?? MasterDbContextFactory.Create();

            db.UserActivityLogs.Add(new UserActivityLog
            {
                OccurredAt = DateTime.Now,
                UserId = userId2,
                Username = username2,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                DocumentNo = documentNo,
                Description = description,
                FinancialYearId = fyId,
                FinancialYearName = fyName,
                MachineName = Environment.MachineName
            });

            // Each call saves a single entry straight away in its own context, so nothing depends
            // on the caller's context or its transaction.
            db.SaveChanges();
        }
        catch
        {
            // Deliberately swallowed — an activity-log write failure
            // must never surface to the user or abort the real action.
        }
    }
}
