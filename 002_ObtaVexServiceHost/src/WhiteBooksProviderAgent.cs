using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.ServiceHost;

/// <summary>
/// Provider-API mode of the e-Invoice cycle. Pending GenerateEInvoice / CancelEInvoice queue rows,
/// and when e-Way Bill work is on the e-Way Bill rows the profile has a path for (generate by IRN,
/// portal-upload generate, Part B, transporter, extend, cancel; close stays manual), are sent to the WhiteBooks
/// provider of the saved WhiteBooks settings (the active profile; the ServiceHost API base URL and
/// GSTIN override it when set) while the provider is enabled there; with manual approval only the
/// rows the operator picked are sent. The e-Way Bill operations other than the two generates send
/// the request the row holds. The IRN, acknowledgement or e-Way Bill that come back are
/// written onto the invoice and the row; a transient failure puts the row back in the queue until
/// the policy's retry count is used up.
/// </summary>
internal sealed class WhiteBooksProviderAgent
{
    private const string EWayGenerate = "GenerateEWayBillPortalUpload";
    private const string EWayByIrn = "GenerateEWayBill";
    private static readonly Dictionary<string, Func<WhiteBooksEnvironmentProfile, string>> EWayPaths = new()
    {
        [EWayGenerate] = p => p.GeneratePath,
        [EWayByIrn] = p => p.EInvoiceGenerateEWayBillPath,
        ["UpdateEWayBillPartB"] = p => p.UpdatePartBPath,
        ["UpdateEWayBillTransporter"] = p => p.UpdateTransporterPath,
        ["ExtendEWayBill"] = p => p.ExtendValidityPath,
        ["CancelEWayBill"] = p => p.CancelPath
    };
    private readonly EInvoiceAutomationSettings _settings;
    private readonly string _workerId =
        $"{Environment.MachineName}:{Environment.ProcessId}:{Guid.NewGuid():N}";

    public WhiteBooksProviderAgent(EInvoiceAutomationSettings settings)
    {
        _settings = settings;
    }

    public async Task<string> RunOnceAsync(EInvoiceProcessOptions options, CancellationToken cancellationToken)
    {
        var eway = options.ProcessEWayBill && _settings.EWayBillEnabled;
        if (!options.ProcessEInvoice && !eway || options.ImportResponsesOnly)
        {
            return "e-Invoice WhiteBooks: no e-Invoice work requested.";
        }

        HeadlessReportServiceBootstrap.EnsureInitialized();
        var runtime = new WhiteBooksProviderSettingsService().LoadForServiceHost();
        var profile = runtime.Profile;
        var policy = runtime.Settings.Operations;
        var selected = options.OutboxIds?.ToHashSet();
        if (!runtime.Settings.Enabled)
        {
            return "e-Invoice WhiteBooks: the provider is switched off in the WhiteBooks settings; nothing was sent.";
        }

        if (policy.RequireManualApproval && selected == null)
        {
            return "e-Invoice WhiteBooks: manual approval is on; pick the rows to send in the GST Compliance Queue.";
        }

        var baseUrl = (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) ? profile.BaseUrl : _settings.ApiBaseUrl)
            .Trim().TrimEnd('/');
        var gstin = string.IsNullOrWhiteSpace(_settings.Gstin) ? profile.Gstin : _settings.Gstin.Trim();

        var db = HeadlessReportServiceBootstrap.GetRequiredService<IDatabaseManager>();
        var firm = HeadlessReportServiceBootstrap.GetRequiredService<IFirmContextService>();
        var builder = new EInvoiceJsonService(db, firm, _settings.EnforceThirtyDayReportingLimit);
        var ewayBuilder = new EWayBillJsonService(db, firm);

        await using var year = db.GetActiveYearContext();
        var now = DateTime.UtcNow;
        var ewayOperations = EWayPaths.Keys.ToList();
        var query = year.GstComplianceOutbox
            .Where(x => options.ProcessEInvoice && (x.Operation == "GenerateEInvoice" || x.Operation == "CancelEInvoice")
                || eway && ewayOperations.Contains(x.Operation))
            .Where(x => x.Status == "Pending" || x.Status == "Processing" && x.LockedUntilUtc < now
                || selected != null && (x.Status == "Failed" || x.Status == "ValidationFailed"))
            .Where(x => x.NextAttemptUtc == null || x.NextAttemptUtc <= now);
        if (selected != null)
        {
            query = query.Where(x => selected.Contains(x.Id));
        }

