/*
 * Names one table column by its schema, table and column name.
 */
namespace ObtaVex.Services;

public sealed record MergeFkTarget(string Schema, string Table, string Column);
