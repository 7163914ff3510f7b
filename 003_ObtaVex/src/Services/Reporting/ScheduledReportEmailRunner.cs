/*
 * Runs one scheduled report-email job: it checks the report key and SMTP setup, then runs the
 * report either once or, with division cycles on, once per group of active divisions that share a
 * statement period. Each run loads the catalog options for the report and applies the job's
 * overrides. It then checks a caller-owned set of idempotency keys and runs the shared report
 * engine. Rows go to the delivery orchestrator, or on a dry run only a recipient plan is built.
 * The completedKeys set is changed in place, so the caller can keep it and later calls skip
 * periods already handled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting
{
    /// <summary>
    /// Runs scheduled report auto-email jobs (headless).
    /// Catalog-driven: business reports share the engine with Report Center; only SMTP delivery is this runner.
    /// </summary>
    public sealed class ScheduledReportEmailRunner
    {
        /// <summary>
        /// Collaborators are resolved from this provider at the point of use rather than held as
        /// fields.
        /// </summary>
        private readonly IServiceProvider _services;
        private readonly Action<string> _log;

        public ScheduledReportEmailRunner(IServiceProvider services, Action<string>? log = null)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
            // A no-op logger stands in when none is given, so every _log call can run without a
            // null check.
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// Run one job. When <see cref="AutoEmailJobSettings.UseDivisionCycle"/> is true, divisions are grouped by statement period and each group is run separately.
        /// </summary>
        public async Task<ScheduledReportEmailRunResult> RunJobAsync(
            AutoEmailJobSettings job,
            AutoEmailSettings emailSettings,
            ISet<string> completedKeys,
            CancellationToken cancellationToken = default)
        {
            // A null job or blank key is a skip, so Success stays true and SkippedCount is 1.
            if (job == null || string.IsNullOrWhiteSpace(job.ReportKey))
                return ScheduledReportEmailRunResult.Skipped("Missing report key.");

            if (!ScheduledReportEmailCatalog.IsKnown(job.ReportKey))
                return ScheduledReportEmailRunResult.Failed($"Unknown report key: {job.ReportKey}");

            var dryRun = emailSettings.DryRun;
            var smtpStore = _services.GetRequiredService<IReportSmtpSettingsService>();
            // Dry runs bypass the SMTP check since nothing is mailed; a real run with unconfigured
            // SMTP fails before any report runs.
            if (!dryRun && !smtpStore.GetSettings().IsConfigured)
                return ScheduledReportEmailRunResult.Failed(
                    "SMTP is not configured. Set it in ObtaVex → Firm/Settings → Report Email (SMTP).");

            if (job.UseDivisionCycle)
                return await RunCycleAwareJobAsync(job, emailSettings, completedKeys, cancellationToken).ConfigureAwait(false);

            // Null companies and dates tell ApplyJobOverrides to keep the loaded company selection
            // and use the financial-year default range.
            return await RunSinglePeriodJobAsync(job, dryRun, completedKeys, companyIds: null, periodFrom: null, periodTo: null, cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task<ScheduledReportEmailRunResult> RunCycleAwareJobAsync(
            AutoEmailJobSettings job,
            AutoEmailSettings emailSettings,
            ISet<string> completedKeys,
            CancellationToken cancellationToken)
        {
            // The master context is disposed in the finally block whether the loop finishes,
            // throws or is cancelled.
            var databaseManager = _services.GetRequiredService<IDatabaseManager>();
            var master = databaseManager.GetMasterContext();
            try
            {
                var today = DateTime.Today;
                var divisions = await master.CompanyDivisions
                    .AsNoTracking()
                    .Where(d => d.IsActive)
                    .OrderBy(d => d.Name)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                List<CompanyDivision> due;
                // In due-day mode only divisions whose report statement period ends today are
                // kept. Otherwise divisions with MultipleEmails set are taken, falling back to
                // every active division when none has one.
                if (emailSettings.OnlyOnCycleDueDay)
                {
                    due = divisions.Where(d => IsCycleDueToday(d, today)).ToList();
                    if (due.Count == 0)
                    {
                        _log($"Auto-email {job.ReportKey}: no divisions due today (cycle end).");
                        return ScheduledReportEmailRunResult.Skipped("No divisions due for cycle send today.");
                    }
                }
                else
                {
                    due = divisions.Where(d => !string.IsNullOrWhiteSpace(d.MultipleEmails)).ToList();
                    if (due.Count == 0)
                        due = divisions;
                }

                // Divisions are grouped by their (from, to) date pair, so those sharing a period
                // become one report run. For example, two divisions on a 1st-to-30th cycle and one
                // on a 16th-to-15th cycle give two runs.
                var groups = due.GroupBy(d =>
                {
                    // Due-day mode uses the report statement period for today; otherwise the range
                    // GetStatementDateRangeToToday returns. Both ends are truncated to dates so
                    // time parts cannot split a group.
                    var (from, to) = emailSettings.OnlyOnCycleDueDay
                        ? StatementCycleService.GetReportStatementPeriod(d, today)
                        : StatementCycleService.GetStatementDateRangeToToday(d, today);
                    return (from.Date, to.Date);
                }).ToList();

                var totalSent = 0;
                var totalSkipped = 0;
                var totalFailed = 0;
                var log = new List<string>();
                var dry = emailSettings.DryRun;

                foreach (var groupByCycle in groups)
                {
                    // Distinct keeps a repeated division id from appearing twice in the company
                    // filter and idempotency key.
                    var companyIds = groupByCycle.Select(d => d.Id).Distinct().ToList();
                    var (periodFrom, periodTo) = groupByCycle.Key;
                    var result = await RunSinglePeriodJobAsync(
                        job,
                        dry,
                        completedKeys,
                        companyIds,
                        periodFrom,
                        periodTo,
                        cancellationToken).ConfigureAwait(false);

                    totalSent += result.SentCount;
                    totalSkipped += result.SkippedCount;
                    totalFailed += result.FailedCount;
                    log.AddRange(result.LogLines);
                }

                // Success needs zero failures and at least one send, unless dry. If every group is
                // skipped as already sent, sent and failed are both 0 and Success is false in a
                // real run.
                return new ScheduledReportEmailRunResult
                {
                    Success = totalFailed == 0 && (totalSent > 0 || dry),
                    SentCount = totalSent,
                    SkippedCount = totalSkipped,
                    FailedCount = totalFailed,
                    LogLines = log,
                    Message = $"Cycle jobs: sent {totalSent}, skipped {totalSkipped}, failed {totalFailed}."
                };
            }
            finally
            {
                master?.Dispose();
            }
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
            var options = ReportOptionsCatalog.LoadForReport(job.ReportKey);
            // Job overrides are written onto the loaded options before the key is built, so the
            // key reflects the final dates and companies.
            ApplyJobOverrides(options, job, companyIds, periodFrom, periodTo);

            // A dry run's key ends in "|dry", so it does not mark the real send as done.
            var idempotencyKey = BuildIdempotencyKey(job.ReportKey, options) + (dryRun ? "|dry" : "");
            // The key has the form reportKey|fromyyyyMMdd|toyyyyMMdd|companies, so a match skips
            // the whole report run, not just the mailing.
            if (completedKeys.Contains(idempotencyKey))
            {
                _log($"Auto-email skip (already sent): {idempotencyKey}");
                return ScheduledReportEmailRunResult.Skipped($"Already sent: {idempotencyKey}");
            }

            var engine = _services.GetRequiredService<IReportEngine>();
            var definition = ReportCatalogService.GetRequired(job.ReportKey);
            _log($"Auto-email running {definition.Title} ({options.Filter.FromDate:dd-MMM-yy} → {options.Filter.ToDate:dd-MMM-yy})…");

            var screen = await ReportCatalogService.RunWithOptions(job.ReportKey, engine, options, _services)
                .ConfigureAwait(false);
            var rows = ResolveRows(screen);
            // An empty report still marks its key as done, so later calls for the same period and
            // companies do not query it again.
            if (rows.Count == 0)
            {
                completedKeys.Add(idempotencyKey);
                return ScheduledReportEmailRunResult.Skipped("Report returned no rows.");
            }

            // Columns are resolved only after rows are known to exist, since an empty report
            // returns earlier.
            var columns = ResolveColumns(job.ReportKey, options, definition);
            var firm = _services.GetRequiredService<IFirmContextService>().GetPrintDetails();
            var firmName = firm.IsConfigured ? firm.Name : "ObtaVex";
            var periodSubtitle = ReportPrintMetadataBuilder.BuildSubtitle(options, null);
            var titlePrefix = string.IsNullOrWhiteSpace(job.SubjectPrefix)
                ? definition.Title
                : job.SubjectPrefix.Trim();
            // The subject ends with the period subtitle when one is built and with the firm name
            // otherwise.
            var subject = string.IsNullOrWhiteSpace(periodSubtitle)
                ? $"{titlePrefix} — {firmName}"
                : $"{titlePrefix} — {periodSubtitle}";
            var body = $"Dear Sir/Madam,\n\nPlease find the attached statement PDF (auto-sent by ObtaVex ServiceHost).\n\nRegards,\n{firmName}";

            // A dry run builds the recipient plan. Slices with recipients count as would-send and
            // the rest as skipped, and the key stored carries the |dry suffix.
            if (dryRun)
            {
                var dryPlan = _services.GetRequiredService<IReportRecipientSplitter>()
                    .BuildPlan(job.ReportKey, options, rows);
                var previewSent = dryPlan.Slices.Count(s => s.HasRecipients);
                completedKeys.Add(idempotencyKey);
                _log($"DRY RUN {definition.Title}: {rows.Count} rows, {previewSent} slice(s) with email.");
                return new ScheduledReportEmailRunResult
                {
                    Success = true,
                    SentCount = 0,
                    SkippedCount = dryPlan.Slices.Count - previewSent,
                    FailedCount = 0,
                    LogLines = [$"Dry run only — would email {previewSent} slice(s)."],
                    Message = "Dry run completed."
                };
            }

            // FallbackRecipients are passed only when the list has entries; an empty or null list
            // becomes null.
            var delivery = _services.GetRequiredService<IReportDeliveryOrchestrator>().SendReportEmail(
                new ReportEmailSendRequest
                {
                    ReportKey = job.ReportKey,
                    Title = definition.Title,
                    RunOptions = options,
                    Rows = rows,
                    Columns = columns,
                    Summary = screen.Summary,
                    Subject = subject,
                    Body = body,
                    ManualRecipients = job.FallbackRecipients is { Count: > 0 } ? job.FallbackRecipients : null
                });

            foreach (var line in delivery.LogLines)
                _log(line);

            // The key is stored only when something was sent or skipped. A run in which every
            // slice failed leaves it unset, so the next call retries the period.
            if (delivery.SentCount > 0 || delivery.SkippedCount > 0)
                completedKeys.Add(idempotencyKey);

            return new ScheduledReportEmailRunResult
            {
                Success = delivery.Success,
                SentCount = delivery.SentCount,
                SkippedCount = delivery.SkippedCount,
                FailedCount = delivery.FailedCount,
                LogLines = delivery.LogLines.ToList(),
                Message = delivery.Message
            };
        }

        /// <summary>
        /// Changes the options object in place: the report key, dates, company filters and optional
        /// display modes.
        /// </summary>
        private static void ApplyJobOverrides(
            ReportRunOptions options,
            AutoEmailJobSettings job,
            IReadOnlyList<int>? companyIds,
            DateTime? periodFrom,
            DateTime? periodTo)
        {
            options.ReportKey = job.ReportKey;

            // Both dates are needed. With only one of them given, the financial-year default range
            // is used instead.
            if (periodFrom.HasValue && periodTo.HasValue)
            {
                options.Filter.FromDate = periodFrom.Value.Date;
                options.Filter.ToDate = periodTo.Value.Date;
            }
            else
            {
                var (defaultFrom, defaultTo) = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
                options.Filter.FromDate = defaultFrom;
                options.Filter.ToDate = defaultTo;
            }

            // Company ids go into both CompanyIds and the stock-sales statement division ids,
            // creating the statement options if they are null. Copies are made with ToList so the
            // caller's list is not shared.
            if (companyIds is { Count: > 0 })
            {
                options.CompanyIds = companyIds.ToList();
                options.StockSalesStatement ??= new StockSalesStatementOptions();
                options.StockSalesStatement.CompanyDivisionIds = companyIds.ToList();
            }

            // A DetailMode or GroupDisplay text that does not parse as its enum, case ignored, is
            // silently dropped and the loaded value stays.
            if (!string.IsNullOrWhiteSpace(job.DetailMode)
                && Enum.TryParse<ReportDetailMode>(job.DetailMode, ignoreCase: true, out var detail))
                options.DetailMode = detail;

            if (!string.IsNullOrWhiteSpace(job.GroupDisplay)
                && Enum.TryParse<ReportGroupDisplay>(job.GroupDisplay, ignoreCase: true, out var display))
                options.GroupDisplay = display;
        }

        /// <summary>
        /// True when the end of the division's report statement period falls on today's date; time
        /// of day is ignored on both sides.
        /// </summary>
        public static bool IsCycleDueToday(CompanyDivision division, DateTime today)
        {
            var (_, cycleEnd) = StatementCycleService.GetReportStatementPeriod(division, today);
            return cycleEnd.Date == today.Date;
        }

        /// <summary>
        /// A send-at text that TimeSpan cannot parse gives false. Otherwise only the time of day is
        /// compared; for example "09:30" with now at 10:00 gives true, and at 09:00 gives false.
        /// </summary>
        public static bool IsSendTimeReached(string sendAtLocalTime, DateTime now)
        {
            if (!TimeSpan.TryParse(sendAtLocalTime, out var configured))
                return false;
            return now.TimeOfDay >= configured;
        }

        private static string BuildIdempotencyKey(string reportKey, ReportRunOptions options)
        {
            // Ids are sorted so the key does not depend on their order, e.g. [7, 3] becomes "3,7".
            // With no ids the literal "all" is used.
            var companies = options.CompanyIds.Count > 0
                ? string.Join(',', options.CompanyIds.OrderBy(id => id))
                : "all";
            return $"{reportKey}|{options.Filter.FromDate:yyyyMMdd}|{options.Filter.ToDate:yyyyMMdd}|{companies}";
        }

        /// <summary>
        /// ExportData is preferred when it is a non-empty IList; otherwise Items is used if it has
        /// entries. The result is never null, so callers can read Count directly.
        /// </summary>
        private static IList ResolveRows(ReportScreenResult screen)
        {
            if (screen.ExportData is IList export && export.Count > 0)
                return export;
            if (screen.Items is { Count: > 0 })
                return screen.Items;
            return Array.Empty<object>();
        }

        private static List<ReportColumnOption> ResolveColumns(
            string reportKey,
            ReportRunOptions options,
            ReportDefinition definition)
        {
            // Visible option columns sorted by DisplayOrder win. If there are none, or Columns is
            // null, every definition column is used in definition order, with its index as
            // DisplayOrder.
            var optionColumns = options.Columns?
                .Where(c => c.IsVisible)
                .OrderBy(c => c.DisplayOrder)
                .ToList();

            if (optionColumns is { Count: > 0 })
                return optionColumns;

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

    /// <summary>
    /// Counts and log lines from one job run; the cycle path sums several of these into one.
    /// </summary>
    public sealed class ScheduledReportEmailRunResult
    {
        public bool Success { get; init; }
        public int SentCount { get; init; }
        public int SkippedCount { get; init; }
        public int FailedCount { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Defaults to an empty list so readers can enumerate LogLines without a null check.
        /// </summary>
        public IReadOnlyList<string> LogLines { get; init; } = Array.Empty<string>();

        /// <summary>
        /// A skip counts as success, with one skipped item and no log lines.
        /// </summary>
        public static ScheduledReportEmailRunResult Skipped(string message) => new()
        {
            Success = true,
            SkippedCount = 1,
            Message = message
        };

        /// <summary>
        /// A failure counts one failed item and repeats its message as the only log line, so the
        /// cycle path's merged log keeps it.
        /// </summary>
        public static ScheduledReportEmailRunResult Failed(string message) => new()
        {
            Success = false,
            FailedCount = 1,
            Message = message,
            LogLines = [message]
        };
    }
}
