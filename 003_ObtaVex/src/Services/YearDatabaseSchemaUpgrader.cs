using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>Applies incremental schema fixes for existing year databases.</summary>
public static class YearDatabaseSchemaUpgrader
{
    /// <summary>
    /// Each startup passes every year database through the column merge.
    /// </summary>
    public static void EnsureUpToDate(YearDbContext context) =>
        LedgerAccountMergeUpgrader.EnsureTransactionColumnsMerged(context);
}
