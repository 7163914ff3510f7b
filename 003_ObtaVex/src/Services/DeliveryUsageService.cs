/*
 * Keeps per-month delivery counters in master."DeliveryUsageMonths", keyed by the first day of a
 * local month. Each WhatsApp or email send adds one to the current month through an upsert.
 * E-invoice and e-way bill counts are instead rebuilt from the GST compliance outbox whenever
 * PrepareSnapshotAsync runs, and are then listed with the send counters. Every path first calls
 * EnsureTable, which creates the table once per instance under a lock. Database errors are
 * swallowed so that recording and listing never throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Monthly counts of WhatsApp/email sends and exported e-invoice / e-way bill operations.
/// </summary>
public sealed class DeliveryUsageService
{
    private readonly IDatabaseManager _database;
    /// <summary>
    /// Set once the CREATE TABLE has run for this instance, so later calls skip that round trip;
    /// _gate serialises the first creation.
    /// </summary>
    private bool _tableReady;
    private readonly object _gate = new();

    public DeliveryUsageService(IDatabaseManager database)
    {
        _database = database;
    }

    public void RecordWhatsApp() => Record(whatsApp: 1, email: 0);
    public void RecordEmail() => Record(whatsApp: 0, email: 1);

    /// <summary>
    /// Upserts the row for the current local month, adding to the WhatsApp and email counters. A
    /// new row starts its government counts at 0, and a conflict leaves them untouched. Any
    /// failure, including table creation, is swallowed.
    /// </summary>
    private void Record(int whatsApp, int email)
    {
        if (whatsApp == 0 && email == 0) return;
        try
        {
            EnsureTable();
            // The key is the first day of today's local month, matching the local-month rule
            // MonthOf applies to outbox rows.
            var month = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
            var now = DateTime.Now;
            using var db = _database.GetMasterContext();
            db.Database.ExecuteSqlRaw(@"INSERT INTO master.""DeliveryUsageMonths""
    (""MonthStart"", ""WhatsAppCount"", ""EmailCount"", ""EInvoiceCount"", ""EWayBillCount"", ""UpdatedAt"")
VALUES (@month, @whatsApp, @email, 0, 0, @now)
ON CONFLICT (""MonthStart"") DO UPDATE SET
    ""WhatsAppCount"" = master.""DeliveryUsageMonths"".""WhatsAppCount"" + @whatsApp,
    ""EmailCount"" = master.""DeliveryUsageMonths"".""EmailCount"" + @email,
    ""UpdatedAt"" = @now;",
                DateParameter("month", month),
                new NpgsqlParameter("whatsApp", whatsApp),
                new NpgsqlParameter("email", email),
                new NpgsqlParameter("now", now));
        }
        catch
        {
            // Telemetry must never block a delivery the shopkeeper already chose to send.
        }
    }

    /// <summary>
    /// Refreshes the government counts, then reads every stored month; a failed refresh leaves the
    /// stored counts as they were.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryUsageSnapshot>> PrepareSnapshotAsync()
    {
        try
        {
            await RefreshGovernmentCountsAsync();
        }
        catch
        {
            // The card should still show the last successfully refreshed monthly rows.
        }
        return await ListAsync();
    }

    /// <summary>
    /// Recomputes the monthly e-invoice and e-way bill counts from exported or completed outbox rows.
    /// </summary>
    private async Task RefreshGovernmentCountsAsync()
    {
        EnsureTable();
        await using var yearDb = _database.GetUnfilteredYearContext();
        // Loads only exported or completed outbox rows for the three generation operations,
        // projecting just the operation and creation time.
        var counted = await yearDb.GstComplianceOutbox.AsNoTracking()
            .Where(x => x.Status == "Exported" || x.Status == "Completed")
            .Where(x => x.Operation == "GenerateEInvoice" || x.Operation == "GenerateEWayBill" || x.Operation == "GenerateEWayBillPortalUpload")
            .Select(x => new { x.Operation, x.CreatedUtc })
            .ToListAsync();

        var counts = new Dictionary<DateOnly, (int EInvoice, int EWay)>();
        foreach (var row in counted)
        {
            var month = MonthOf(row.CreatedUtc);
            // A missing month leaves value at (0, 0); the tuple is a copy, so it is written back
            // after incrementing.
            counts.TryGetValue(month, out var value);
            // Both e-way bill operations fall into the else branch. For example, two
            // GenerateEInvoice rows and one GenerateEWayBillPortalUpload row in one month give (2,
            // 1).
            if (row.Operation == "GenerateEInvoice") value.EInvoice++;
            else value.EWay++;
            counts[month] = value;
        }

        await using var db = _database.GetMasterContext();
        // Stored months are read before the upserts, so months with no counted outbox rows can be
        // zeroed afterwards.
        var existingMonths = await db.DeliveryUsageMonths.AsNoTracking().Select(x => x.MonthStart).ToListAsync();
        var now = DateTime.Now;
        const string schema = "master";
        foreach (var item in counts)
        {
            // Government counts are overwritten rather than added, so repeating the refresh gives
            // the same figures, and the WhatsApp and email counts of existing rows stay as
            // recorded. Only the schema name is interpolated; all values go through parameters.
            await db.Database.ExecuteSqlRawAsync(@$"INSERT INTO {schema}.""DeliveryUsageMonths""
    (""MonthStart"", ""WhatsAppCount"", ""EmailCount"", ""EInvoiceCount"", ""EWayBillCount"", ""UpdatedAt"")
VALUES (@month, 0, 0, @eInvoice, @eWay, @now)
ON CONFLICT (""MonthStart"") DO UPDATE SET
    ""EInvoiceCount"" = @eInvoice,
    ""EWayBillCount"" = @eWay,
    ""UpdatedAt"" = @now;",
                DateParameter("month", item.Key),
                new NpgsqlParameter("eInvoice", item.Value.EInvoice),
                new NpgsqlParameter("eWay", item.Value.EWay),
                new NpgsqlParameter("now", now));
        }

        // Stored months with no qualifying outbox rows get zero e-invoice and e-way counts, so a
        // month's figures fall once its outbox rows stop qualifying.
        foreach (var month in existingMonths.Select(DateOnly.FromDateTime).Where(x => !counts.ContainsKey(x)))
        {
            await db.Database.ExecuteSqlRawAsync(@$"UPDATE {schema}.""DeliveryUsageMonths""
   SET ""EInvoiceCount"" = 0,
       ""EWayBillCount"" = 0,
       ""UpdatedAt"" = @now
 WHERE ""MonthStart"" = @month;",
                DateParameter("month", month),
                new NpgsqlParameter("now", now));
        }
    }

    /// <summary>
    /// Lists the newest month first; any failure returns an empty list instead of throwing.
    /// </summary>
    private async Task<IReadOnlyList<DeliveryUsageSnapshot>> ListAsync()
    {
        try
        {
            EnsureTable();
            await using var db = _database.GetMasterContext();
            var rows = await db.DeliveryUsageMonths.AsNoTracking()
                .OrderByDescending(x => x.MonthStart)
                .ToListAsync();
            return rows.Select(x => new DeliveryUsageSnapshot
            {
                MonthStart = DateOnly.FromDateTime(x.MonthStart),
                WhatsAppCount = x.WhatsAppCount,
                EmailCount = x.EmailCount,
                EInvoiceCount = x.EInvoiceCount,
                EWayBillCount = x.EWayBillCount
            }).ToList();
        }
        catch
        {
            return Array.Empty<DeliveryUsageSnapshot>();
        }
    }

    /// <summary>
    /// Double-checked locking: the unlocked test keeps later calls cheap, and the second test stops
    /// a thread that waited on the lock from running the DDL again. If the command throws, the flag
    /// stays false and the next call retries.
    /// </summary>
    private void EnsureTable()
    {
        if (_tableReady) return;
        lock (_gate)
        {
            if (_tableReady) return;
            using var db = _database.GetMasterContext();
            const string schema = "master";
            db.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {schema}.""DeliveryUsageMonths"" (
    ""MonthStart"" date PRIMARY KEY,
    ""WhatsAppCount"" integer NOT NULL DEFAULT 0,
    ""EmailCount"" integer NOT NULL DEFAULT 0,
    ""EInvoiceCount"" integer NOT NULL DEFAULT 0,
    ""EWayBillCount"" integer NOT NULL DEFAULT 0,
    ""UpdatedAt"" timestamp without time zone NOT NULL DEFAULT NOW()
);");
            _tableReady = true;
        }
    }

    /// <summary>
    /// Unspecified times are taken as UTC and then converted to local time before the month is
    /// read. For example, a row created at 20:00 UTC on a month's last day counts in the next month
    /// on a UTC+05:30 machine.
    /// </summary>
    private static DateOnly MonthOf(DateTime createdUtc)
    {
        var utc = createdUtc.Kind switch
        {
            DateTimeKind.Utc => createdUtc,
            DateTimeKind.Local => createdUtc.ToUniversalTime(),
            _ => DateTime.SpecifyKind(createdUtc, DateTimeKind.Utc)
        };
        var local = utc.ToLocalTime();
        return new DateOnly(local.Year, local.Month, 1);
    }

    /// <summary>
    /// Typed explicitly as date so the DateOnly value binds to the date MonthStart column.
    /// </summary>
    private static NpgsqlParameter DateParameter(string name, DateOnly month) =>
        new(name, NpgsqlTypes.NpgsqlDbType.Date) { Value = month };
}

public sealed class DeliveryUsageSnapshot
{
    public DateOnly MonthStart { get; set; }
    public int WhatsAppCount { get; set; }
    public int EmailCount { get; set; }
    public int EInvoiceCount { get; set; }
    public int EWayBillCount { get; set; }
    /// <summary>
    /// Formatted with the current culture, giving an abbreviated month name and a four-digit year.
    /// </summary>
    public string MonthLabel => MonthStart.ToString("MMM-yyyy");
}