        var work = await query.OrderBy(x => x.CreatedUtc)
            .Take(selected?.Count ?? policy.BatchSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (work.Count == 0)
        {
            return "e-Invoice WhiteBooks: no pending e-Invoice work.";
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(policy.TimeoutSeconds) };
        // Every call carries the Authentication parameters of its API's rules (e-Invoice or e-Way
        // Bill) as headers; the token from that API's authentication call is added for the
        // document calls.
        var authMessage = string.Empty;
        async Task<Dictionary<string, string>?> AuthenticateAsync(List<WhiteBooksParameterRule> rules, string path)
        {
            var parameters = rules
                .Where(rule => rule.Category == "Authentication" || rule.ApiParameter == "irp")
                .ToDictionary(rule => rule.ApiParameter, rule => ResolveParameter(rule, runtime, gstin));
            var auth = await SendAsync(http, HttpMethod.Get, baseUrl + path, parameters, null, cancellationToken)
                .ConfigureAwait(false);
            var token = auth.IsSuccess ? ReadData(auth.Body, "AuthToken") : null;
            if (string.IsNullOrWhiteSpace(token))
            {
                authMessage = $"e-Invoice WhiteBooks authentication failed: {auth.ErrorCode} {auth.Message}".TrimEnd();
                return null;
            }

            parameters["auth-token"] = token;
            return parameters;
        }

        var headers = await AuthenticateAsync(runtime.Settings.EInvoiceParameters, profile.EInvoiceAuthenticationPath).ConfigureAwait(false);
        var ewayHeaders = headers != null && work.Any(x => EWayPaths.ContainsKey(x.Operation) && x.Operation != EWayByIrn)
            ? await AuthenticateAsync(runtime.Settings.Parameters, profile.AuthenticationPath).ConfigureAwait(false)
            : headers;
        if (headers == null || ewayHeaders == null)
        {
            // Nothing was sent for the documents, so the rows stay as they are for the next cycle.
            ServiceHostLog.Warn(authMessage);
            return authMessage;
        }

        int generated = 0, cancelled = 0, ewayGenerated = 0, ewayOther = 0, retrying = 0, failed = 0;
        foreach (var item in work)
        {
            item.Status = "Processing";
            item.LockedBy = _workerId;
            item.LockedUntilUtc = now.AddMinutes(10);
            item.AttemptCount++;
            var isCancel = item.Operation == "CancelEInvoice";
            var isEWay = EWayPaths.ContainsKey(item.Operation);
            var invoice = await year.SalesInvoices.FirstOrDefaultAsync(x => x.Id == item.DocumentId, cancellationToken)
                .ConfigureAwait(false);
            if (invoice == null)
            {
                Fail(item, null, "document", $"Sales invoice {item.DocumentId} was not found.", isCancel);
                failed++;
                await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            if (isEWay) invoice.EWayBillAttemptCount++;
            else invoice.EInvoiceAttemptCount++;
            // An IRN generated with EwbDtls already brought this row's bill onto the invoice (Completed),
            // so the row is completed with that bill and nothing is sent.
            var recorded = item.Operation == EWayByIrn && !string.IsNullOrWhiteSpace(invoice.EwayBillNo) && invoice.EwayBillStatus == "Completed";
            string? json = null;
            if (isCancel || isEWay && item.Operation is not (EWayGenerate or EWayByIrn))
            {
                json = string.IsNullOrWhiteSpace(item.RequestJson) ? null : item.RequestJson;
                if (json == null)
                {
                    Fail(item, invoice, "validation", $"Queued {item.Operation} work #{item.Id} carries no request JSON.", true);
                }
            }
            else if (!recorded)
            {
                bool valid;
                IReadOnlyList<string> errors;
                if (item.Operation == EWayByIrn) (valid, json, errors, _, _) = await ewayBuilder.BuildGenerateByIrnAsync(item.DocumentId, cancellationToken).ConfigureAwait(false);
                else if (isEWay) (valid, json, errors, _, _) = await ewayBuilder.BuildWhiteBooksDirectGenerateAsync(item.DocumentId, cancellationToken).ConfigureAwait(false);
                else (valid, json, errors, _, _) = await builder.BuildSalesInvoiceAsync(item.DocumentId, cancellationToken).ConfigureAwait(false);
                json = valid ? json : null;
                if (json == null)
                {
                    Fail(item, invoice, "validation",
                        errors.Count == 0 ? "Validation failed." : string.Join("; ", errors), false);
                }
            }

            if (json == null && !recorded)
            {
                failed++;
                await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            var path = isEWay ? EWayPaths[item.Operation](profile) : isCancel ? profile.EInvoiceCancelIrnPath : profile.EInvoiceGenerateIrnPath;
            var result = recorded ? new WhiteBooksApiResult(true, false, HttpStatusCode.OK, null, null, null) : await SendAsync(http, HttpMethod.Post, baseUrl + path, isEWay && item.Operation != EWayByIrn ? ewayHeaders : headers, json, cancellationToken)
                .ConfigureAwait(false);
            if (result.IsSuccess)
            {
                var irn = ReadData(result.Body, "Irn");
                if (isEWay)
                {
                    // Generate by IRN answers EwbNo/EwbDt/EwbValidTill; Part B, transporter, extend
                    // and cancel answer only what they changed, so the rest is kept.
                    invoice.EwayBillNo = ReadData(result.Body, "ewayBillNo") ?? ReadData(result.Body, "EwbNo") ?? invoice.EwayBillNo;
                    invoice.EwayBillDate = ParseProviderDate(ReadData(result.Body, "ewayBillDate") ?? ReadData(result.Body, "EwbDt")) ?? invoice.EwayBillDate;
                    invoice.EwayValidUpto = ParseProviderDate(ReadData(result.Body, "validUpto") ?? ReadData(result.Body, "EwbValidTill")) ?? invoice.EwayValidUpto;
                    invoice.EwayBillStatus = item.Operation == "CancelEWayBill" ? "Cancelled" : "Completed";
                    item.ProviderTransactionId = invoice.EwayBillNo;
                    if (item.Operation is EWayGenerate or EWayByIrn) ewayGenerated++;
                    else ewayOther++;
                }
                else if (isCancel)
                {
                    invoice.EInvoiceStatus = "Cancelled";
                    item.ProviderTransactionId = irn ?? invoice.Irn;
                    cancelled++;
                }
                else
                {
                    invoice.Irn = irn;
                    invoice.AckNo = ReadData(result.Body, "AckNo");
                    invoice.AckDate = ParseProviderDate(ReadData(result.Body, "AckDt"));
                    invoice.EInvoiceSignedInvoice = ReadData(result.Body, "SignedInvoice");
                    invoice.EInvoiceSignedQr = ReadData(result.Body, "SignedQRCode");
                    invoice.EInvoiceStatus = "Completed";
                    var ewayBillNo = ReadData(result.Body, "EwbNo");
                    if (!string.IsNullOrWhiteSpace(ewayBillNo))
                    {
                        invoice.EwayBillNo = ewayBillNo;
                        invoice.EwayBillDate = ParseProviderDate(ReadData(result.Body, "EwbDt")) ?? invoice.EwayBillDate;
                        invoice.EwayValidUpto = ParseProviderDate(ReadData(result.Body, "EwbValidTill")) ?? invoice.EwayValidUpto;
                        invoice.EwayBillStatus = "Completed";
                    }

                    item.ProviderTransactionId = irn;
                    generated++;
                }

                if (isEWay) invoice.EwayLastError = null;
                else invoice.EInvoiceError = null;
                item.Status = "Completed";
                item.CompletedUtc = DateTime.UtcNow;
                item.NextAttemptUtc = null;
                item.LastErrorCode = null;
                item.LastErrorMessage = null;
                item.LockedBy = null;
                item.LockedUntilUtc = null;
            }
            else if (result.IsTransient && item.AttemptCount <= policy.MaxRetryCount)
            {
                // Retries are counted by the row's attempts: the first try plus MaxRetryCount more.
                item.Status = "Pending";
                item.NextAttemptUtc = DateTime.UtcNow.AddSeconds(policy.RetryDelaySeconds);
                item.LastErrorCode = result.ErrorCode;
                item.LastErrorMessage = (result.Message ?? string.Empty).Truncate(2000);
                item.LockedBy = null;
                item.LockedUntilUtc = null;
                var error = $"{result.ErrorCode}: {result.Message}".Truncate(500);
                if (isEWay) invoice.EwayLastError = error;
                else invoice.EInvoiceError = error;
                retrying++;
            }
            else
            {
                Fail(item, invoice, result.ErrorCode, result.Message ?? "The provider refused the request.", isCancel);
                failed++;
            }

            await year.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        var summary = $"e-Invoice WhiteBooks: IRN generated={generated}, cancelled={cancelled}, e-Way Bills generated={ewayGenerated}, other e-Way Bill operations={ewayOther}, retry pending={retrying}, failed={failed}";
        ServiceHostLog.Info(summary);
        return summary;
    }

    private static void Fail(GstComplianceOutbox item, SalesInvoice? invoice, string? code, string message, bool isCancel)
    {
        item.Status = "Failed";
        item.LastErrorCode = code;
        item.LastErrorMessage = message.Truncate(2000);
        item.LockedBy = null;
        item.LockedUntilUtc = null;
        if (invoice == null)
        {
            return;
        }

        if (EWayPaths.ContainsKey(item.Operation))
        {
            invoice.EwayBillStatus = "Failed";
            invoice.EwayLastError = $"{code}: {message}".Truncate(500);
            return;
        }

        invoice.EInvoiceStatus = isCancel ? "CancellationFailed" : "Failed";
        invoice.EInvoiceError = $"{code}: {message}".Truncate(500);
    }

    private static string ResolveParameter(
        WhiteBooksParameterRule rule,
        WhiteBooksProviderRuntimeConfiguration runtime,
        string gstin)
    {
        var credentials = runtime.Credentials;
        return rule.Source switch
        {
            "Credentials.RegisteredEmail" => credentials.RegisteredEmail,
            "Credentials.Username" => credentials.Username,
            "Credentials.Password" => credentials.Password,
            "Credentials.ClientId" => credentials.ClientId,
            "Credentials.ClientSecret" => credentials.ClientSecret,
            "Profile.Gstin" => gstin,
            "Profile.IpAddress" => runtime.Profile.ResolveEWayBillIpAddress(),
            "Profile.EInvoiceIpAddress" => runtime.Profile.ResolveEInvoiceIpAddress(),
            _ when rule.ApiParameter == "irp" && !string.IsNullOrWhiteSpace(runtime.Profile.Irp) => runtime.Profile.Irp,
            _ => rule.DefaultValue
        };
    }

    /// <summary>
    /// Network failures, timeouts, 408, 429 and 5xx answers are transient. Any other answer counts
    /// only when its status_cd is "1"; otherwise its error list (status_desc) is the failure.
    /// </summary>
    private static async Task<WhiteBooksApiResult> SendAsync(
        HttpClient http,
        HttpMethod method,
        string url,
        IReadOnlyDictionary<string, string> headers,
        string? json,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value ?? string.Empty);
        }

        if (json != null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new WhiteBooksApiResult(false, true, 0, null, "network", ex.Message);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            if (code is 408 or 429 || code >= 500)
            {
                return new WhiteBooksApiResult(false, true, response.StatusCode, body, code.ToString(CultureInfo.InvariantCulture),
                    $"Provider answered HTTP {code}.");
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var status = root.TryGetProperty("status_cd", out var statusCode) ? statusCode.ToString() : null;
                if (response.IsSuccessStatusCode && status == "1")
                {
                    return new WhiteBooksApiResult(true, false, response.StatusCode, body, null, null);
                }

                var (errorCode, message) = ReadErrors(root.TryGetProperty("status_desc", out var desc) ? desc.ToString() : null);
                return new WhiteBooksApiResult(false, false, response.StatusCode, body,
                    errorCode ?? code.ToString(CultureInfo.InvariantCulture), message ?? $"Provider answered HTTP {code}.");
            }
            catch (JsonException)
            {
                return new WhiteBooksApiResult(false, false, response.StatusCode, body, code.ToString(CultureInfo.InvariantCulture),
                    $"Provider answered HTTP {code} without JSON.");
            }
        }
    }

    /// <summary>
    /// status_desc is either plain text or a JSON list of {ErrorCode, ErrorMessage}; codes are
    /// joined with commas and messages with " | ".
    /// </summary>
    private static (string? Code, string? Message) ReadErrors(string? description)
    {
        if (string.IsNullOrWhiteSpace(description) || !description.TrimStart().StartsWith('['))
        {
            return (null, description);
        }

        using var doc = JsonDocument.Parse(description);
        var codes = new List<string>();
        var messages = new List<string>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.TryGetProperty("ErrorCode", out var code))
            {
                codes.Add(code.ToString());
            }

            if (item.TryGetProperty("ErrorMessage", out var message))
            {
                messages.Add(message.ToString());
            }
        }

        return (codes.Count == 0 ? null : string.Join(",", codes).Truncate(100),
            messages.Count == 0 ? null : string.Join(" | ", messages));
    }

    private static string? ReadData(string? body, string name)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    private static DateTime? ParseProviderDate(string? value)
    {
        return DateTime.TryParseExact(value, new[] { "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy HH:mm:ss" },
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
    }
}
