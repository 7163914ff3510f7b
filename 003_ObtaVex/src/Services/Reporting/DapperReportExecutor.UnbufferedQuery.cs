using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Entities;
using ObtaVex.Services.Interfaces;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace ObtaVex.Services.Reporting
{
    public sealed partial class DapperReportExecutor
    {
        /// <summary>
        /// Executes a query and yields rows one at a time. A new Npgsql connection is opened for the
        /// enumeration and disposed after the enumerator is disposed (or after the producer stops
        /// when the loop exits). <see cref="SqlMapper.QueryUnbufferedAsync{T}"/> maps each row to
        /// <typeparamref name="T"/> in turn; the producer never holds the full result set.
        /// </summary>
        public async IAsyncEnumerable<T> StreamQueryAsync<T>(
            string sql,
            DynamicParameters? parameters,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Each enumeration opens its own connection, so two streams can run at once without
            // sharing a connection; `await using` disposes it when the enumerator is disposed or
            // the loop ends.
            await using var connection = _connectionFactory.CreateConnection();
            await connection.OpenAsync(cancellationToken);
            // The token is passed by `WithCancellation` because the mapping call here takes no
            // token; without it, cancelling would only take effect between rows at the caller.
            await foreach (var item in connection
                               .QueryUnbufferedAsync<T>(sql, parameters)
                               .WithCancellation(cancellationToken))
            {
                // Yielding inside the loop keeps the reader open until the consumer asks for the
                // next row, so a slow consumer holds the connection that long.
                yield return item;
            }
        }
    }
}
