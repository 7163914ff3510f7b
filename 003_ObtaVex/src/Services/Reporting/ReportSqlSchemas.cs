/*
 * Schema names report SQL uses to qualify master and transaction tables.
 */
namespace ObtaVex.Services.Reporting;

internal static class ReportSqlSchemas
{
    public const string Master = "master";
    public const string Transactions = "transactions";
}
