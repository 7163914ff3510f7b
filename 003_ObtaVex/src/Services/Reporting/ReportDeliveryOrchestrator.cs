/*
 * Turns a report's rows into PDF attachments and delivers them by email, Telegram or WhatsApp,
 * either as one whole document or split into slices with one slice per recipient. Each public send
 * method checks its channel's preconditions, asks the recipient splitter for a delivery plan, then
 * walks the plan's slices. A slice is filtered by the caller's selected keys, skipped when it has
 * no contact for the channel, and otherwise rendered to a uniquely named temp PDF, sent and
 * logged. The per-slice senders turn exceptions into failed results and try to delete the temp
 * file afterwards. Counts of sent, skipped and failed slices, plus the log lines, are folded into
 * a batch result for the channel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Counters and the log list are locals inside each send call, so one call's results never leak
/// into another; the only shared state is the injected services.
/// </summary>
public sealed class ReportDeliveryOrchestrator : IReportDeliveryOrchestrator
{
    /// <summary>
    /// Builds the ReportDeliveryPlan from the report key, run options and rows; all three channels
    /// consult it first, so they agree on how rows are split into slices.
    /// </summary>
    private readonly IReportRecipientSplitter _recipientSplitter;
    private readonly IReportPrintService _printService;
    private readonly IReportEmailService _emailService;
    /// <summary>
    /// Only its IsConfigured flag is read, as a gate before any email work starts.
    /// </summary>
    private readonly IReportSmtpSettingsService _smtpSettings;
    private readonly IReportTelegramService _telegramService;
    /// <summary>
    /// Only its IsConfigured flag is read, as a gate before any Telegram work starts.
    /// </summary>
    private readonly IReportTelegramSettingsService _telegramSettings;
    private readonly IReportTelegramChatResolver _telegramChatResolver;
    private readonly IWhatsAppLaunchService _whatsAppLaunch;
    /// <summary>
    /// Supplies the default country code when automatic WhatsApp sending is not configured.
    /// </summary>
    private readonly IReportWhatsAppSettingsService _whatsAppSettings;
    private readonly ITwilioWhatsAppService _twilioWhatsApp;
    /// <summary>
    /// Supplies the default country code when automatic WhatsApp sending is configured.
    /// </summary>
    private readonly ITwilioWhatsAppSettingsService _twilioSettings;
    /// <summary>
    /// Its IsAutomaticConfigured flag picks the country-code source, the prompt wording and the
    /// summary wording, and its SendWithPdf performs each WhatsApp delivery.
    /// </summary>
    private readonly IWhatsAppOutboundService _whatsAppOutbound;
    /// <summary>
    /// Passed to the WhatsApp message formatter so the greeting text and template parameters can
    /// include firm details.
    /// </summary>
    private readonly ObtaVex.Services.Interfaces.IFirmContextService _firmContext;

    public ReportDeliveryOrchestrator(
        IReportRecipientSplitter recipientSplitter,
        IReportPrintService printService,
        IReportEmailService emailService,
        IReportSmtpSettingsService smtpSettings,
        IReportTelegramService telegramService,
        IReportTelegramSettingsService telegramSettings,
        IReportTelegramChatResolver telegramChatResolver,
        IWhatsAppLaunchService whatsAppLaunch,
        IReportWhatsAppSettingsService whatsAppSettings,
        ITwilioWhatsAppService twilioWhatsApp,
        ITwilioWhatsAppSettingsService twilioSettings,
        IWhatsAppOutboundService whatsAppOutbound,
        ObtaVex.Services.Interfaces.IFirmContextService firmContext)
    {
        _recipientSplitter = recipientSplitter;
        _printService = printService;
        _emailService = emailService;
        _smtpSettings = smtpSettings;
        _telegramService = telegramService;
        _telegramSettings = telegramSettings;
        _telegramChatResolver = telegramChatResolver;
        _whatsAppLaunch = whatsAppLaunch;
        _whatsAppSettings = whatsAppSettings;
        _twilioWhatsApp = twilioWhatsApp;
        _twilioSettings = twilioSettings;
        _whatsAppOutbound = whatsAppOutbound;
        _firmContext = firmContext;
    }

    /// <summary>
    /// Returns a failure before any PDF is built when SMTP is unconfigured or there are no rows. In
    /// split mode each selected slice that has addresses gets its own PDF and email. In
    /// whole-document mode one PDF of all request rows goes to the manual recipients or, if none
    /// were entered, to every distinct address across the plan's slices.
    /// </summary>
    public ReportEmailSendResult SendReportEmail(ReportEmailSendRequest request)
    {
        if (!_smtpSettings.GetSettings().IsConfigured)
        {
            return ReportEmailSendResult.Fail("SMTP is not configured. Open Firm/Settings → Report Email (SMTP) Settings.");
        }

        if (request.Rows.Count == 0)
        {
            return ReportEmailSendResult.Fail("No report data to email.");
        }

        ReportDeliveryPlan plan = _recipientSplitter.BuildPlan(request.ReportKey, request.RunOptions, request.Rows);
        var log = new List<string>();
        var sent = 0;
        var skipped = 0;
        var failed = 0;

        // Any mode other than WholeDocument is handled as split delivery.
        if (plan.Mode != ReportDeliveryMode.WholeDocument)
        {
            // A null selection sends every slice, while an empty selection sends none because no
            // key can match; keys are compared ignoring case.
            HashSet<string>? selectedKeys = request.SelectedSliceKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (ReportDeliverySlice slice in plan.Slices)
            {
                // Unselected slices are passed over silently and are not counted as skipped,
                // unlike slices that lack an address.
                if (selectedKeys != null && !selectedKeys.Contains(slice.SliceKey))
                {
                    continue;
                }

                if (!slice.HasRecipients)
                {
                    skipped++;
                    log.Add($"Skipped {slice.DisplayName}: no email on file.");
                    continue;
                }

                // The slice name is appended to the title used for the PDF heading and the log,
                // e.g. "Ledger — Party A", while the email subject stays request.Subject for every
                // slice.
                var title = $"{request.Title} — {slice.DisplayName}";
                ReportEmailTestResult result = SendSlice(request, title, slice.DisplayName, slice.Rows, slice.Emails.ToList(), log);
                if (result.Success)
                {
                    sent++;
                }
                else
                {
                    failed++;
                }
            }
        }
        else
        {
            var recipients = request.ManualRecipients?
                .SelectMany(MultiEmailService.ParseList)
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (recipients.Count == 0)
            {
                // With nothing entered manually, the addresses saved on every slice in the plan
                // are used, deduplicated ignoring case.
                recipients = plan.Slices.SelectMany(s => s.Emails).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            if (recipients.Count == 0)
            {
                return ReportEmailSendResult.Fail("Enter at least one recipient email address, or save email on the party master.");
            }

            // No slice name is passed, so the body goes out unchanged and the PDF covers all
            // request rows.
            ReportEmailTestResult result = SendSlice(request, request.Title, null, request.Rows, recipients, log);
            if (result.Success)
            {
                sent++;
            }
            else
            {
                failed++;
            }
        }

        // Whole-document mode always ends with exactly one sent or failed count and no skips.
        return BuildEmailResult(sent, skipped, failed, log);
    }

    /// <summary>
    /// Follows the same shape as the email flow but resolves Telegram chat targets. The manual chat
    /// value is read only in whole-document mode, where it takes precedence over the details on the
    /// plan's first slice.
    /// </summary>
    public ReportTelegramSendBatchResult SendReportTelegram(ReportTelegramSendRequest request)
    {
        if (!_telegramSettings.GetSettings().IsConfigured)
        {
            return new ReportTelegramSendBatchResult
            {
                Success = false,
                Message = "Telegram bot token is not configured. Open Firm/Settings → Report Telegram Settings."
            };
        }

        if (request.Rows.Count == 0)
        {
            return new ReportTelegramSendBatchResult { Success = false, Message = "No report data to send." };
        }

        ReportDeliveryPlan plan = _recipientSplitter.BuildPlan(request.ReportKey, request.RunOptions, request.Rows);
        var log = new List<string>();
        var sent = 0;
        var skipped = 0;
        var failed = 0;

        if (plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            // Only the first slice of a whole-document plan is read, for its Telegram details;
            // with no slices, only the manual value can supply a chat.
            ReportDeliverySlice? slice = plan.Slices.FirstOrDefault();
            var chatId = ResolveSliceChatId(slice, request.ManualChatId);

            if (string.IsNullOrWhiteSpace(chatId))
            {
                return new ReportTelegramSendBatchResult
                {
                    Success = false,
                    Message = "Enter Telegram Chat ID / @username / party mobile (after contact sync), or save Telegram details on Party Master."
                };
            }

            // The PDF covers all request rows and the caption is left unchanged because no slice
            // name is given.
            ReportTelegramSendResult result = SendTelegramSlice(request, request.Title, null, request.Rows, chatId, log);
            if (result.Success)
            {
                sent++;
            }
            else
            {
                failed++;
            }
        }
        else
        {
            HashSet<string>? selectedKeys = request.SelectedSliceKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (ReportDeliverySlice slice in plan.Slices)
            {
                if (selectedKeys != null && !selectedKeys.Contains(slice.SliceKey))
                {
                    continue;
                }

                // Two kinds of skip are logged separately: a slice with no Telegram details at
                // all, and one whose details the resolver could not turn into a chat ID.
                if (!slice.HasTelegram)
                {
                    skipped++;
                    log.Add($"Skipped {slice.DisplayName}: no Telegram chat ID, @username, or synced mobile.");
                    continue;
                }

                var chatId = ResolveSliceChatId(slice);
                if (string.IsNullOrWhiteSpace(chatId))
                {
                    skipped++;
                    log.Add($"Skipped {slice.DisplayName}: could not resolve Telegram chat. Use Chat ID, @username, or sync mobile contact.");
                    continue;
                }

                var title = $"{request.Title} — {slice.DisplayName}";
                ReportTelegramSendResult result = SendTelegramSlice(request, title, slice.DisplayName, slice.Rows, chatId, log);
                if (result.Success)
                {
                    sent++;
                }
                else
                {
                    failed++;
                }
            }
        }

        return BuildTelegramResult(sent, skipped, failed, log);
    }

    /// <summary>
    /// Unlike email and Telegram, there is no configuration gate; when automatic sending is off,
    /// the outbound service is still called and the wording speaks of opening WhatsApp. A blank
    /// country code from the chosen settings falls back to "91" before any number is normalised.
    /// </summary>
    public ReportWhatsAppSendBatchResult SendReportWhatsApp(ReportWhatsAppSendRequest request)
    {
        if (request.Rows.Count == 0)
        {
            return new ReportWhatsAppSendBatchResult { Success = false, Message = "No report data to send." };
        }

        ReportDeliveryPlan plan = _recipientSplitter.BuildPlan(request.ReportKey, request.RunOptions, request.Rows);
        var log = new List<string>();
        var sent = 0;
        var skipped = 0;
        var failed = 0;
        // Read once here so the country-code source, the confirmation prompt and the final summary
        // all follow the same mode.
        var automaticConfigured = _whatsAppOutbound.IsAutomaticConfigured;
        string countryCode = automaticConfigured ? _twilioSettings.GetSettings().DefaultCountryCode : _whatsAppSettings.GetSettings().DefaultCountryCode;
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            countryCode = "91";
        }

        if (plan.Mode == ReportDeliveryMode.WholeDocument)
        {
            ReportDeliverySlice? slice = plan.Slices.FirstOrDefault();
            var phone = ResolveWhatsAppPhone(slice, request.ManualPhone, countryCode);

            if (string.IsNullOrWhiteSpace(phone))
            {
                return new ReportWhatsAppSendBatchResult
                {
                    Success = false,
                    Message = "Enter a mobile number, or save Mobile on Party / Company Division master."
                };
            }

            // Manual recipient name and city take precedence over the first slice's master data.
            ReportWhatsAppSendResult result = SendWhatsAppSlice(
                request,
                request.Title,
                ResolveReportRecipientName(slice, request.ManualRecipientName),
                null,
                request.Rows,
                phone,
                FirstRecipientCity(request.ManualRecipientCity, slice?.WhatsAppCity),
                log);
            if (result.Success)
            {
                sent++;
            }
            else
            {
                failed++;
            }
        }
        else
        {
            HashSet<string>? selectedKeys = request.SelectedSliceKeys?.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Slices are filtered before the loop, unlike the other channels, so "n of total" in
            // the prompt counts only selected slices. sliceIndex advances even for skipped slices:
            // with three selected slices where the second has no mobile, the third prompt reads
            // "(3 of 3)".
            var slices = plan.Slices.Where(s => selectedKeys == null || selectedKeys.Contains(s.SliceKey)).ToList();
            var sliceIndex = 0;

            foreach (ReportDeliverySlice slice in slices)
            {
                sliceIndex++;
                if (!slice.HasWhatsApp)
                {
                    skipped++;
                    log.Add($"Skipped {slice.DisplayName}: no WhatsApp mobile on file.");
                    continue;
                }

                var phone = ResolveWhatsAppPhone(slice, null, countryCode);
                if (string.IsNullOrWhiteSpace(phone))
                {
                    skipped++;
                    log.Add($"Skipped {slice.DisplayName}: invalid mobile number.");
                    continue;
                }

                // sent + failed counts attempts, so the first attempted slice is never prompted
                // for, and slices skipped for a missing mobile never trigger a prompt on their
                // own.
                if (request.ConfirmBetweenSlices && sent + failed > 0)
                {
                    var actionLabel = automaticConfigured ? "Send WhatsApp to next recipient?" : "Open WhatsApp for next recipient?";
                    MessageBoxResult confirm = MessageBox.Show(
                        $"{actionLabel}\n\n{slice.DisplayName}\n{WhatsAppPhoneNormalizer.FormatDisplay(phone)}\n\n" +
                        $"({sliceIndex} of {slices.Count})",
                        "WhatsApp",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    // Cancel ends the loop; the remaining slices are neither sent nor counted as
                    // skipped.
                    if (confirm == MessageBoxResult.Cancel)
                    {
                        log.Add("Cancelled remaining WhatsApp opens.");
                        break;
                    }

                    // A "No" answer counts as a skip and moves on to the next slice.
                    if (confirm == MessageBoxResult.No)
                    {
                        skipped++;
                        log.Add($"Skipped {slice.DisplayName}: user skipped.");
                        continue;
                    }
                }

                var title = $"{request.Title} — {slice.DisplayName}";
                ReportWhatsAppSendResult result = SendWhatsAppSlice(
                    request,
                    title,
                    ResolveReportRecipientName(slice, null),
                    slice.DisplayName,
                    slice.Rows,
                    phone,
                    slice.WhatsAppCity,
                    log);
                if (result.Success)
                {
                    sent++;
                }
                else
                {
                    failed++;
                }
            }
        }

        return BuildWhatsAppResult(sent, skipped, failed, log, automaticConfigured);
    }

    /// <summary>
    /// Order of precedence: a manual phone, normalised; then the slice's stored WhatsAppNumber,
    /// returned as stored; then the slice's Phone, normalised. It returns null directly only when
    /// there is neither a manual value nor a slice; callers treat any blank result as invalid.
    /// </summary>
    private string? ResolveWhatsAppPhone(ReportDeliverySlice? slice, string? manualPhone, string? countryCode)
    {
        if (!string.IsNullOrWhiteSpace(manualPhone))
        {
            return WhatsAppPhoneNormalizer.Normalize(manualPhone, countryCode);
        }

        if (slice == null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(slice.WhatsAppNumber))
        {
            return slice.WhatsAppNumber;
        }

        return WhatsAppPhoneNormalizer.Normalize(slice.Phone, countryCode);
    }

    /// <summary>
    /// The greeting name is the manual name, else the slice's WhatsAppRecipientName, else its
    /// DisplayName unless that is "Full report", else "Sir/Madam", trimmed in each case; a
    /// whole-document slice named "Full report" with no recipient name yields "Sir/Madam".
    /// </summary>
    private static string ResolveReportRecipientName(ReportDeliverySlice? slice, string? manualName)
    {
        if (!string.IsNullOrWhiteSpace(manualName))
        {
            return manualName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(slice?.WhatsAppRecipientName))
        {
            return slice.WhatsAppRecipientName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(slice?.DisplayName) &&
            !string.Equals(slice.DisplayName, "Full report", StringComparison.OrdinalIgnoreCase))
        {
            return slice.DisplayName.Trim();
        }

        return "Sir/Madam";
    }

    /// <summary>
    /// A manual city wins; a blank master city becomes null rather than an empty string.
    /// </summary>
    private static string? FirstRecipientCity(string? manualCity, string? masterCity)
    {
        if (!string.IsNullOrWhiteSpace(manualCity))
        {
            return manualCity.Trim();
        }

        return string.IsNullOrWhiteSpace(masterCity) ? null : masterCity.Trim();
    }

    /// <summary>
    /// Exports the slice PDF, then builds a free-text message and two template parameter lists from
    /// the firm context and hands them all to the outbound service, which chooses how to deliver.
    /// The finally block deletes the temp PDF once SendWithPdf returns, so the outbound service has
    /// to be finished with that path by then.
    /// </summary>
    private ReportWhatsAppSendResult SendWhatsAppSlice(
        ReportWhatsAppSendRequest request,
        string sliceTitle,
        string recipientName,
        string? sliceDisplayName,
        IList rows,
        string phoneDigits,
        string? customerCity,
        List<string> log)
    {
        var tempPdf = BuildTempPdfPath();
        try
        {
            ExportSlicePdf(request.ReportKey, sliceTitle, rows, request.Columns, request.Summary, tempPdf, sliceDisplayName, request.RunOptions);

            var subtitle = ReportPrintMetadataBuilder.BuildSubtitle(request.RunOptions);
            // A blank request message falls back to a default line, and a slice name adds a blank
            // line followed by "Attachment: name.".
            var body = string.IsNullOrWhiteSpace(request.Message)
                ? "Please find the attached report PDF."
                : request.Message!;
            if (!string.IsNullOrWhiteSpace(sliceDisplayName))
            {
                body = $"{body.TrimEnd()}\n\nAttachment: {sliceDisplayName}.";
            }

            string message = WhatsAppMessageFormatter.BuildReportMessage(
                _firmContext,
                request.Title,
                recipientName,
                subtitle,
                body);
            // Uses the slice name, or the recipient name in whole-document mode, so the title
            // "Ledger" with the name "Sir/Madam" becomes "Ledger_Sir_Madam" because '/' is not
            // valid in file names.
            var pdfFileName = SanitizePdfName(request.Title + "_" + (sliceDisplayName ?? recipientName));
            IReadOnlyList<string> parameters = WhatsAppMessageFormatter.BuildReportTemplateParameters(
                _firmContext,
                request.Title,
                recipientName,
                customerCity,
                subtitle);
            IReadOnlyList<string> documentParameters = WhatsAppMessageFormatter.BuildSharedDocumentParameters(
                _firmContext,
                recipientName,
                customerCity,
                request.Title,
                subtitle,
                "See attached PDF");
            // A delivery id is built only when the request has a DeliveryKey, from the composite
            // "key|title|phone", so each slice and number in one request gets its own id; the
            // shared template is chosen by report key.
            ReportWhatsAppSendResult delivery = _whatsAppOutbound.SendWithPdf(
                phoneDigits,
                message,
                tempPdf,
                pdfFileName,
                templateBodyParameters: parameters,
                allowManualFallback: request.AllowManualFallback,
                deliveryId: request.DeliveryKey is null
                    ? null
                    : WhatsAppDeliveryIdentity.Create(request.DeliveryKey + "|" + sliceTitle + "|" + phoneDigits),
                sharedTemplateName: WhatsAppTemplateCatalog.ForReport(request.ReportKey),
                sharedTemplateBodyParameters: documentParameters);
            // Read again here only to pick the log wording: "handled" for automatic sending,
            // "opened" otherwise.
            bool viaTwilio = _whatsAppOutbound.IsAutomaticConfigured;
            log.Add(delivery.Success
                ? (viaTwilio ? "WhatsApp request handled " : "WhatsApp opened ") + sliceTitle + " → " + WhatsAppPhoneNormalizer.FormatDisplay(phoneDigits) +
                  (string.IsNullOrWhiteSpace(delivery.Message) ? "" : " | " + delivery.Message)
                : "WhatsApp failed " + sliceTitle + ": " + delivery.Message);
            return delivery;
        }
        catch (Exception ex)
        {
            // Exceptions from export, formatting or sending become a failed result, so the batch
            // loop keeps going with the next slice.
            log.Add("WhatsApp failed " + sliceTitle + ": " + ex.Message);
            return ReportWhatsAppSendResult.Fail(ex.Message);
        }
        finally
        {
            TryDelete(tempPdf);
        }
    }

    /// <summary>
    /// A non-blank manual value goes through the free-text parser; otherwise the resolver is given
    /// the slice's stored chat ID, username and phone together.
    /// </summary>
    private string? ResolveSliceChatId(ReportDeliverySlice? slice, string? manualValue = null)
    {
        if (!string.IsNullOrWhiteSpace(manualValue))
        {
            return ResolveManualTelegramTarget(manualValue.Trim());
        }

        if (slice == null)
        {
            return null;
        }

        return _telegramChatResolver.ResolveChatId(slice.TelegramChatId, slice.TelegramUsername, slice.Phone);
    }

    private string? ResolveManualTelegramTarget(string manual)
    {
        if (manual.StartsWith('@'))
        {
            return _telegramChatResolver.ResolveChatId(null, manual, null) ?? manual;
        }

        var digits = new string(manual.Where(char.IsDigit).ToArray());
        if (digits.Length >= 5 && manual.All(c => char.IsDigit(c) || c == ' ' || c == '+' || c == '-'))
        {
            // Resolve a synced mobile number first, then treat digits as a chat ID.
            if (digits.Length == 10)
            {
                var resolved = _telegramChatResolver.ResolveChatId(null, null, digits);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }
            }

            return _telegramChatResolver.ResolveChatId(digits, null, null) ?? digits;
        }

        return _telegramChatResolver.ResolveChatId(manual, manual, null) ?? manual;
    }

    /// <summary>
    /// Builds the caption with BuildSliceBody and sends the temp PDF as a Telegram document; the
    /// log records the resolved chat ID, not the text the user typed.
    /// </summary>
    private ReportTelegramSendResult SendTelegramSlice(
        ReportTelegramSendRequest request,
        string sliceTitle,
        string? sliceDisplayName,
        IList rows,
        string chatId,
        List<string> log)
    {
        var tempPdf = BuildTempPdfPath();
        try
        {
            ExportSlicePdf(request.ReportKey, sliceTitle, rows, request.Columns, request.Summary, tempPdf, sliceDisplayName, request.RunOptions);
            var caption = BuildSliceBody(request.Caption, sliceDisplayName);
            ReportTelegramSendResult result = _telegramService.SendDocument(chatId, tempPdf, caption);
            log.Add(result.Success
                ? "Telegram sent " + sliceTitle + " → " + chatId
                : "Telegram failed " + sliceTitle + ": " + result.Message);
            return result;
        }
        catch (Exception ex)
        {
            log.Add("Telegram failed " + sliceTitle + ": " + ex.Message);
            return ReportTelegramSendResult.Fail(ex.Message);
        }
        finally
        {
            TryDelete(tempPdf);
        }
    }

    /// <summary>
    /// Every slice's email shares request.Subject; only the body changes, gaining the slice name,
    /// and the single attachment is the slice's temp PDF.
    /// </summary>
    private ReportEmailTestResult SendSlice(
        ReportEmailSendRequest request,
        string sliceTitle,
        string? sliceDisplayName,
        IList rows,
        IReadOnlyList<string> recipients,
        List<string> log)
    {
        var tempPdf = BuildTempPdfPath();
        try
        {
            ExportSlicePdf(request.ReportKey, sliceTitle, rows, request.Columns, request.Summary, tempPdf, sliceDisplayName, request.RunOptions);
            var body = BuildSliceBody(request.Body, sliceDisplayName);
            ReportEmailTestResult result = _emailService.SendMessage(
                recipients,
                request.Subject,
                body,
                new[] { tempPdf });

            if (result.Success)
            {
                log.Add("Sent " + sliceTitle + " → " + string.Join(", ", recipients));
            }
            else
            {
                log.Add("Failed " + sliceTitle + ": " + result.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            log.Add("Failed " + sliceTitle + ": " + ex.Message);
            return ReportEmailTestResult.Fail(ex.Message);
        }
        finally
        {
            TryDelete(tempPdf);
        }
    }

    /// <summary>
    /// When the print layout matches the on-screen view, the visible columns are printed in
    /// DisplayOrder; otherwise the catalog works out the print columns from the full column set,
    /// including hidden ones.
    /// </summary>
    private void ExportSlicePdf(
        string reportKey,
        string sliceTitle,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine> summary,
        string tempPdf,
        string? sliceDisplayName,
        ReportRunOptions? runOptions)
    {
        IReadOnlyList<ReportColumnOption> printColumns;
        if (!ReportPrintLayoutCatalog.PrintDiffersFromView(reportKey))
        {
            printColumns = columns
                .Where(c => c.IsVisible)
                .OrderBy(c => c.DisplayOrder)
                .ToList();
        }
        else
        {
            printColumns = ReportPrintLayoutCatalog.ResolvePrintColumns(reportKey, columns);
        }

        _printService.ExportPdf(reportKey, sliceTitle, rows, printColumns, summary, tempPdf, sliceDisplayName, runOptions);
    }

    /// <summary>
    /// The "N" GUID format gives 32 hex digits with no hyphens, so each slice and each concurrent
    /// send gets its own file in the temp folder.
    /// </summary>
    private static string BuildTempPdfPath()
    {
        return Path.Combine(Path.GetTempPath(), $"ObtaVex_Report_{Guid.NewGuid():N}.pdf");
    }

    /// <summary>
    /// Each invalid file-name character becomes '_' before trimming; a name that is blank after
    /// replacement becomes "Report".
    /// </summary>
    private static string SanitizePdfName(string name)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, '_');
        }

        return string.IsNullOrWhiteSpace(name) ? "Report" : name.Trim();
    }

    /// <summary>
    /// With no slice name, the base body is returned as is, null included; with both values, a
    /// blank line and "Attachment: name." are appended; with only a slice name, the result is
    /// "Please find attached: name.".
    /// </summary>
    private static string? BuildSliceBody(string? baseBody, string? sliceDisplayName)
    {
        if (string.IsNullOrWhiteSpace(sliceDisplayName))
        {
            return baseBody;
        }

        if (!string.IsNullOrWhiteSpace(baseBody))
        {
            return $"{baseBody}{Environment.NewLine}{Environment.NewLine}Attachment: {sliceDisplayName}.";
        }

        return "Please find attached: " + sliceDisplayName + ".";
    }

    /// <summary>
    /// Success needs at least one send and no failures, and skips do not count against it: 2 sent,
    /// 1 skipped and 0 failed succeeds with "Sent 2, skipped 1, failed 0.", while 0 sent and 3
    /// skipped fails with "No emails were sent.".
    /// </summary>
    private static ReportEmailSendResult BuildEmailResult(int sent, int skipped, int failed, List<string> log)
    {
        var success = sent > 0 && failed == 0;
        var message = sent == 0 && failed == 0
            ? "No emails were sent."
            : $"Sent {sent}, skipped {skipped}, failed {failed}.";

        return new ReportEmailSendResult
        {
            Success = success,
            SentCount = sent,
            SkippedCount = skipped,
            FailedCount = failed,
            LogLines = log,
            Message = message
        };
    }

    /// <summary>
    /// Applies the same success and message rules as the email result, with wording specific to
    /// Telegram.
    /// </summary>
    private static ReportTelegramSendBatchResult BuildTelegramResult(int sent, int skipped, int failed, List<string> log)
    {
        var success = sent > 0 && failed == 0;
        var message = sent == 0 && failed == 0
            ? "No Telegram messages were sent."
            : $"Sent {sent}, skipped {skipped}, failed {failed}.";

        return new ReportTelegramSendBatchResult
        {
            Success = success,
            SentCount = sent,
            SkippedCount = skipped,
            FailedCount = failed,
            LogLines = log,
            Message = message
        };
    }

    /// <summary>
    /// Applies the same success rule; viaTwilio only picks the summary wording, describing either
    /// delivery that is not yet confirmed or chats the user must finish by hand.
    /// </summary>
    private static ReportWhatsAppSendBatchResult BuildWhatsAppResult(int sent, int skipped, int failed, List<string> log, bool viaTwilio)
    {
        var success = sent > 0 && failed == 0;
        var message = sent == 0 && failed == 0
            ? "No WhatsApp messages were sent."
            : viaTwilio
                ? $"Handled {sent}, skipped {skipped}, failed {failed}. See details for queued or manual actions; delivery is not yet confirmed."
                : $"Opened {sent}, skipped {skipped}, failed {failed}. In each chat: Ctrl+V to attach PDF, then Send.";

        return new ReportWhatsAppSendBatchResult
        {
            Success = success,
            SentCount = sent,
            SkippedCount = skipped,
            FailedCount = failed,
            LogLines = log,
            Message = message
        };
    }

    /// <summary>
    /// Swallows every exception so that cleanup in a finally block can never replace the send
    /// result; a missing file does nothing.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort temp file cleanup.
        }
    }
}
