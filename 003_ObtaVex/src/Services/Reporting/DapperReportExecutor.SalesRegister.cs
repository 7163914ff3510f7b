/*
 * Streams a combined sales register by running up to two queries one after the other, sales first
 * and returns second. Each query is built by the SQL builder and read as the same row type through
 * the same mapper.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ObtaVex.Services.Reporting
{
    public sealed partial class DapperReportExecutor
    {
        /// <summary>
        /// Streams the sales rows and then the sales-return rows, mapping each one to a
        /// <see cref="ReportDisplayRow"/>.
        /// </summary>
        public async IAsyncEnumerable<ReportDisplayRow> StreamSalesRegisterAsync(
            ReportQueryParameters parameters,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // If both flags are false, the method builds and runs no query and the sequence ends
            // empty.
            if (parameters.IncludeSales)
            {
                var (sql, dp) = SalesRegisterSqlBuilder.BuildSalesQuery(parameters);
                var source = StreamQueryAsync<SalesRegisterSqlRow>(sql, dp, cancellationToken);
                // Rows are yielded as they arrive, so the returns query starts only after the
                // caller has consumed every sales row.
                await foreach (var row in source)
                    yield return MapSalesRow(row);
            }

            if (parameters.IncludeSalesReturn)
            {
                // Return rows are read into SalesRegisterSqlRow and mapped by MapSalesRow just
                // like sales rows.
                var (sql, dp) = SalesRegisterSqlBuilder.BuildSalesReturnQuery(parameters);
                var source = StreamQueryAsync<SalesRegisterSqlRow>(sql, dp, cancellationToken);
                await foreach (var row in source)
                    yield return MapSalesRow(row);
            }
        }
    }
}
