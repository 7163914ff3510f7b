using System.Collections;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;
using ObtaVex.SmtpServer.StandIn;
using ObtaVex.TelegramApi.StandIn;
using ObtaVex.Tests.Data;
using ObtaVex.Tests.Jobs;
using ObtaVex.WhatsAppApi.StandIn;
using Xunit;

namespace ObtaVex.Tests.Servers;

/// <summary>
/// One report sent by e-mail and Telegram through ReportDeliveryOrchestrator, and by WhatsApp through the
/// outbound service the orchestrator hands it to, to the servers' stand-ins, each reached through the
/// address its settings give. The PDF is written by a recording print service: FastReportPrintService
/// cannot run here (no WPF runtime in tests; System.Drawing's GDI+ fonts are Windows-only).
/// </summary>
[Collection("PostgreSQL")]
public sealed class ReportDeliveryTests
{
    /// <summary>
    /// The container from the bootstrapped database, shared with the other PostgreSQL-collection
    /// tests, so anything saved through it must be restored.
    /// </summary>
    private readonly IServiceProvider _services;

    public ReportDeliveryTests(BootstrappedDatabase database) => _services = database.Services;

    // Jobs: ReportSmtpSettings, ReportTelegramSettings, ConnectWhatsApp (signup connects the sender), Delivery of bills and
    // reports (e-mail, WhatsApp, Telegram: each server receives the exported PDF for the right recipient; temporary PDFs are removed)
    [Fact]
    public async Task OneReport_SentByEmailTelegramAndWhatsApp_ArrivesWithItsPdf()
    {
        using var smtp = new SmtpServerStandIn("reports", "smtp-pass");
        using var telegram = new TelegramBotApiStandIn("4242:stand-in");
        using var whatsApp = new WhatsAppApiStandIn("CLT-W1", "sync", "sync-pass");
        var smtpSettings = _services.GetRequiredService<IReportSmtpSettingsService>();
        var telegramSettings = _services.GetRequiredService<IReportTelegramSettingsService>();
        var whatsAppSettings = _services.GetRequiredService<ITwilioWhatsAppSettingsService>();
        // Captured before any change so the finally block can save each one back.
        var (smtpBefore, telegramBefore, whatsAppBefore) = (smtpSettings.GetSettings(), telegramSettings.GetSettings(), whatsAppSettings.GetSettings());
        var restoreServiceHost = PatchJson(SharedInstallPaths.GetServiceHostConfigPath(), root =>
            (root["ServiceHost"] as JsonObject ?? (JsonObject)(root["ServiceHost"] = new JsonObject())!)["MobileSync"] = new JsonObject
            {
                ["EndpointUrl"] = whatsApp.BaseAddress, ["ClientCode"] = "CLT-W1", ["Username"] = "sync", ["Password"] = "sync-pass"
            });
        // Replaces any existing WhatsAppOptions with one that only switches WhatsApp on.
        var restoreUtilities = PatchJson(AppPaths.GetApplicationConfigFile("utilities.json"), root => root["WhatsAppOptions"] = new JsonObject { ["Enabled"] = true });
        try
        {
            smtpSettings.SaveSettings(new ReportSmtpSettings
            {
                Host = smtp.Host, Port = smtp.Port, Username = "reports", Password = "smtp-pass",
                FromAddress = "reports@firm.test", FromDisplayName = "Firm Reports", TimeoutSeconds = 30
            });
            telegramSettings.SaveSettings(new ReportTelegramSettings { BotToken = "4242:stand-in", ApiBaseUrl = telegram.ApiBaseUrl });
            // The default country code 91 is what turns "98765 43210" into "919876543210" in the
            // WhatsApp job checked below.
            whatsAppSettings.SaveSettings(new AutoWhatsAppSettings { Provider = "Meta", DefaultCountryCode = "91" });
            // ConnectWhatsApp: status, then Embedded Signup opened in the browser, then connected.
            var whatsAppApi = _services.GetRequiredService<IMetaWhatsAppApiClient>();
            // Not connected before signup; the test then plays the browser by fetching the signup
            // URL, which must return success before the connection reports connected under CLT-W1.
            Assert.False((await whatsAppApi.GetConnectionAsync())!.IsConnected);
            var signup = await whatsAppApi.StartEmbeddedSignupAsync();
            using (var browser = new HttpClient())
                (await browser.GetAsync(signup!.SignupUrl)).EnsureSuccessStatusCode();
            var connection = await whatsAppApi.GetConnectionAsync();
            Assert.True(connection!.IsConnected);
            Assert.Equal("CLT-W1", connection.ClientCode);

            var chatId = telegram.AddContactShare("Ravi", "+91 98765 43210");
            Assert.True(_services.GetRequiredService<IReportTelegramChatResolver>().SyncContactsFromBot().Success);

            // Exports are recorded in call order: e-mail is [0], Telegram [1] and WhatsApp [2],
            // and the assertions below rely on that.
            var printed = new RecordingPrintService();
            // ActivatorUtilities uses the explicitly passed arguments for matching constructor
            // parameters and takes the rest from the container.
            var outbound = ActivatorUtilities.CreateInstance<WhatsAppOutboundService>(_services, new WhatsAppFeatureGate());
            var orchestrator = ActivatorUtilities.CreateInstance<ReportDeliveryOrchestrator>(_services, printed, outbound);
            // The recording print service writes each row's ToString, e.g. "{ InvoiceNo = SA-D1,
            // NetTotal = 392.00 }".
            IList rows = new List<object> { new { InvoiceNo = "SA-D1", NetTotal = 392.00m }, new { InvoiceNo = "SA-D2", NetTotal = 84.50m } };

            var mail = orchestrator.SendReportEmail(new ReportEmailSendRequest
            {
                ReportKey = "SalesRegister", Title = "Sales Register", Rows = rows, RunOptions = new ReportRunOptions(),
                ManualRecipients = ["buyer@party.test"], Subject = "Sales Register", Body = "Attached."
            });
            var sentTelegram = orchestrator.SendReportTelegram(new ReportTelegramSendRequest
            {
                ReportKey = "SalesRegister", Title = "Sales Register", Rows = rows, RunOptions = new ReportRunOptions(),
                ManualChatId = "98765 43210", Caption = "Sales Register"
            });
            // SendReportWhatsApp cannot be compiled without the WPF runtime (it asks between recipients with a
            // MessageBox), so WhatsApp is sent through the service it hands each recipient's PDF to.
            var pdf = printed.ExportPdf("SalesRegister", "Sales Register", rows, [], [], Path.Combine(Path.GetTempPath(), $"ObtaVex_Report_{Guid.NewGuid():N}.pdf"));
            var sentWhatsApp = outbound.SendWithPdf("98765 43210", "Dear Ravi Traders, your sales register.", pdf, "Sales Register_Ravi Traders");
            // This PDF was made by the test, so the test deletes it; the assertion that all three
            // exported files are gone therefore checks that the orchestrator removed its own two.
            File.Delete(pdf);

            // The message argument puts the delivery log into the failure output.
            Assert.True(mail.Success, string.Join("; ", mail.LogLines));
            Assert.True(sentTelegram.Success, string.Join("; ", sentTelegram.LogLines));
            Assert.True(sentWhatsApp.Success, sentWhatsApp.Message);
            Assert.Equal(3, printed.Exports.Count);
            Assert.All(printed.Exports, e => Assert.False(File.Exists(e.Path)));

            // Exactly one mail, to the manual recipient only.
            var received = Assert.Single(smtp.Messages);
            Assert.Equal(["buyer@party.test"], received.To);
            // The raw message text is re-read as UTF-8 bytes so MimeKit can parse headers and
            // parts.
            var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(received.RawMessage)));
            Assert.Equal("Sales Register", message.Subject);
            var attachment = Assert.Single(message.Attachments.OfType<MimePart>());
            Assert.Equal(Path.GetFileName(printed.Exports[0].Path), attachment.FileName);
            using (var bytes = new MemoryStream())
            {
                // Decoding undoes the transfer encoding, so the bytes compare directly with what
                // the print service wrote.
                attachment.Content.DecodeTo(bytes);
                Assert.Equal(printed.Exports[0].Bytes, bytes.ToArray());
            }

