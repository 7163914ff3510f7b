using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Npgsql;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Operation-scoped cancellation for report data queries. Each export or preview opens a session;
/// database connections are registered with it and their PostgreSQL backend pids are captured
/// while the connections are open. Cancelling trips the session's token and interrupts every
/// registered backend server-side.
/// </summary>
public sealed class ReportQuerySession : IDisposable
{
    /// <summary>
    /// AsyncLocal makes the session follow the operation's async flow, and a value set in a child
    /// flow does not reach the parent.
    /// </summary>
    private static readonly AsyncLocal<ReportQuerySession?> Active = new();
    private static readonly AsyncLocal<int> Suppress = new();

    private readonly ConcurrentDictionary<int, byte> _pids = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Cancellation signal for the current operation.</summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Opens a session for the calling thread, replacing any session left behind by an operation
    /// whose cleanup did not run.
    /// </summary>
    public static ReportQuerySession Start()
    {
        ReportQuerySession session = new();
        Active.Value = session;
        return session;
    }

    /// <summary>The calling thread's session, if one is active.</summary>
    public static ReportQuerySession? Current => Active.Value;

    /// <summary>Throws when the calling thread's operation has been cancelled.</summary>
    public static void ThrowIfCancellationRequested() =>
        Active.Value?.Token.ThrowIfCancellationRequested();

    /// <summary>
    /// Captures an open connection's PostgreSQL backend pid so it can be cancelled later (Npgsql
    /// pooling keeps asynchronously closed connections alive for reuse, so closing the parent
    /// command does not itself end a query still running on a child connection).
    /// </summary>
    public static void Register(DbConnection connection)
    {
        ReportQuerySession? session = Active.Value;
        // Nothing is registered without an active session, while suppressed, or on a connection
        // that is not open.
        if (session is null || Suppress.Value != 0 || connection.State != ConnectionState.Open)
        {
            return;
        }

        if (connection is not NpgsqlConnection npgsql)
        {
            return;
        }

        // Raising the suppression count makes the pid query's own connection work skip
        // registration if it reaches Register again, so it cannot recurse; the finally block
        // always lowers the count.
        Suppress.Value++;
        try
        {
            using NpgsqlCommand command = npgsql.CreateCommand();
            command.CommandText = "SELECT pg_backend_pid()";
            int pid = Convert.ToInt32(command.ExecuteScalar());
            // Only positive pids are kept; the dictionary is used as a set, so a pid is stored
            // once.
            if (pid > 0)
            {
                session._pids.TryAdd(pid, 0);
            }
        }
        catch
        {
            // Registration is best effort.
        }
        finally
        {
            Suppress.Value--;
        }
    }

    /// <summary>
    /// Cancels the operation: interrupts the registered backends (opening a fresh connection for
    /// that, since the session thread may be blocked inside a query) and trips the token.
    /// </summary>
    public void Cancel()
    {
        // A second Cancel returns here, so the backends are interrupted at most once per session.
        if (_cts.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // The token is cancelled before any server round trip, so waiting code sees
            // cancellation even if the database cannot be reached.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // The keys are copied into a snapshot because Register can still add pids on another
        // thread while this loop runs.
        int[] pids = _pids.Keys.ToArray();
        if (pids.Length == 0)
        {
            return;
        }

        // Suppression stops the cancel connection from being registered, so that connection's own
        // backend is never added to the pid set.
        Suppress.Value++;
        try
        {
            using NpgsqlConnection connection = new(DatabaseConnectionSettings.GetConnectionString());
            connection.Open();
            foreach (int pid in pids)
            {
                using NpgsqlCommand cancel = connection.CreateCommand();
                cancel.CommandText = "SELECT pg_cancel_backend(@pid)";
                cancel.Parameters.AddWithValue("pid", pid);
                cancel.ExecuteScalar();
            }
        }
        catch
        {
            // Server-side cancellation is best effort; the token is already cancelled.
        }
        finally
        {
            Suppress.Value--;
        }
    }

    /// <summary>
    /// True when the exception terminates a canceled operation rather than reporting a genuine
    /// failure: a cancellation signal or PostgreSQL's query-canceled error (SQLSTATE 57014).
    /// </summary>
    public static bool IsCancellation(Exception? exception)
    {
        // The loop walks inner exceptions, so a cancellation wrapped by other exceptions still
        // counts.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OperationCanceledException)
            {
                return true;
            }

            if (current is PostgresException { SqlState: "57014" })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Closes the session, leaving the thread without one.</summary>
    public void Dispose()
    {
        // Only clear the slot if it still holds this session, so disposing an old session never
        // removes a newer one.
        if (ReferenceEquals(Active.Value, this))
        {
            Active.Value = null;
        }

        _cts.Dispose();
    }
}
