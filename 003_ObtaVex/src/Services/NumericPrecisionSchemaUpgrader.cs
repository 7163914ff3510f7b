/*
 * Brings numeric and floating-point columns in a Postgres schema to fixed decimal scales chosen by
 * column name. ApplySchema reads the schema's columns from information_schema and picks each
 * quantity, rate or conversion-factor column whose scale differs from its target. It joins an
 * UPDATE and an ALTER TABLE per column into one SQL batch, run with a ten-minute command timeout.
 * Only the transactions schema also retypes ConversionFactor.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// Ensures existing Postgres tables have the required numeric(precision,scale)
/// column types (master and year databases). Safe to no-op once migrated.
/// </summary>
internal static class NumericPrecisionSchemaUpgrader
{
    /// <summary>
    /// These are the target scales. Every target type uses precision 18, but only scale is
    /// compared, so a numeric(10,4) Qty column is left as it is.
    /// </summary>
    private const int Qty4 = 4;
    private const int Rate3 = 3;
    private const int Cfr6 = 6;

    private static readonly string[] QtyColumns =
    [
        "Qty", "FreeQty", "OpeningQty", "ReceivedQty", "DespatchedQty", "ClosingQty",
        "OpeningFreeQty", "ReceivedFreeQty", "DespatchedFreeQty", "ClosingFreeQty", "HoldQty",
        "SchemeQty", "SchemeFreeQty", "ClaimFreeQty", "SchemeDespatchFreeQty",
        "PrimaryQty", "SecondaryQty", "TotalPrimaryQty", "TotalSecondaryQty"
    ];

    private static readonly string[] RateColumns =
    [
        "Rate", "PurchaseRate", "SaleRate", "SaleRate1", "SaleRate2", "SaleRate3", "SaleRate4",
        "MRP", "Mrp", "EPR", "NPR", "Ptr", "Pts",
        "EffectivePurchaseRate", "NetPurchaseRate", "BilledRate"
    ];

    private static readonly string[] ConversionFactorColumns = ["ConversionFactor"];

    /// <summary>
    /// Ordinal sets make name matching case-sensitive, which is why both MRP and Mrp are listed; a
    /// column named qty would not match.
    /// </summary>
    private static readonly HashSet<string> QtyColumnSet = new(QtyColumns, StringComparer.Ordinal);
    private static readonly HashSet<string> RateColumnSet = new(RateColumns, StringComparer.Ordinal);
    private static readonly HashSet<string> ConversionFactorColumnSet = new(ConversionFactorColumns, StringComparer.Ordinal);

    public static void EnsureTransactionsUpToDate(YearDbContext context)
    {
        const string schema = "transactions";
        ApplySchema(context, schema, includeConversionFactor: true);
    }

    public static void EnsureMasterUpToDate(MasterDbContext context)
    {
        const string schema = "master";
        ApplySchema(context, schema, includeConversionFactor: false);
    }

    private static void ApplySchema(DbContext context, string schema, bool includeConversionFactor)
    {
        var originalTimeout = context.Database.GetCommandTimeout();
        // The batch can rewrite many tables, so the timeout is raised for this context, and the
        // previous value is put back in finally even when the SQL fails.
        context.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));
        
        try
        {
            var columns = ListNumericColumns(context, schema);
            if (columns.Count == 0)
            {
                return;
            }

            var sql = new System.Text.StringBuilder();
            foreach (var (table, column, currentScale) in columns)
            {
                // Checks run in this order, so a name is handled by the first list it matches.
                // Float columns report a null scale, which never equals a target, so they are
                // always retyped: a real Rate column becomes numeric(18,3).
                if (QtyColumnSet.Contains(column) && currentScale != Qty4)
                {
                    AppendAlter(sql, schema, table, column, Qty4, "numeric(18,4)");
                }
                else if (RateColumnSet.Contains(column) && currentScale != Rate3)
                {
                    AppendAlter(sql, schema, table, column, Rate3, "numeric(18,3)");
                }
                else if (includeConversionFactor
                    && ConversionFactorColumnSet.Contains(column)
                    && currentScale != Cfr6)
                {
                    AppendAlter(sql, schema, table, column, Cfr6, "numeric(18,6)");
                }
            }

            // Once every matched column has its target scale, nothing is sent, so repeated calls
            // cost only the catalog query.
            if (sql.Length == 0)
            {
                return;
            }

            context.Database.ExecuteSqlRaw(sql.ToString());
        }
        finally
        {
            context.Database.SetCommandTimeout(originalTimeout);
        }
    }

    private static void AppendAlter(
        System.Text.StringBuilder sql,
        string schema,
        string table,
        string column,
        int decimals,
        string targetType)
    {
        // The UPDATE first turns NULLs into 0 and rounds existing values, and the USING clause
        // applies the same expression during the type change; for Qty, 2.34567 becomes 2.3457.
        sql.AppendLine(
            $"UPDATE {schema}.\"{table}\"\n" +
            $"SET \"{column}\" = ROUND(COALESCE(\"{column}\", 0)::numeric, {decimals});\n" +
            $"ALTER TABLE {schema}.\"{table}\"\n" +
            $"    ALTER COLUMN \"{column}\" TYPE {targetType}\n" +
            $"    USING ROUND(COALESCE(\"{column}\", 0)::numeric, {decimals});");
    }

    private static List<(string Table, string Column, int? CurrentScale)> ListNumericColumns(
        DbContext context,
        string schema)
    {
        var connection = context.Database.GetDbConnection();
        var wasOpen = connection.State == ConnectionState.Open;
        // The context's own connection is reused. It is opened only if it was closed, and finally
        // closes it only in that case, so a connection the caller already opened stays open.
        if (!wasOpen)
        {
            connection.Open();
        }

        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText =
                "SELECT table_name, column_name, numeric_scale\n" +
                "FROM information_schema.columns\n" +
                "WHERE table_schema = @schema\n" +
                "  AND data_type IN ('numeric', 'decimal', 'real', 'double precision')";
            var schemaParam = cmd.CreateParameter();
            schemaParam.ParameterName = "schema";
            schemaParam.Value = schema;
            cmd.Parameters.Add(schemaParam);

            var result = new List<(string Table, string Column, int? CurrentScale)>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A NULL scale stays null rather than 0, so the column never matches a target
                // scale and is always altered.
                int? scale = reader.IsDBNull(2) ? null : Convert.ToInt32(reader.GetValue(2));
                result.Add((reader.GetString(0), reader.GetString(1), scale));
            }

            return result;
        }
        finally
        {
            if (!wasOpen)
            {
                connection.Close();
            }
        }
    }
}
