using System;
using System.Threading.Tasks;
using Npgsql;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// ObtaVex runs physically on PostgreSQL. The old SQLite bring-up path is retained only as a
    /// guarded service shape so legacy WPF call sites no longer imply a second operating mode.
    /// </summary>
    public class DataMigrationService : IDataMigrationService
    {
        /// <summary>
        /// The database manager is accepted only so existing registrations still resolve; this type
        /// keeps no state.
        /// </summary>
        public DataMigrationService(IDatabaseManager databaseManager)
        {
        }

        /// <summary>
        /// Always false, so callers never start the migration flow.
        /// </summary>
        public bool IsMigrationNeeded() => false;

        public Task<MigrationValidationResult> ValidateSourceAsync()
        {
            return Task.FromResult(new MigrationValidationResult
            {
                IsValid = false
            });
        }

        /// <summary>
        /// Reports success without touching any database so legacy call sites treat migration as
        /// already done.
        /// </summary>
        public Task<MigrationResult> MigrateAsync(IProgress<int> progress = null)
        {
            return Task.FromResult(new MigrationResult
            {
                Success = true,
                Message = "SQLite migration is not required. ObtaVex uses PostgreSQL."
            });
        }
    }
}
