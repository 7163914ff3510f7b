/*
 * Holds the target schema version numbers for master and transaction data. It also holds the
 * setting key names for the applied versions and for the last full reindex time in UTC.
 */
namespace ObtaVex.Services;

public static class DatabaseSchemaCatalog
{
    public const int MasterSchemaVersion = 25;
    public const int TransactionSchemaVersion = 41;
    public const string AppliedMasterSchemaVersionKey = "DatabaseMasterSchemaVersion";
    public const string AppliedTransactionSchemaVersionKey = "DatabaseTransactionSchemaVersion";
    public const string LastFullReindexUtcKey = "DatabaseLastFullReindexUtc";
}