            var document = Assert.Single(telegram.Sent);
            Assert.Equal(("sendDocument", chatId.ToString(), "Sales Register"), (document.Method, document.ChatId, document.Text));
            Assert.Equal(Path.GetFileName(printed.Exports[1].Path), document.FileName);
            Assert.Equal(printed.Exports[1].Bytes, document.File);

            // The WhatsApp job carries the client code, the phone normalised with the country
            // code, the file name, the PDF as base64, the text body and the template name.
            var job = Assert.Single(whatsApp.Jobs);
            Assert.Equal(("CLT-W1", "919876543210", "Sales Register_Ravi Traders.pdf"), (job.Content.ClientCode, job.Content.ToPhone, job.Content.DocumentFileName));
            Assert.Equal(printed.Exports[2].Bytes, Convert.FromBase64String(job.Content.DocumentBase64!));
            Assert.Equal("Dear Ravi Traders, your sales register.", job.Content.TextBody);
            Assert.Equal("obtavex_document", job.Content.TemplateName);
        }
        finally
        {
            smtpSettings.SaveSettings(smtpBefore);
            telegramSettings.SaveSettings(telegramBefore);
            whatsAppSettings.SaveSettings(whatsAppBefore);
            restoreServiceHost();
            restoreUtilities();
        }
    }

    // Jobs: auto-email (ScheduledReportEmailRunner, as ServiceHost's email-now runs it): a dry run sends
    // nothing, and once dry run is off the real run for the same period still sends the report.
    [Fact]
    public async Task ScheduledEmail_DryRunThenRealRun_SendsTheReport()
    {
        // Documents tagged RDJ are saved before the job runs over the sales register.
        await ReportFamiliesJobsTests.SaveDocumentsAsync(_services, "RDJ");
        using var smtp = new SmtpServerStandIn("reports", "smtp-pass");
        var smtpSettings = _services.GetRequiredService<IReportSmtpSettingsService>();
        var smtpBefore = smtpSettings.GetSettings();
        try
        {
            smtpSettings.SaveSettings(new ReportSmtpSettings
            {
                Host = smtp.Host, Port = smtp.Port, Username = "reports", Password = "smtp-pass",
                FromAddress = "reports@firm.test", TimeoutSeconds = 30
            });
            // No WhatsApp outbound service is passed; this test only sends e-mail.
            var orchestrator = ActivatorUtilities.CreateInstance<ReportDeliveryOrchestrator>(_services, new RecordingPrintService());
            // The wrapper makes the runner resolve this orchestrator instead of the container's,
            // so its PDF comes from the recording print service.
            var runner = new ScheduledReportEmailRunner(new WithOrchestrator(_services, orchestrator));
            var job = new AutoEmailJobSettings { Enabled = true, ReportKey = "SalesRegister", UseDivisionCycle = false, FallbackRecipients = ["owner@firm.test"] };
            // The same set is passed to both runs; the real run still sending shows the dry run
            // left nothing in it that blocks the real one.
            var completed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Assert.Equal("Dry run completed.", (await runner.RunJobAsync(job, new AutoEmailSettings { DryRun = true }, completed)).Message);
            var real = await runner.RunJobAsync(job, new AutoEmailSettings { DryRun = false }, completed);

            Assert.True(real.Success, real.Message);
            // With UseDivisionCycle off, the only recipient is the fallback address.
            Assert.Equal(["owner@firm.test"], Assert.Single(smtp.Messages).To);
        }
        finally
        {
            smtpSettings.SaveSettings(smtpBefore);
        }
    }

    /// <summary>Changes a JSON settings file; the returned action puts back what was there.</summary>
    private static Action PatchJson(string path, Action<JsonObject> change)
    {
        // Null marks a file that did not exist, which the restore action then deletes instead of
        // rewriting.
        var previous = File.Exists(path) ? File.ReadAllText(path) : null;
        // An absent file or a root that is not a JSON object starts from an empty object; text
        // that is not valid JSON makes JsonNode.Parse throw.
        var root = (previous == null ? null : JsonNode.Parse(previous) as JsonObject) ?? new JsonObject();
        change(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole file is rewritten from the changed tree, so formatting of the old file is not
        // kept, but the restore action writes the old text back exactly.
        File.WriteAllText(path, root.ToJsonString());
        return () =>
        {
            if (previous == null)
                File.Delete(path);
            else
                File.WriteAllText(path, previous);
        };
    }

    /// <summary>App's services with the orchestrator that writes through the recording print service.</summary>
    private sealed class WithOrchestrator(IServiceProvider services, IReportDeliveryOrchestrator orchestrator) : IServiceProvider
    {
        /// <summary>
        /// Every other service type is passed through to the container.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IReportDeliveryOrchestrator) ? orchestrator : services.GetService(serviceType);
    }

    /// <summary>Writes the title and rows to the file the orchestrator asks for and keeps what it wrote.</summary>
    private sealed class RecordingPrintService : IReportPrintService
    {
        public List<(string Path, byte[] Bytes)> Exports { get; } = [];

        /// <summary>
        /// Claims every report key, so the orchestrator never rejects SalesRegister for lack of a
        /// layout.
        /// </summary>
        public bool SupportsReport(string reportKey) => true;

        public string ExportPdf(string reportKey, string title, IList rows, IReadOnlyList<ReportColumnOption> columns,
            IReadOnlyList<ReportSummaryLine> summary, string outputPath, string? printContextName = null, ReportRunOptions? runOptions = null)
        {
            // The "PDF" is just the title and one row per line, e.g. "Sales Register\n{ InvoiceNo
            // = SA-D1, … }", which is enough to compare bytes across channels.
            var bytes = Encoding.UTF8.GetBytes(title + "\n" + string.Join("\n", rows.Cast<object>()));
            File.WriteAllBytes(outputPath, bytes);
            Exports.Add((outputPath, bytes));
            return outputPath;
        }

        /// <summary>
        /// Only export is needed here; preview and printing throw if anything calls them.
        /// </summary>
        public ReportPrintResult ShowPrintPreview(string reportKey, string title, IList rows, IReadOnlyList<ReportColumnOption> columns,
            IReadOnlyList<ReportSummaryLine> summary, string? printContextName = null, ReportRunOptions? runOptions = null) =>
            throw new NotSupportedException();

        public ReportPrintResult PrintToPrinter(string reportKey, string title, IList rows, IReadOnlyList<ReportColumnOption> columns,
            IReadOnlyList<ReportSummaryLine> summary, string? printContextName = null, ReportRunOptions? runOptions = null) =>
            throw new NotSupportedException();
    }
}
