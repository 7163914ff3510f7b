/*
 * Runs one scheduled report job and delivers its output over WhatsApp, either as one run over the
 * default date range or as one run per group of active divisions that share a statement window.
 * RunJobAsync checks the report key and delivery setup, then picks the cycle-aware or
 * single-period path. The cycle-aware path groups divisions by date range, calls the single-period
 * run once per group and adds up the counts. Each single-period run applies job overrides to
 * freshly loaded options and builds a completion key from them. It skips the run when the caller's
 * completedKeys set already holds that key, so the set must persist across calls to prevent repeat
 * sends.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Printing;

namespace ObtaVex.Services.Reporting;

/// <summary>Runs an <see cref="AutoEmailJobSettings"/> entry over WhatsApp.</summary>
public sealed class ScheduledReportWhatsAppRunner
{
    private readonly IServiceProvider _services;
    private readonly Action<string> _log;

    public ScheduledReportWhatsAppRunner(IServiceProvider services, Action<string>? log = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        // A null log becomes a no-op delegate, so _log can be called everywhere without null
        // checks.
        _log = log ?? (_ => { });
    }

    public async Task<ScheduledReportEmailRunResult> RunJobAsync(
        AutoEmailJobSettings job,
        AutoWhatsAppSettings whatsAppSettings,
        ISet<string> completedKeys,
        CancellationToken cancellationToken = default)
    {
        // A null job or blank key is reported as Skipped, while an unknown key is reported as
        // Failed.
        if (job == null || string.IsNullOrWhiteSpace(job.ReportKey))
            return ScheduledReportEmailRunResult.Skipped("Missing report key.");
        if (!ScheduledReportEmailCatalog.IsKnown(job.ReportKey))
            return ScheduledReportEmailRunResult.Failed($"Unknown report key: {job.ReportKey}");

        var dryRun = whatsAppSettings.DryRun;
        var wa = _services.GetRequiredService<IWhatsAppOutboundService>();
        // Dry runs bypass this check, so a plan can be produced before any delivery credentials
        // are configured.
        if (!dryRun && !wa.IsAutomaticConfigured)
        {
            return ScheduledReportEmailRunResult.Failed(
                "Select Meta or Baileys and configure API credentials in ServiceHost. Scheduled jobs cannot use Manual delivery.");
        }

        if (job.UseDivisionCycle)
            return await RunCycleAwareJobAsync(job, whatsAppSettings, completedKeys, cancellationToken).ConfigureAwait(false);

        // Passing null ids and dates makes ApplyJobOverrides use the default financial-year range
        // with the loaded company selection.
        return await RunSinglePeriodJobAsync(job, dryRun, completedKeys, null, null, null, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ScheduledReportEmailRunResult> RunCycleAwareJobAsync(
        AutoEmailJobSettings job,
        AutoWhatsAppSettings whatsAppSettings,
        ISet<string> completedKeys,
        CancellationToken cancellationToken)
    {
        var dbManager = _services.GetRequiredService<IDatabaseManager>();
        // The master context is disposed when the method returns; divisions are read untracked and
        // ordered by name, so groups and their log lines follow a stable order.
        using var master = dbManager.GetMasterContext();
        var today = DateTime.Today;
        var divisions = await master.CompanyDivisions.AsNoTracking()
            .Where(d => d.IsActive)
            .OrderBy(d => d.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        List<CompanyDivision> divisionList;
        // In due-day mode only divisions whose cycle ends today are kept, and an empty result
        // skips the whole job.
        if (whatsAppSettings.OnlyOnCycleDueDay)
        {
            divisionList = divisions
                .Where(d => ScheduledReportEmailRunner.IsCycleDueToday(d, today))
                .ToList();
            if (divisionList.Count == 0)
            {
                _log("Auto-WhatsApp " + job.ReportKey + ": no divisions due today (cycle end).");
                return ScheduledReportEmailRunResult.Skipped("No divisions due for cycle send today.");
            }
        }
        else
        {
            // Otherwise divisions with a mobile or phone number are preferred; if none has either,
            // every active division is kept rather than skipping.
            divisionList = divisions.Where(d => !string.IsNullOrWhiteSpace(d.Mobile) || !string.IsNullOrWhiteSpace(d.Phone)).ToList();
            if (divisionList.Count == 0)
                divisionList = divisions;
        }

        // Divisions with the same window share one report run. For example, two divisions whose
        // ranges both resolve to the same from and to dates form one group, and one run covers
        // both ids. Due-day mode uses the report statement period; otherwise the range runs up to
        // today.
        var windows = divisionList
            .GroupBy(d =>
            {
                if (!whatsAppSettings.OnlyOnCycleDueDay)
                {
                    var (f, t) = StatementCycleService.GetStatementDateRangeToToday(d, today);
                    return (f.Date, t.Date);
                }

                var (from, to) = StatementCycleService.GetReportStatementPeriod(d, today);
                return (from.Date, to.Date);
            })
            .ToList();

        var totalSent = 0;
        var totalSkipped = 0;
        var totalFailed = 0;
        var log = new List<string>();
        var dryRun = whatsAppSettings.DryRun;

        foreach (var group in windows)
        {
            // These ids become CompanyIds and so form part of the completion key for this group.
            var companyIds = group.Select(d => d.Id).Distinct().ToList();
            var (fromDate, toDate) = group.Key;
            var result = await RunSinglePeriodJobAsync(
                job,
                dryRun,
                completedKeys,
                companyIds,
                fromDate,
                toDate,
                cancellationToken).ConfigureAwait(false);
            totalSent += result.SentCount;
            totalSkipped += result.SkippedCount;
            totalFailed += result.FailedCount;
            log.AddRange(result.LogLines);
        }

        // Success needs zero failures plus at least one send or a dry run, so a real run where
        // every group was skipped reports Success false with zero failures.
        var success = totalFailed == 0 && (totalSent > 0 || dryRun);
        return new ScheduledReportEmailRunResult
        {
            Success = success,
            SentCount = totalSent,
            SkippedCount = totalSkipped,
            FailedCount = totalFailed,
            LogLines = log,
            Message = $"Cycle WhatsApp jobs: sent {totalSent}, skipped {totalSkipped}, failed {totalFailed}."
        };
    }

    private async Task<ScheduledReportEmailRunResult> RunSinglePeriodJobAsync(
        AutoEmailJobSettings job,
        bool dryRun,
        ISet<string> completedKeys,
        IReadOnlyList<int>? companyIds,
        DateTime? periodFrom,
        DateTime? periodTo,
        CancellationToken cancellationToken)
    {
        // Options are loaded fresh for each call and then overridden, so the key below reflects
        // the final dates and ids.
        var options = ReportOptionsCatalog.LoadForReport(job.ReportKey);
        ApplyJobOverrides(options, job, companyIds, periodFrom, periodTo);

        // The "wa|" prefix keeps WhatsApp completion keys apart from other keys held in the same
        // set, so one channel's send does not mark the other as done. A dry run's key ends in
        // "|dry", so it does not mark the real send as done.
        var idempotencyKey = $"wa|{BuildIdempotencyKey(job.ReportKey, options)}{(dryRun ? "|dry" : "")}";
        // The check comes before the report query, so an already-recorded period costs no database
        // work.
        if (completedKeys.Contains(idempotencyKey))
        {
            _log("Auto-WhatsApp skip (already sent): " + idempotencyKey);
            return ScheduledReportEmailRunResult.Skipped("Already sent: " + idempotencyKey);
        }

        var reports = _services.GetRequiredService<IReportEngine>();
        var definition = ReportCatalogService.GetRequired(job.ReportKey);
        _log($"Auto-WhatsApp running {definition.Title} ({options.Filter.FromDate:dd-MMM-yy} → {options.Filter.ToDate:dd-MMM-yy})…");

        var screen = await ReportCatalogService.RunWithOptions(job.ReportKey, reports, options, _services).ConfigureAwait(false);
        var rows = ResolveRows(screen);
        // An empty report still records its key, so the same period and divisions are not queried
        // again.
        if (rows.Count == 0)
        {
            completedKeys.Add(idempotencyKey);
            return ScheduledReportEmailRunResult.Skipped("Report returned no rows.");
        }

        var columns = ResolveColumns(job.ReportKey, options, definition);
        var firm = _services.GetRequiredService<IFirmContextService>().GetPrintDetails();
        var companyName = firm.IsConfigured ? firm.Name : "ObtaVex";
        _ = ReportPrintMetadataBuilder.BuildSubtitle(options, null);

        if (dryRun)
        {
            // The dry run only builds the recipient split plan: slices without a WhatsApp number
            // count as skipped and nothing counts as sent.
            var plan = _services.GetRequiredService<IReportRecipientSplitter>().BuildPlan(job.ReportKey, options, rows);
            var withMobile = plan.Slices.Count(s => s.HasWhatsApp);
            // A dry run records its own key, so it is not repeated for the same period and
            // divisions, while a later real run still sends.
            completedKeys.Add(idempotencyKey);
            _log($"DRY RUN WhatsApp {definition.Title}: {rows.Count} rows, {withMobile} slice(s) with mobile.");
            return new ScheduledReportEmailRunResult
            {
                Success = true,
                SentCount = 0,
                SkippedCount = plan.Slices.Count - withMobile,
                FailedCount = 0,
                LogLines = new[] { $"Dry run only — would WhatsApp {withMobile} slice(s)." },
                Message = "Dry run completed."
            };
        }

        // Slices are sent without confirmation or manual fallback; the same completion key is
        // passed as DeliveryKey, and ManualPhone is the first fallback recipient, or null when
        // there is none.
        var result = _services.GetRequiredService<IReportDeliveryOrchestrator>().SendReportWhatsApp(new ReportWhatsAppSendRequest
        {
            ReportKey = job.ReportKey,
            Title = definition.Title,
            RunOptions = options,
            Rows = rows,
            Columns = columns,
            Summary = screen.Summary,
            Message = $"Dear Sir/Madam,\n\nPlease find the attached statement (auto-sent by ObtaVex ServiceHost).\n\nRegards,\n{companyName}",
            ConfirmBetweenSlices = false,
            AllowManualFallback = false,
            DeliveryKey = idempotencyKey,
            ManualPhone = job.FallbackRecipients?.Count > 0 ? job.FallbackRecipients[0] : null
        });

        foreach (var line in result.LogLines)
            _log(line);
        // A run that only failed leaves its key unrecorded, so a later call retries it.
        if (result.SentCount > 0 || result.SkippedCount > 0)
            completedKeys.Add(idempotencyKey);

        return new ScheduledReportEmailRunResult
        {
            Success = result.Success,
            SentCount = result.SentCount,
            SkippedCount = result.SkippedCount,
            FailedCount = result.FailedCount,
            LogLines = result.LogLines.ToList(),
            Message = result.Message
        };
    }

    /// <summary>
    /// Mutates the loaded options in place; the caller then builds the completion key from the
    /// result.
    /// </summary>
    private static void ApplyJobOverrides(
        ReportRunOptions options,
        AutoEmailJobSettings job,
        IReadOnlyList<int>? companyIds,
        DateTime? periodFrom,
        DateTime? periodTo)
    {
        options.ReportKey = job.ReportKey;
        // Both dates must be present; if only one is given, the default financial-year range or
        // calendar range is used instead.
        if (periodFrom.HasValue && periodTo.HasValue)
        {
            options.Filter.FromDate = periodFrom.Value.Date;
            options.Filter.ToDate = periodTo.Value.Date;
        }
        else
        {
            var (fyFrom, fyTo) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
            options.Filter.FromDate = fyFrom;
            options.Filter.ToDate = fyTo;
        }

        // Ids replace both CompanyIds and the stock-sales division filter, and that options object
        // is created if absent; an empty or null list leaves the loaded selection unchanged.
        if (companyIds != null && companyIds.Count > 0)
        {
            options.CompanyIds = companyIds.ToList();
            options.StockSalesStatement ??= new StockSalesStatementOptions();
            options.StockSalesStatement.CompanyDivisionIds = companyIds.ToList();
        }

        // Both settings are parsed case-insensitively; blank or unparseable text keeps the value
        // loaded from the catalog.
        if (!string.IsNullOrWhiteSpace(job.DetailMode) && Enum.TryParse<ReportDetailMode>(job.DetailMode, true, out var dm))
            options.DetailMode = dm;
        if (!string.IsNullOrWhiteSpace(job.GroupDisplay) && Enum.TryParse<ReportGroupDisplay>(job.GroupDisplay, true, out var gd))
            options.GroupDisplay = gd;
    }

    private static string BuildIdempotencyKey(string reportKey, ReportRunOptions options)
    {
        // Sorting the ids makes the key independent of their order: ids 7 and 3 give "…|3,7", and
        // no ids give "…|all".
        var cid = options.CompanyIds.Count > 0 ? string.Join(',', options.CompanyIds.OrderBy(id => id)) : "all";
        return $"{reportKey}|{options.Filter.FromDate:yyyyMMdd}|{options.Filter.ToDate:yyyyMMdd}|{cid}";
    }

    private static System.Collections.IList ResolveRows(ReportScreenResult screen)
    {
        // Non-empty ExportData wins over Items; when both are empty, the empty array makes the
        // caller treat the report as having no rows.
        if (screen.ExportData is System.Collections.IList exportList && exportList.Count > 0)
            return exportList;
        if (screen.Items is System.Collections.IList items && items.Count > 0)
            return screen.Items;
        return Array.Empty<object>();
    }

    private static List<ReportColumnOption> ResolveColumns(
        string reportKey,
        ReportRunOptions options,
        ReportDefinition definition)
    {
        // Visible option columns are used in DisplayOrder. If there are none, because the list is
        // null, empty or all hidden, every definition column is shown in definition order, with
        // its index as DisplayOrder.
        var fromOptions = options.Columns?.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
        if (fromOptions is { Count: > 0 })
            return fromOptions;

        return definition.Columns.Select((c, i) => new ReportColumnOption
        {
            Header = c.Header,
            BindingPath = c.BindingPath,
            IsVisible = true,
            DisplayOrder = i,
            Width = c.Width,
            StringFormat = c.StringFormat
        }).ToList();
    }
}
