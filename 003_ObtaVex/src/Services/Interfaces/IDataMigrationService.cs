using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Service for migrating data from classic desktop format to client-server architecture.
/// </summary>
public interface IDataMigrationService
{
    /// <summary>Execute migration from classic app to server app with progress reporting.</summary>
    Task<MigrationResult> MigrateAsync(IProgress<int>? progress = null);

    /// <summary>Check if migration is needed.</summary>
    bool IsMigrationNeeded();

    /// <summary>Validate that classic app data is migratable.</summary>
    Task<MigrationValidationResult> ValidateSourceAsync();
}
