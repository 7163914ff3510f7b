/*
 * Exports queued GST compliance work as JSON files for manual upload to the government portals,
 * after first importing any portal responses saved since the last run. RunOnceAsync picks a path
 * from the provider mode. Provider modes hand the whole cycle to a provider agent. ManualJson runs
 * the response import, then e-Invoice export, then e-Way Bill export. Any other mode stops with a
 * message. Work comes from GstComplianceOutbox rows: a row is claimed as Processing with a
 * ten-minute lock under this instance's worker id, then marked Exported or Failed, and the result
 * is copied onto the linked sales invoice's e-Invoice or e-Way status. Generate-IRN rows can be
 * packed into size-capped bulk array files with a TSV map and a readme; all other work is written
 * as one file per row.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.ServiceHost;

/// <summary>
/// Worker-slot-driven e-Invoice and e-Way Bill export (manual JSON mode).
/// Responses are imported before each export pass.
/// </summary>
public sealed class EInvoiceManualExportAgent
{
    /// <summary>
    /// Read on every call for the enabled flag, provider mode, export and response folders, bulk
    /// limits and the e-Way switch.
    /// </summary>
    private readonly EInvoiceAutomationSettings _settings;
    /// <summary>
    /// Written into LockedBy when rows are claimed. It combines machine name, process id and a
    /// fresh GUID, so two agents in the same process still get different ids.
    /// </summary>
    private readonly string _workerId =
        $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";
    /// <summary>
    /// All seven e-Way operation names, used by ListPendingAsync to filter rows and to pick the
    /// category. ExportEWayBillWorkAsync spells the same names out in its own query, so a new
    /// operation has to be added in both places.
    /// </summary>
    private static readonly string[] EWayOperations =
    {
        "GenerateEWayBill", "GenerateEWayBillPortalUpload", "UpdateEWayBillPartB", "UpdateEWayBillTransporter",
        "ExtendEWayBill", "CancelEWayBill", "CloseEWayBill"
    };

    /// <summary>
    /// Used by ToCompactJsonObject to re-serialize invoice JSON without indentation, which shrinks
    /// each payload before bulk packing.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public EInvoiceManualExportAgent(EInvoiceAutomationSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Blocks on RunOnceAsync. Any exception, with its inner messages flattened by FormatException,
    /// is logged and returned as the result text rather than thrown, so a caller must read the
    /// string to detect failure.
    /// </summary>
    public string RunOnce(EInvoiceProcessOptions? options = null)
    {
        try
        {
            return RunOnceAsync(options).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            var msg = $"e-Invoice export failed: {FormatException(ex)}";
            ServiceHostLog.Error(msg);
            return msg;
        }
    }

    public async Task<string> RunOnceAsync(
        EInvoiceProcessOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // A null argument means the defaults of EInvoiceProcessOptions.
        options ??= new EInvoiceProcessOptions();

        if (!_settings.Enabled)
        {
            return "e-Invoice is disabled.";
        }

        // Provider modes are matched case-insensitively. The provider agent owns the whole cycle,
        // so nothing below runs, not even the response import.
        if (string.Equals(_settings.ProviderMode, "WhiteBooks", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_settings.ProviderMode, "ProviderApi", StringComparison.OrdinalIgnoreCase))
        {
            var provider = new WhiteBooksProviderAgent(_settings);
            return await provider.RunOnceAsync(options, cancellationToken).ConfigureAwait(false);
        }

        // A mode that is neither a provider mode nor ManualJson ends here without touching the
        // database or the export folder.
        if (!string.Equals(_settings.ProviderMode, "ManualJson", StringComparison.OrdinalIgnoreCase))
        {
            return $"Provider mode '{_settings.ProviderMode}' is configured; no paid provider adapter is enabled in this build.";
        }

        // The headless service container must be ready before GetRequiredService is called below.
        HeadlessReportServiceBootstrap.EnsureInitialized();

        // Import runs first, so responses saved since the last pass update invoices and queue rows
        // before any new files are written.
        var importService = new EInvoiceResponseImportService(_settings);
        var import = await importService
            .ImportAvailableAsync(cancellationToken)
            .ConfigureAwait(false);

        // An import-only cycle returns just the import counts; no export folder is created and no
        // rows are claimed.
        if (options.ImportResponsesOnly)
        {
            var importOnlyMsg =
                $"e-Invoice responses: imported={import.Imported}, skipped={import.Skipped}, failed={import.Failed} " +
                $"(export skipped — import-only cycle).";
            ServiceHostLog.Info(importOnlyMsg);
            return importOnlyMsg;
        }

        var db = HeadlessReportServiceBootstrap.GetRequiredService<IDatabaseManager>();
        var firm = HeadlessReportServiceBootstrap.GetRequiredService<IFirmContextService>();
        var builder = new EInvoiceJsonService(db, firm, _settings.EnforceThirtyDayReportingLimit);

        // Both e-Invoice and e-Way files go under this root, which is created if it does not
        // exist.
        var exportRoot = ResolveExportDirectory();
        Directory.CreateDirectory(exportRoot);

        var exported = 0;
        var failed = 0;
        var bulkFiles = 0;
        var bulkHint = string.Empty;

        // Counts stay at zero when a branch is skipped, and the summary still reports them.
        if (options.ProcessEInvoice)
        {
            (exported, failed, bulkFiles, bulkHint) = await ExportEInvoiceWorkAsync(
                    db, builder, exportRoot, options, cancellationToken)
                .ConfigureAwait(false);
        }

        var (ewayExported, ewayFailed) = (0, 0);
        // The request and the ServiceHost setting must both allow e-Way. If only the request asks
        // for it, a warning is logged and the e-Way rows are left untouched.
        if (options.ProcessEWayBill && _settings.EWayBillEnabled)
        {
            (ewayExported, ewayFailed) = await ExportEWayBillWorkAsync(
                    db, firm, exportRoot, options, cancellationToken)
                .ConfigureAwait(false);
        }
        else if (options.ProcessEWayBill && !_settings.EWayBillEnabled)
        {
            ServiceHostLog.Warn("e-Way Bill queue items were skipped because e-Way Bill export is disabled in ServiceHost settings.");
        }

        // The bulk part appears only when at least one bulk file was written in this pass.
        var bulkPart = bulkFiles > 0 ? $" bulk-files={bulkFiles} (NIC max ~2 MB each); upload folder={bulkHint};" : string.Empty;
        var summary =
            $"e-Invoice manual JSON: responses imported={import.Imported}, skipped={import.Skipped}, failed={import.Failed};" +
            $" IRN exported={exported}, IRN validation-failed={failed};{bulkPart}" +
            $" EWB exported={ewayExported}, EWB validation-failed={ewayFailed}, folder={exportRoot}";
        ServiceHostLog.Info(summary);
        return summary;
    }

    /// <summary>Pending awaiting-response items for the GST Compliance Queue grid.</summary>
    public static async Task<List<GstComplianceQueueItem>> ListPendingAsync(
        bool includeEInvoice,
        bool includeEWayBill,
        int? documentId = null,
        CancellationToken cancellationToken = default)
    {
        // Static, so it builds its own database access from the headless container instead of
        // using the instance settings.
        HeadlessReportServiceBootstrap.EnsureInitialized();
        var db = HeadlessReportServiceBootstrap.GetRequiredService<IDatabaseManager>();
        await using var year = db.GetActiveYearContext();
        var now = DateTime.UtcNow;

        var operations = new List<string>();
        if (includeEInvoice)
        {
            operations.Add("GenerateEInvoice");
            operations.Add("CancelEInvoice");
        }

        if (includeEWayBill)
        {
            operations.AddRange(EWayOperations);
        }

        // With neither category requested, an empty list is returned without querying.
        if (operations.Count == 0)
        {
            return new List<GstComplianceQueueItem>();
        }

        // Unlike the export queries, this list always shows Failed and ValidationFailed rows so
        // the user can tick them for retry. Processing rows show only after their lock has
        // expired, and rows whose NextAttemptUtc is still in the future are hidden.
        var query = year.GstComplianceOutbox.AsNoTracking()
            .Where(x => operations.Contains(x.Operation))
            .Where(x => x.Status == "Pending" || x.Status == "Failed" || x.Status == "ValidationFailed"
                || (x.Status == "Processing" && x.LockedUntilUtc < now))
            .Where(x => x.NextAttemptUtc == null || x.NextAttemptUtc <= now);

        if (documentId.HasValue)
        {
            query = query.Where(x => x.DocumentId == documentId.Value);
        }

        // Oldest rows come first, and at most 2000 are loaded.
        var rows = await query.OrderBy(x => x.CreatedUtc).Take(2000)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // DocumentId is looked up as a sales invoice id, with one query for all headers.
        var invoiceIds = rows.Select(r => r.DocumentId).Distinct().ToList();
        Dictionary<int, (string InvoiceNo, DateTime InvoiceDate)> invoices = new();
        if (invoiceIds.Count > 0)
        {
            invoices = await year.SalesInvoices.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, i => (i.InvoiceNo, i.InvoiceDate), cancellationToken)
                .ConfigureAwait(false);
        }

        return rows.Select(r =>
            {
                // When the invoice is missing, TryGetValue leaves the tuple at its default. A null
                // number then shows as "#42" for document 42, and the default date shows as null.
                invoices.TryGetValue(r.DocumentId, out var header);
                var isEway = EWayOperations.Contains(r.Operation);
                // IsSelected starts true, so every listed row is preselected.
                return new GstComplianceQueueItem
                {
                    OutboxId = r.Id,
                    DocumentId = r.DocumentId,
                    DocumentNo = string.IsNullOrWhiteSpace(header.InvoiceNo)
                        ? $"#{r.DocumentId}"
                        : header.InvoiceNo,
                    DocumentDate = header.InvoiceDate == default ? null : header.InvoiceDate,
                    Operation = r.Operation,
                    OperationLabel = GetOperationLabel(r.Operation),
                    Category = isEway ? "e-Way Bill" : "e-Invoice",
                    Status = r.Status,
                    CreatedUtc = r.CreatedUtc,
                    LastError = r.LastErrorMessage,
                    IsSelected = true
                };
            })
            .ToList();
    }

    /// <summary>
    /// Claims generate and cancel IRN rows and sends them to bulk or single-file export. It returns
    /// the combined counts plus the bulk file count and upload hint.
    /// </summary>
    private async Task<(int Exported, int Failed, int BulkFiles, string BulkHint)> ExportEInvoiceWorkAsync(
        IDatabaseManager db,
        EInvoiceJsonService builder,
        string exportRoot,
        EInvoiceProcessOptions options,
        CancellationToken cancellationToken)
    {
        await using var year = db.GetActiveYearContext();
        var now = DateTime.UtcNow;
        // Null when no ids were supplied. Then only Pending rows and Processing rows with an
        // expired lock qualify. With ids, Failed and ValidationFailed rows also qualify, but only
        // those ids.
        var selected = options.OutboxIds?.ToHashSet();
        // Bulk output needs both the caller's request and the setting.
        var bulkMode = options.ExportIrnAsBulkArray && _settings.BulkIrnExportEnabled;
        // NIC bulk upload allows at most ~2 MB per JSON file; packing uses this soft limit.
        var defaultBulkMax = _settings.BulkMaxFileBytes <= 0 ? 1_900_000 : _settings.BulkMaxFileBytes;
        // A missing or zero setting becomes 1,900,000. The result is then clamped, so 3,000,000
        // becomes 2,097,152 and 100,000 becomes 262,144.
        var bulkMaxBytes = Math.Clamp(defaultBulkMax, 262_144, 2_097_152);
        // With explicit ids the cap is their count; otherwise it is 2000 rows in bulk mode and 25
        // in single-file mode.
        var take = selected?.Count ?? (bulkMode ? 2000 : 25);

        // Because && binds tighter than ||, the status filter reads: Pending, or Processing with
        // an expired lock, or selected and Failed or ValidationFailed.
        var query = year.GstComplianceOutbox
            .Where(x => x.Operation == "GenerateEInvoice" || x.Operation == "CancelEInvoice")
            .Where(x => x.Status == "Pending" || x.Status == "Processing" && x.LockedUntilUtc < now
                || selected != null && (x.Status == "Failed" || x.Status == "ValidationFailed"))
            .Where(x => x.NextAttemptUtc == null || x.NextAttemptUtc <= now);

        if (selected != null)
        {
            query = query.Where(x => selected.Contains(x.Id));
        }

        // Only id and operation are fetched here; each row is reloaded and tracked when it is
        // processed.
        var candidateIds = await query
            .OrderBy(x => x.CreatedUtc)
            .Select(x => new { x.Id, x.Operation })
            .Take(take)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var irnIds = candidateIds
            .Where(x => x.Operation == "GenerateEInvoice")
            .Select(x => x.Id)
            .ToList();
        var cancelIds = candidateIds
            .Where(x => x.Operation == "CancelEInvoice")
            .Select(x => x.Id)
            .ToList();

        var exported = 0;
        var failed = 0;
        var bulkFiles = 0;
        var bulkHint = string.Empty;

        // Only generate rows are bulk-packed. Cancellations always go out as single files after
        // the IRN rows.
        if (bulkMode && irnIds.Count > 0)
        {
            (exported, failed, bulkFiles, bulkHint) = await ExportGenerateIrnAsBulkAsync(
                    year, builder, exportRoot, irnIds, bulkMaxBytes, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // Single-file mode: each row reports whether it wrote a file and whether it failed
            // validation.
            foreach (var id in irnIds)
            {
                var (wrote, invalid) = await ExportSingleEInvoiceOutboxAsync(
                        year, builder, exportRoot, id, cancellationToken)
                    .ConfigureAwait(false);
                if (wrote)
                {
                    exported++;
                }

                if (invalid)
                {
                    failed++;
                }
            }
        }

        // Cancel rows use the stored request JSON, so they never go through the invoice builder.
        foreach (var id in cancelIds)
        {
            var (wrote, invalid) = await ExportSingleEInvoiceOutboxAsync(
                    year, builder, exportRoot, id, cancellationToken)
                .ConfigureAwait(false);
            if (wrote)
            {
                exported++;
            }

            if (invalid)
            {
                failed++;
            }
        }

        return (exported, failed, bulkFiles, bulkHint);
    }

    /// <summary>
    /// Works in two phases. First it builds and checks every invoice. Then it packs the survivors
    /// into files and marks them exported one batch at a time. Rows that fail in the first phase
    /// are marked Failed and kept out of every file.
    /// </summary>
    private async Task<(int Exported, int Failed, int BulkFiles, string BulkHint)> ExportGenerateIrnAsBulkAsync(
        YearDbContext year,
        EInvoiceJsonService builder,
        string exportRoot,
        IReadOnlyList<long> candidateIds,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var built = new List<BuiltIrnPayload>();
        var failed = 0;

        foreach (var id in candidateIds)
        {
            // The reload also checks the operation, so a row that vanished or changed operation is
            // skipped without being counted.
            var work = await year.GstComplianceOutbox.FirstOrDefaultAsync(
                    x => x.Id == id && x.Operation == "GenerateEInvoice",
                    cancellationToken)
                .ConfigureAwait(false);
            if (work == null)
            {
                continue;
            }

            // The claim is made in memory on a tracked entity. It is saved by the next
            // SaveChangesAsync on this context, for example in TryFailOutboxAsync or
            // SetInvoiceStatusAsync, because SaveChanges commits all tracked changes.
            work.Status = "Processing";
            work.LockedBy = _workerId;
            work.LockedUntilUtc = now.AddMinutes(10);
            // AttemptCount rises on every claim, including claims that end in failure.
            work.AttemptCount++;

            var result = await builder.BuildSalesInvoiceAsync(
                    work.DocumentId,
                    cancellationToken)
                .ConfigureAwait(false);

            // A validation failure marks the row Failed with code "validation" and moves on to the
            // next candidate.
            if (!result.IsValid)
            {
                await TryFailOutboxAsync(
                        year,
                        work.Id,
                        "validation",
                        ValidationMessage(result.Errors),
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);
                failed++;
                continue;
            }

            // Compaction parses the JSON and re-serializes it. Unparsable JSON or a non-object
            // root gives null and the "json" failure code.
            var compact = ToCompactJsonObject(result.Json);
            if (string.IsNullOrWhiteSpace(compact))
            {
                await TryFailOutboxAsync(
                        year,
                        work.Id,
                        "json",
                        "Could not compact invoice JSON for bulk export.",
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);
                failed++;
                continue;
            }

            // The limit is in bytes, so multi-byte characters make this count larger than the
            // string length.
            var utf8 = System.Text.Encoding.UTF8.GetByteCount(compact);
            // An invoice above the limit could never fit in any batch, so it is failed with
            // "bulk_size" and also logged as a warning.
            if (utf8 > maxBytes)
            {
                var oversizeMsg =
                    $"Invoice {work.DocumentId}: single JSON is {utf8:N0} bytes (> bulk soft limit {maxBytes:N0}). " +
                    "NIC bulk upload max is ~2 MB per file — reduce lines/e-Way data or export one-by-one.";
                await TryFailOutboxAsync(
                        year,
                        work.Id,
                        "bulk_size",
                        oversizeMsg,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false);
                ServiceHostLog.Warn(oversizeMsg);
                failed++;
                continue;
            }

            // Used only in the TSV map. A blank number falls back to, for example, "invoice-17".
            var invoiceNo = string.IsNullOrWhiteSpace(result.DocumentNumber)
                ? $"invoice-{work.DocumentId}"
                : result.DocumentNumber;

            built.Add(new BuiltIrnPayload(work.Id, work.DocumentId, invoiceNo, compact, utf8));
        }

        var exported = 0;

        // Packing keeps candidate order, which is oldest-first from the query.
        var batches = PackIntoBulkBatches(built, maxBytes);
        var batchNo = 0;
        var writtenFiles = new List<string>();
        foreach (var batch in batches)
        {
            batchNo++;
            // The timestamp is local time to the second. The three-digit batch number keeps files
            // from the same second distinct and in sort order.
            var bulkFileName = $"einvoice-bulk-{DateTime.Now:yyyyMMdd-HHmmss}-batch{batchNo:D3}.json";
            var bulkPath = Path.Combine(exportRoot, bulkFileName);
            var bulkArray = BuildJsonArray(batch.Select(x => x.CompactJson));
            await File.WriteAllTextAsync(bulkPath, bulkArray, cancellationToken).ConfigureAwait(false);
            writtenFiles.Add(bulkPath);

            // batch001.json gets batch001.outbox.tsv beside it. Each line holds invoice number,
            // document id and outbox id, tab-separated, so portal results can be traced back to
            // rows.
            var mapPath = Path.ChangeExtension(bulkPath, ".outbox.tsv");
            await File.WriteAllLinesAsync(
                    mapPath,
                    batch.Select(x => $"{x.DocumentNumber}\t{x.DocumentId}\t{x.OutboxId}"),
                    cancellationToken)
                .ConfigureAwait(false);

            foreach (var item in batch)
            {
                // Sets the invoice's e-Invoice status and saves at once.
                await SetInvoiceStatusAsync(year, item.DocumentId, "Exported", cancellationToken).ConfigureAwait(false);

                var entity = await year.GstComplianceOutbox.FirstOrDefaultAsync(
                        x => x.Id == item.OutboxId,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (entity == null)
                {
                    continue;
                }

                entity.Status = "Exported";
                // Every row in a batch points at the same file. The "#bulkJson" suffix marks that
                // the path names a shared array file, not a per-invoice file.
                entity.ExportedFilePath = ToStoredPath(exportRoot, bulkPath) + "#bulkJson";
                entity.LastErrorCode = null;
                entity.LastErrorMessage = null;
                ClearLock(entity);
                exported++;
            }

            // One save per batch after its files are written, so an error in a later batch leaves
            // earlier batches already marked Exported.
            await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        if (exported > 0)
        {
            var bulkMsg =
                $"Bulk e-Invoice export: {exported} invoices in {batchNo} JSON file(s) (max ~{maxBytes:N0} bytes each) under {exportRoot}.";
            ServiceHostLog.Info(bulkMsg);
        }

        // The readme is rewritten on every bulk run and lists only this run's files, even if none
        // were written.
        await WriteBulkReadyGuideAsync(exportRoot, writtenFiles, maxBytes, ResolveResponseDirectory(), cancellationToken)
            .ConfigureAwait(false);

        var hint = $"upload each file at {exportRoot} on the NIC portal Bulk Upload page, then save responses into {ResolveResponseDirectory()}";
        // batchNo ends equal to the number of files written.
        return (exported, failed, batchNo, hint);
    }

    /// <summary>
    /// Returns (true, false) when a file was written, (false, true) on validation failure, and
    /// (false, false) when the row no longer exists.
    /// </summary>
    private async Task<(bool Wrote, bool Invalid)> ExportSingleEInvoiceOutboxAsync(
        YearDbContext year,
        EInvoiceJsonService builder,
        string exportRoot,
        long id,
        CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // Loaded by id only; the row's operation decides how its JSON is produced below.
        var work = await year.GstComplianceOutbox.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (work == null)
        {
            return (false, false);
        }

        work.Status = "Processing";
        work.LockedBy = _workerId;
        work.LockedUntilUtc = now.AddMinutes(10);
        work.AttemptCount++;

        // The IRN cancellation request (Irn, CnlRsn, CnlRem) was built when the work was queued
        // and is stored on the row.
        var result = work.Operation == "GenerateEInvoice"
            ? await builder.BuildSalesInvoiceAsync(
                    work.DocumentId,
                    cancellationToken)
                .ConfigureAwait(false)
            : FromStoredRequest(work, (ok, json, errors) => new EInvoiceJsonBuildResult(ok, json, errors, Array.Empty<string>(), string.Empty));

        // Covers both builder errors and a cancel row with no stored request.
        if (!result.IsValid)
        {
            await TryFailOutboxAsync(
                    year,
                    work.Id,
                    "validation",
                    ValidationMessage(result.Errors),
                    false,
                    cancellationToken)
                .ConfigureAwait(false);
            return (false, true);
        }

        // For example einvoice-CancelEInvoice-42-<timestamp>.json. The operation name in the file
        // name tells generate and cancel files apart.
        var fileName = $"einvoice-{work.Operation}-{work.DocumentId}-{DateTime.Now:yyyyMMdd-HHmmss}.json";
        var path = Path.Combine(exportRoot, fileName);
        await File.WriteAllTextAsync(path, result.Json, cancellationToken).ConfigureAwait(false);

        // The invoice gets Exported for a generate row and CancelExported for a cancel row.
        await SetInvoiceStatusAsync(
                year,
                work.DocumentId,
                work.Operation == "GenerateEInvoice" ? "Exported" : "CancelExported",
                cancellationToken)
            .ConfigureAwait(false);

        // EF identity resolution returns the same tracked instance as work, so null here means the
        // row was deleted; the file already written stays on disk.
        var entity = await year.GstComplianceOutbox.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (entity == null)
        {
            return (false, false);
        }

        entity.Status = "Exported";
        entity.ExportedFilePath = ToStoredPath(exportRoot, path);
        entity.LastErrorCode = null;
        entity.LastErrorMessage = null;
        ClearLock(entity);
        // This save also commits the claim fields set above if nothing saved them earlier.
        await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return (true, false);
    }

    /// <summary>
    /// Greedy packing that keeps order. It counts the two array brackets plus one comma before each
    /// item after the first. Example with a 1000-byte limit and items of 600 and 500 bytes: the
    /// first gives 602; the second would add 501 to make 1103, so the first batch closes and the
    /// second starts at 502.
    /// </summary>
    private static List<List<BuiltIrnPayload>> PackIntoBulkBatches(
        IReadOnlyList<BuiltIrnPayload> items,
        int maxBytes)
    {
        var batches = new List<List<BuiltIrnPayload>>();
        var current = new List<BuiltIrnPayload>();
        var currentBytes = 2; // '[' + ']'

        foreach (var item in items)
        {
            var sep = current.Count > 0 ? 1 : 0;
            var delta = item.Utf8Bytes + sep;
            // The Count guard means an item always starts a batch even if it is over the limit
            // alone; the caller has already removed such items.
            if (current.Count > 0 && currentBytes + delta > maxBytes)
            {
                batches.Add(current);
                current = new List<BuiltIrnPayload>();
                currentBytes = 2;
                delta = item.Utf8Bytes;
            }

            current.Add(item);
            currentBytes += delta;
        }

        if (current.Count > 0)
        {
            batches.Add(current);
        }

        return batches;
    }

    /// <summary>
    /// Joins the compact objects with single commas inside brackets, which gives the same byte
    /// layout that PackIntoBulkBatches counts.
    /// </summary>
    private static string BuildJsonArray(IEnumerable<string> compactObjects)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append('[');
        var first = true;
        foreach (var item in compactObjects)
        {
            if (!first)
            {
                sb.Append(',');
            }

            sb.Append(item);
            first = false;
        }

        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Returns null for unparsable JSON or a root that is not an object; the caller treats null as
    /// a failure.
    /// </summary>
    private static string? ToCompactJsonObject(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return JsonSerializer.Serialize(doc.RootElement, CompactJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Carries everything the writing phase needs, so no invoice is rebuilt after validation.
    /// </summary>
    private sealed record BuiltIrnPayload(
        long OutboxId,
        int DocumentId,
        string DocumentNumber,
        string CompactJson,
        int Utf8Bytes);

    /// <summary>
    /// A blank setting falls back to the shared install folder. Otherwise environment variables
    /// such as %ProgramData% are expanded, and a relative result is resolved against the current
    /// directory.
    /// </summary>
    private string ResolveResponseDirectory()
    {
        if (string.IsNullOrWhiteSpace(_settings.ResponseDirectory))
        {
            return SharedInstallPaths.GetEInvoiceResponseDirectory();
        }

        var expanded = Environment.ExpandEnvironmentVariables(_settings.ResponseDirectory.Trim());
        return Path.GetFullPath(expanded);
    }

    /// <summary>
    /// Writes READY_FOR_UPLOAD.txt in the export root, replacing any earlier copy, with upload
    /// steps, the size limit in use and the response folder to copy results into.
    /// </summary>
    private static async Task WriteBulkReadyGuideAsync(
        string bulkFolder,
        IReadOnlyList<string> writtenFiles,
        int maxBytes,
        string responseDirectory,
        CancellationToken cancellationToken)
    {
        var readmePath = Path.Combine(bulkFolder, "READY_FOR_UPLOAD.txt");
        var lines = new List<string>
        {
            "ObtaVex Manual JSON — NIC bulk IRN upload",
            "==============================================",
            string.Empty,
            "1. Upload EACH .json file below on the e-Invoice portal:",
            "   https://einvoice1.gst.gov.in  →  e-Invoice  →  Bulk Upload",
            $"   (portal limit ≈ 2 MB per file; these files are packed to ≤ {maxBytes:N0} bytes)",
            "2. Download / save the portal response JSON.",
            "3. Copy response .json into: " + responseDirectory,
            "4. Open ServiceHost → e-Invoice → Process Queue Now… (imports responses first).",
            "   IRN / Ack / Signed QR will be written back onto each sales invoice.",
            string.Empty,
            "Files in this batch:"
        };
        // Only file names are listed, since the readme sits in the same folder as the files.
        lines.AddRange(writtenFiles.Select(f => "  - " + Path.GetFileName(f)));
        lines.Add(string.Empty);
        lines.Add($"Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        await File.WriteAllLinesAsync(readmePath, lines, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Claims up to 25 e-Way rows, builds or takes their JSON, writes each to an operation
    /// subfolder, and updates both the row and the invoice's e-Way status.
    /// </summary>
    private async Task<(int Exported, int Failed)> ExportEWayBillWorkAsync(
        IDatabaseManager db,
        IFirmContextService firm,
        string exportRoot,
        EInvoiceProcessOptions options,
        CancellationToken cancellationToken)
    {
        await using var year = db.GetActiveYearContext();
        var now = DateTime.UtcNow;
        var ewayBuilder = new EWayBillJsonService(db, firm);
        var selected = options.OutboxIds?.ToHashSet();
        // Same status rule as the e-Invoice query, except that an empty id set counts as no
        // selection. The cap stays at 25 even when ids are given. Rows are loaded tracked and
        // claimed one at a time in the loop.
        var work = await year.GstComplianceOutbox
            .Where(x => x.Operation == "GenerateEWayBill"
                || x.Operation == "GenerateEWayBillPortalUpload"
                || x.Operation == "UpdateEWayBillPartB"
                || x.Operation == "UpdateEWayBillTransporter"
                || x.Operation == "ExtendEWayBill"
                || x.Operation == "CancelEWayBill"
                || x.Operation == "CloseEWayBill")
            .Where(x => x.Status == "Pending" || x.Status == "Processing" && x.LockedUntilUtc < now
                || selected != null && selected.Count > 0 && (x.Status == "Failed" || x.Status == "ValidationFailed"))
            .Where(x => x.NextAttemptUtc == null || x.NextAttemptUtc <= now)
            .Where(x => selected == null || selected.Count == 0 || selected.Contains(x.Id))
            .OrderBy(x => x.CreatedUtc)
            .Take(25)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var exported = 0;
        var failed = 0;

        foreach (var item in work)
        {
            // The claim is saved by the first SaveChangesAsync inside this iteration.
            item.Status = "Processing";
            item.LockedBy = _workerId;
            item.LockedUntilUtc = now.AddMinutes(10);
            item.AttemptCount++;

            // Both generate operations build their JSON from the saved invoice. The other operations
            // carry the request entered in the e-Way Bill window, stored on the row when it was
            // queued.
            var result = item.Operation == "GenerateEWayBill"
                ? await ewayBuilder.BuildGenerateByIrnAsync(
                        item.DocumentId,
                        cancellationToken)
                    .ConfigureAwait(false)
                : item.Operation == "GenerateEWayBillPortalUpload"
                    ? await ewayBuilder.BuildPortalBulkUploadAsync(
                            item.DocumentId,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : FromStoredRequest(item, (ok, json, errors) => new EWayBillJsonBuildResult(ok, json, errors, Array.Empty<string>(), string.Empty));

            // isEway is true, so the failure also sets the invoice's e-Way status to Failed and
            // stores the error text.
            if (!result.IsValid)
            {
                await TryFailOutboxAsync(
                        year,
                        item.Id,
                        "validation",
                        ValidationMessage(result.Errors),
                        true,
                        cancellationToken)
                    .ConfigureAwait(false);
                failed++;
                continue;
            }

            // Each operation gets its own subfolder, for example GenerateByIRN or Cancel, and
            // unknown operations go to Other.
            var folder = GetOperationFolder(item.Operation);
            var operationDir = Path.Combine(exportRoot, folder);
            Directory.CreateDirectory(operationDir);
            // Portal-upload files carry an extra "portal" part, so they are not confused with
            // generate-by-IRN files for the same invoice.
            var suffix = item.Operation == "GenerateEWayBillPortalUpload" ? "portal" : null;
            var fileName = suffix == null
                ? $"ewb-{item.Operation}-{item.DocumentId}-{DateTime.Now:yyyyMMdd-HHmmss}.json"
                : $"ewb-{item.Operation}-{suffix}-{item.DocumentId}-{DateTime.Now:yyyyMMdd-HHmmss}.json";
            var path = Path.Combine(operationDir, fileName);
            await File.WriteAllTextAsync(path, result.Json, cancellationToken).ConfigureAwait(false);

            // Only generate-by-IRN sets the invoice to Exported; every other e-Way operation sets
            // ProviderExportPending. A null error leaves the invoice's last e-Way error unchanged.
            await SetEWayStatusAsync(
                    year,
                    item.DocumentId,
                    item.Operation == "GenerateEWayBill" ? "Exported" : "ProviderExportPending",
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            // Identity resolution returns the tracked item again; null means the row was deleted,
            // and the file stays without being counted.
            var entity = await year.GstComplianceOutbox.FirstOrDefaultAsync(x => x.Id == item.Id, cancellationToken)
                .ConfigureAwait(false);
            if (entity == null)
            {
                continue;
            }

            entity.Status = "Exported";
            entity.ExportedFilePath = ToStoredPath(exportRoot, path);
            entity.LastErrorCode = null;
            entity.LastErrorMessage = null;
            ClearLock(entity);
            // Saving per row means an exception on a later row keeps earlier rows marked Exported.
            await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            exported++;
        }

        if (exported > 0)
        {
            var msg = $"Exported {exported} e-Way manual JSON file(s) under {exportRoot}.";
            ServiceHostLog.Info(msg);
        }

        return (exported, failed);
    }

    /// <summary>
    /// Marks a row Failed, clears its lock and sets the invoice status too. Its own errors are
    /// logged and swallowed, so one bad row does not stop the export loop. NextAttemptUtc is not
    /// touched, and Failed rows come back only when selected explicitly.
    /// </summary>
    private async Task TryFailOutboxAsync(
        YearDbContext year,
        long id,
        string code,
        string message,
        bool isEway,
        CancellationToken cancellationToken)
    {
        try
        {
            var outbox = await year.GstComplianceOutbox.FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
                .ConfigureAwait(false);
            if (outbox == null)
            {
                return;
            }

            outbox.Status = "Failed";
            outbox.LastErrorCode = code;
            // The queue row keeps up to 2000 characters of the error, and the invoice's e-Way
            // error keeps up to 500.
            outbox.LastErrorMessage = message.Truncate(2000);
            ClearLock(outbox);

            if (isEway)
            {
                // The message passed on is already truncated here, and SetEWayStatusAsync shortens
                // it further for the invoice.
                await SetEWayStatusAsync(year, outbox.DocumentId, "Failed", outbox.LastErrorMessage, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await SetInvoiceStatusAsync(year, outbox.DocumentId, "Failed", cancellationToken).ConfigureAwait(false);
            }

            // This save also commits the row's Processing claim and AttemptCount increment made
            // earlier.
            await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn($"Could not mark outbox #{id} failed: {FormatException(ex)}");
        }
    }

    /// <summary>
    /// Same resolution as the response folder: a blank setting uses the shared install path;
    /// otherwise variables are expanded and the path made absolute.
    /// </summary>
    private string ResolveExportDirectory()
    {
        if (string.IsNullOrWhiteSpace(_settings.ExportDirectory))
        {
            return SharedInstallPaths.GetEInvoiceExportDirectory();
        }

        var expanded = Environment.ExpandEnvironmentVariables(_settings.ExportDirectory.Trim());
        return Path.GetFullPath(expanded);
    }

    /// <summary>
    /// Stores paths relative to the export root when possible. Example: root C:\Exports and file
    /// C:\Exports\Cancel\ewb-x.json give "Cancel/ewb-x.json". A file outside the root, or any path
    /// error, returns the full path unchanged.
    /// </summary>
    private static string ToStoredPath(string exportRoot, string fullPath)
    {
        try
        {
            // Adding one trailing separator keeps C:\Exports2\a.json from being seen as inside
            // C:\Exports.
            var baseDir = Path.GetFullPath(exportRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var fullFile = Path.GetFullPath(fullPath);
            if (fullFile.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return fullFile[baseDir.Length..].Replace('\\', '/');
            }
        }
        catch
        {
        }

        return fullPath;
    }

    /// <summary>
    /// Clearing both fields makes the row claimable again once its status allows it.
    /// </summary>
    private static void ClearLock(GstComplianceOutbox work)
    {
        work.LockedBy = null;
        work.LockedUntilUtc = null;
    }

    /// <summary>
    /// Increments EInvoiceAttemptCount on every call, whether it records an export or a failure. It
    /// saves at once, which also commits any other tracked changes in the context. A missing
    /// invoice is ignored.
    /// </summary>
    private static async Task SetInvoiceStatusAsync(YearDbContext year, int invoiceId, string status, CancellationToken cancellationToken)
    {
        var invoice = await year.SalesInvoices.FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken)
            .ConfigureAwait(false);
        if (invoice == null)
        {
            return;
        }

        invoice.EInvoiceStatus = status;
        invoice.EInvoiceAttemptCount++;
        await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null error leaves EwayLastError as it was; otherwise the stored text is cut to 500
    /// characters.
    /// </summary>
    private static async Task SetEWayStatusAsync(
        YearDbContext year,
        int invoiceId,
        string status,
        string? error,
        CancellationToken cancellationToken)
    {
        var invoice = await year.SalesInvoices.FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken)
            .ConfigureAwait(false);
        if (invoice == null)
        {
            return;
        }

        invoice.EwayBillStatus = status;
        invoice.EWayBillAttemptCount++;

        if (error != null)
        {
            invoice.EwayLastError = error.Truncate(500);
        }

        await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets cancel and e-Way update operations build their own result type from the row's stored
    /// request. Blank RequestJson gives an invalid result with a message naming the operation and
    /// row id, so the null JSON is never written.
    /// </summary>
    private static T FromStoredRequest<T>(GstComplianceOutbox work, Func<bool, string, IReadOnlyList<string>, T> create)
    {
        return string.IsNullOrWhiteSpace(work.RequestJson)
            ? create(false, null!, new[] { $"Queued {work.Operation} work #{work.Id} carries no request JSON." })
            : create(true, work.RequestJson, Array.Empty<string>());
    }

    /// <summary>
    /// Joins builder errors with "; ". An empty error list still gives a non-empty message.
    /// </summary>
    private static string ValidationMessage(IReadOnlyList<string> errors)
    {
        return errors.Count == 0 ? "Validation failed." : string.Join("; ", errors);
    }

    private static bool IsJsonObject(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps each e-Way operation to its export subfolder, and anything unrecognized to "Other".
    /// </summary>
    private static string GetOperationFolder(string operation)
    {
        return operation switch
        {
            "GenerateEWayBill" => "GenerateByIRN",
            "GenerateEWayBillPortalUpload" => "PortalBulkUpload",
            "UpdateEWayBillPartB" => "UpdatePartB",
            "UpdateEWayBillTransporter" => "UpdateTransporter",
            "ExtendEWayBill" => "ExtendValidity",
            "CancelEWayBill" => "Cancel",
            "CloseEWayBill" => "Close",
            _ => "Other"
        };
    }

    /// <summary>
    /// Display labels for the queue grid; an unknown operation is shown by its raw name.
    /// </summary>
    private static string GetOperationLabel(string operation)
    {
        return operation switch
        {
            "GenerateEInvoice" => "Generate e-Invoice (IRN)",
            "CancelEInvoice" => "Cancel e-Invoice (IRN)",
            "GenerateEWayBill" => "Generate e-Way Bill",
            "GenerateEWayBillPortalUpload" => "Generate portal-upload JSON",
            "UpdateEWayBillPartB" => "Update Part-B / Vehicle",
            "UpdateEWayBillTransporter" => "Update Transporter",
            "ExtendEWayBill" => "Extend Validity",
            "CancelEWayBill" => "Cancel e-Way Bill",
            "CloseEWayBill" => "Close e-Way Bill",
            _ => operation
        };
    }

    private static string MakeSafeFileName(string value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? "invoice" : value.Trim();
        foreach (var ch in System.IO.Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(ch, '_');
        }

        return safe;
    }

    /// <summary>
    /// Walks the InnerException chain and joins messages with arrows, dropping repeats
    /// case-insensitively. Outer "Timeout" over inner "timeout" gives just "Timeout".
    /// </summary>
    private static string FormatException(Exception ex)
    {
        var messages = new List<string>();
        var current = ex;
        while (current != null)
        {
            messages.Add(current.Message);
            current = current.InnerException;
        }

        return string.Join(" → ", messages.Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
