/*
 * Imports e-invoice and e-way bill replies that arrive as JSON files in a response folder, and
 * writes their results onto sales invoices and, where a job can be matched, onto GST compliance
 * outbox jobs. ImportAvailableAsync takes the oldest files first, up to a per-cycle limit, and
 * tries three routes in a fixed order: a reply tied to an outbox job by an "outbox-<digits>" file
 * name, a reply that carries only an e-way bill, and finally a match of every parsed response to
 * an invoice by document number. Visit and FindEWayResponse walk the JSON recursively, opening
 * JSON held inside string values and inside signed-invoice payloads, and the small helpers read
 * properties case-insensitively. Each file ends in the processed or failed subfolder, and a thrown
 * exception also leaves an error text file beside the original path.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.ServiceHost;

/// <summary>
/// The settings give the on/off switch, the folder override and the per-cycle file limit; the class
/// keeps no other state, so every call lists the folder again.
/// </summary>
public sealed class EInvoiceResponseImportService(EInvoiceAutomationSettings settings)
{
    /// <summary>
    /// Handles one cycle and returns its counts; a file handled by the outbox route or the e-way
    /// route counts as one read and one update, while the document-number route counts per response
    /// inside the file.
    /// </summary>
    public async Task<EInvoiceResponseImportSummary> ImportAvailableAsync(CancellationToken cancellationToken = default)
    {
        var summary = new EInvoiceResponseImportSummary();
        // When sync is off, nothing on disk is touched, not even the folders.
        if (!settings.ResponseSyncEnabled)
        {
            return summary;
        }

        var responseDirectory = ResolveResponseDirectory();
        // The folders are created before any file is read, so MoveToFolder always has a target;
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(responseDirectory);
        Directory.CreateDirectory(Path.Combine(responseDirectory, "processed"));
        Directory.CreateDirectory(Path.Combine(responseDirectory, "failed"));

        // EnumerateFiles with no search option lists only the top folder, so files already moved
        // into processed or failed are not read again; the oldest write time comes first.
        var files = Directory
            .EnumerateFiles(responseDirectory, "*.json")
            .Where(x => !Path.GetDirectoryName(x)!.EndsWith("processed", StringComparison.OrdinalIgnoreCase)
                && !Path.GetDirectoryName(x)!.EndsWith("failed", StringComparison.OrdinalIgnoreCase))
            .OrderBy(File.GetLastWriteTimeUtc)
            .ToList();
        // Take with a limit of zero or below yields no files, so such a setting makes the cycle
        // read nothing.
        foreach (var path in files.Take(settings.MaximumResponseFilesPerCycle))
        {
            // Cancellation is checked between files; inside a file, only the awaited reads and
            // saves that take the token can stop early.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var json = await File.ReadAllTextAsync(path, cancellationToken);
                // A database manager is resolved for each file, and every route opens its own year
                // context from it.
                var db = HeadlessReportServiceBootstrap.GetRequiredService<IDatabaseManager>();
                var importedCorrelatedResponse = await TryImportCorrelatedEInvoiceResponseAsync(
                    db,
                    path,
                    json,
                    cancellationToken);
                // This parse runs even when the outbox route did not get as far as parsing, so
                // malformed JSON throws here and the file goes to the catch block.
                var parsedResponses = ParseResponses(json);
                if (importedCorrelatedResponse)
                {
                    summary.ResponsesRead++;
                    summary.InvoicesUpdated++;
                    MoveToFolder(path, Path.Combine(responseDirectory, "processed"));
                    continue;
                }

                // Runs only when the outbox route declined, for example when the file name holds
                // no outbox id or the job is not an e-invoice job.
                var importedEWayOnlyResponse = await TryImportEWayOnlyResponseAsync(
                    db,
                    path,
                    json,
                    cancellationToken);
                if (importedEWayOnlyResponse)
                {
                    summary.ResponsesRead++;
                    summary.InvoicesUpdated++;
                    MoveToFolder(path, Path.Combine(responseDirectory, "processed"));
                    continue;
                }
                // A file with no recognisable response is counted as skipped and moved to the
                // failed folder.
                if (parsedResponses.Count == 0)
                {
                    summary.ResponsesSkipped++;
                    MoveToFolder(path, Path.Combine(responseDirectory, "failed"));
                    continue;
                }

                // Each response opens its own context and saves on its own, so responses saved
                // before a later one throws stay saved while the file itself is moved to failed.
                foreach (var response in parsedResponses)
                {
                    using var year = db.GetActiveYearContext();
                    var invoice = await year.SalesInvoices
                        .Include(x => x.Items)
                        .FirstOrDefaultAsync(
                            x => x.InvoiceNo == response.DocumentNumber,
                            cancellationToken);
                    // An unknown document number skips only this response; the file still goes to
                    // processed at the end.
                    if (invoice is null)
                    {
                        summary.ResponsesSkipped++;
                        continue;
                    }

                    // An error message takes priority over an IRN found in the same response.
                    if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    {
                        invoice.EInvoiceStatus = "Failed";
                        // With code "2150" and message "Duplicate IRN" this stores "2150:
                        // Duplicate IRN"; Trim only strips the outer spaces, so a missing code
                        // still leaves ": " in front.
                        invoice.EInvoiceError =
                            $"{response.ErrorCode}: {response.ErrorMessage}".Trim();
                        invoice.EwayLastError = invoice.EInvoiceError;
                    }
                    else if (!string.IsNullOrWhiteSpace(response.Irn))
                    {
                        invoice.Irn = response.Irn;
                        invoice.AckNo = response.AckNo;
                        invoice.AckDate = response.AckDate;
                        invoice.EInvoiceSignedInvoice = response.SignedInvoice;
                        invoice.EInvoiceSignedQr = response.SignedQrCode;
                        // A blank provider status becomes "Generated"; otherwise the provider's
                        // own status text is stored as it is.
                        invoice.EInvoiceStatus = string.IsNullOrWhiteSpace(response.Status)
                            ? "Generated"
                            : response.Status;
                        invoice.EInvoiceError = null;
                        // E-way fields change only when the reply names an e-way bill, and a
                        // missing date keeps the stored one.
                        if (!string.IsNullOrWhiteSpace(response.EWayBillNo))
                        {
                            invoice.EwayBillNo = response.EWayBillNo;
                            invoice.EwayBillDate = response.EWayBillDate ?? invoice.EwayBillDate;
                            invoice.EwayValidUpto = response.EWayBillValidUntil ?? invoice.EwayValidUpto;
                            invoice.EwayBillStatus = "Generated";
                            invoice.EwayLastError = null;
                        }
                    }
                    else
                    {
                        // A response with neither an error nor an IRN changes nothing and is not
                        // saved.
                        summary.ResponsesSkipped++;
                        continue;
                    }

                    await year.SaveChangesAsync(cancellationToken);
                    summary.ResponsesRead++;
                    summary.InvoicesUpdated++;
                }

                // The file goes to processed even when every response in it was skipped.
                MoveToFolder(path, Path.Combine(responseDirectory, "processed"));
            }
            catch (Exception ex)
            {
                // The file is moved before the error text is written, because MoveToFolder deletes
                // any error file at that path and would otherwise remove the new one.
                summary.ResponsesFailed++;
                var errorPath = path + ".error.txt";
                MoveToFolder(path, Path.Combine(responseDirectory, "failed"));
                await File.WriteAllTextAsync(errorPath, ex.ToString(), cancellationToken);
            }
        }

        return summary;
    }

    /// <summary>
    /// Handles a reply whose file name names an outbox job for generating or cancelling an
    /// e-invoice, and updates that job and its invoice together in one save. It returns false,
    /// leaving the file to the later routes, when no job, invoice or usable response is found; a
    /// clash of IRNs throws instead.
    /// </summary>
    private static async Task<bool> TryImportCorrelatedEInvoiceResponseAsync(
        IDatabaseManager db,
        string path,
        string json,
        CancellationToken cancellationToken)
    {
        // For "irp-outbox-42.json" the name without extension is "irp-outbox-42", which gives 42.
        var outboxId = ParseOutboxId(Path.GetFileNameWithoutExtension(path));
        if (!outboxId.HasValue)
        {
            return false;
        }

        using var year = db.GetActiveYearContext();
        // Global query filters are bypassed, so the job is found by id whatever filters the
        // context sets.
        var work = await year.GstComplianceOutbox
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == outboxId.Value, cancellationToken);
        // Jobs for other operations are left to TryImportEWayOnlyResponseAsync.
        if (work is null
            || work.Operation is not ("GenerateEInvoice" or "CancelEInvoice"))
        {
            return false;
        }

        var invoice = await year.SalesInvoices
            .FirstOrDefaultAsync(x => x.Id == work.DocumentId, cancellationToken);
        if (invoice is null)
        {
            return false;
        }

        // Only the first response found in the file is used for the job.
        var response = ParseResponses(json).FirstOrDefault();
        if (response is null)
        {
            return false;
        }

        // A failed reply releases the job's lock fields and clears CompletedUtc; the invoice
        // status tells a failed cancellation apart from a failed generation.
        if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
        {
            work.Status = "Failed";
            work.CompletedUtc = null;
            work.LastErrorCode = response.ErrorCode;
            work.LastErrorMessage = response.ErrorMessage.Truncate(2_000);
            work.LockedBy = null;
            work.LockedUntilUtc = null;
            invoice.EInvoiceStatus = work.Operation == "CancelEInvoice"
                ? "CancellationFailed"
                : "Failed";
            await year.SaveChangesAsync(cancellationToken);
            return true;
        }

        // A cancellation needs no IRN in the reply; the transaction id falls back to the IRN
        // already on the invoice.
        if (work.Operation == "CancelEInvoice")
        {
            invoice.EInvoiceStatus = "Cancelled";
            work.Status = "Completed";
            work.CompletedUtc = DateTime.UtcNow;
            work.ProviderTransactionId = response.Irn ?? invoice.Irn;
            work.LastErrorCode = null;
            work.LastErrorMessage = null;
            work.LockedBy = null;
            work.LockedUntilUtc = null;
            await year.SaveChangesAsync(cancellationToken);
            return true;
        }

        // A generation reply without an IRN returns false, so the file can still be matched by the
        // later routes.
        if (string.IsNullOrWhiteSpace(response.Irn))
        {
            return false;
        }

        // Throwing here, before any save, leaves the invoice and job unchanged and sends the file
        // to the failed folder through the caller's catch block.
        if (!string.IsNullOrWhiteSpace(invoice.Irn)
            && !string.Equals(invoice.Irn, response.Irn, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Invoice {invoice.InvoiceNo} already contains a different IRN.");
        }

        invoice.Irn = response.Irn;
        invoice.AckNo = response.AckNo;
        invoice.AckDate = response.AckDate;
        invoice.EInvoiceSignedInvoice = response.SignedInvoice;
        invoice.EInvoiceSignedQr = response.SignedQrCode;
        invoice.EInvoiceStatus = "Completed";
        // The null-coalescing assignments keep stored e-way values when the reply omits them.
        invoice.EwayBillNo = response.EWayBillNo ?? invoice.EwayBillNo;
        invoice.EwayBillDate = response.EWayBillDate ?? invoice.EwayBillDate;
        invoice.EwayValidUpto = response.EWayBillValidUntil ?? invoice.EwayValidUpto;
        // The e-way status changes only when the reply names an e-way bill.
        if (!string.IsNullOrWhiteSpace(response.EWayBillNo))
        {
            invoice.EwayBillStatus = "Completed";
        }

        work.Status = "Completed";
        work.CompletedUtc = DateTime.UtcNow;
        work.ProviderTransactionId = response.Irn;
        work.LastErrorCode = null;
        work.LastErrorMessage = null;
        work.LockedBy = null;
        work.LockedUntilUtc = null;
        await year.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Handles a reply that names an e-way bill but no IRN, finds the outbox job it answers and
    /// sets the job and the invoice's e-way fields in one save. It returns false when the file is
    /// not such a reply or no job or invoice can be found.
    /// </summary>
    private static async Task<bool> TryImportEWayOnlyResponseAsync(
        IDatabaseManager db,
        string path,
        string json,
        CancellationToken cancellationToken)
    {
        // Malformed JSON throws here and reaches the caller's catch block.
        using var parsed = JsonDocument.Parse(json);
        var response = FindEWayResponse(parsed.RootElement);
        // Replies with an IRN belong to the e-invoice routes. Because FindEWayResponse needs an
        // e-way number or an IRN, every reply past this check has an e-way number.
        if (response is null || !string.IsNullOrWhiteSpace(response.Irn))
        {
            return false;
        }

        using var year = db.GetActiveYearContext();
        GstComplianceOutbox? work = null;
        // A job found by the outbox id is used whatever its operation.
        var outboxId = ParseOutboxId(Path.GetFileNameWithoutExtension(path));
        if (outboxId.HasValue)
        {
            work = await year.GstComplianceOutbox
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.Id == outboxId.Value, cancellationToken);
        }

        // When the file name gives no job, the newest unfinished job for the invoice that is not
        // an e-invoice job is taken, which covers cancel, close and update replies.
        if (work is null && !string.IsNullOrWhiteSpace(response.EWayBillNo))
        {
            var existingInvoiceId = await year.SalesInvoices
                .Where(x => x.EwayBillNo == response.EWayBillNo)
                .Select(x => (int?)x.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (existingInvoiceId.HasValue)
            {
                work = await year.GstComplianceOutbox
                    .IgnoreQueryFilters()
                    .Where(x => x.DocumentId == existingInvoiceId.Value
                        && x.Operation != "GenerateEInvoice"
                        && x.Operation != "CancelEInvoice"
                        && x.Status != "Completed")
                    .OrderByDescending(x => x.CreatedUtc)
                    .FirstOrDefaultAsync(cancellationToken);
            }
        }
        // Without a job the file falls through to the document-number route.
        if (work is null)
        {
            return false;
        }

        var invoice = await year.SalesInvoices
            .FirstOrDefaultAsync(x => x.Id == work.DocumentId, cancellationToken);
        if (invoice is null)
        {
            return false;
        }

        // The error is read by ParseResponses and not from the e-way reply, taking the first
        // response with a non-blank error message anywhere in the file.
        var failure = ParseResponses(json)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.ErrorMessage));
        if (failure is not null)
        {
            work.Status = "Failed";
            work.CompletedUtc = null;
            work.LastErrorCode = failure.ErrorCode;
            work.LastErrorMessage = failure.ErrorMessage!.Truncate(2_000);
            work.LockedBy = null;
            work.LockedUntilUtc = null;
            // The same "code: message" text goes onto the invoice so the e-way error shows there
            // too.
            invoice.EwayLastError = $"{failure.ErrorCode}: {failure.ErrorMessage}".Trim();
            await year.SaveChangesAsync(cancellationToken);
            return true;
        }

        if (!string.IsNullOrWhiteSpace(response.EWayBillNo))
        {
            invoice.EwayBillNo = response.EWayBillNo;
        }
        // Missing dates keep the stored values, so a reply that only updates one part does not
        // clear the others.
        invoice.EwayBillDate = response.EWayBillDate ?? invoice.EwayBillDate;
        invoice.EwayValidUpto = response.ValidUpto ?? invoice.EwayValidUpto;
        invoice.EwayLastError = null;
        // Any operation other than cancel or close, such as generation or an update, marks the
        // bill "Completed".
        invoice.EwayBillStatus = work.Operation switch
        {
            "CancelEWayBill" => "Cancelled",
            "CloseEWayBill" => "Closed",
            _ => "Completed"
        };

        work.Status = "Completed";
        work.CompletedUtc = DateTime.UtcNow;
        // The e-way number becomes the provider transaction id, keeping the previous id when none
        // is given.
        work.ProviderTransactionId = response.EWayBillNo ?? work.ProviderTransactionId;
        work.LastErrorCode = null;
        work.LastErrorMessage = null;
        await year.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// A blank setting uses the shared install folder; otherwise the text is trimmed, environment
    /// variables such as %ProgramData% are expanded, and a relative path is resolved against the
    /// current directory.
    /// </summary>
    private string ResolveResponseDirectory()
    {
        return string.IsNullOrWhiteSpace(settings.ResponseDirectory)
            ? SharedInstallPaths.GetEInvoiceResponseDirectory()
            : Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(settings.ResponseDirectory.Trim()));
    }

    /// <summary>
    /// Collects every response object found anywhere in the JSON, in the order Visit reaches them;
    /// malformed JSON throws to the caller.
    /// </summary>
    private static List<ParsedIrpResponse> ParseResponses(string json)
    {
        using var document = JsonDocument.Parse(json);
        var results = new List<ParsedIrpResponse>();
        Visit(document.RootElement, results);
        return results;
    }

    /// <summary>
    /// Walks arrays into each item and opens string values that hold JSON; objects may add one
    /// ParsedIrpResponse each.
    /// </summary>
    private static void Visit(JsonElement element, ICollection<ParsedIrpResponse> results)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                Visit(child, results);
            }

            return;
        }

        // Providers may send the payload as a JSON string, so text starting with "{" or "[" is
        // parsed and walked as its own document.
        if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            if (!string.IsNullOrWhiteSpace(text)
                && (text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('[')))
            {
                // Text that starts like JSON but does not parse throws out of the whole walk.
                using var nested = JsonDocument.Parse(text);
                Visit(nested.RootElement, results);
            }

            return;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A Data wrapper is opened only when the object has no Irn of its own, and its findings
        // are added before the outer object is checked. For
        // {"Status":"1","Data":"{\"Irn\":\"A1\"}"} the inner object gives the response and the
        // outer one, with no IRN, number or error, adds nothing.
        if (TryGetProperty(element, "Data", out var data)
            && !HasProperty(element, "Irn"))
        {
            Visit(data, results);
        }

        var signedInvoice = GetString(element, "SignedInvoice");
        // The signed invoice's payload is read as a fallback source for the document number and
        // IRN.
        var decoded = DecodeJwsPayload(signedInvoice);
        // The document number is taken from direct keys first, then from DocDtls.No, then from the
        // decoded payload.
        var documentNumber = GetString(element, "DocNo", "DocumentNo", "InvoiceNo")
            ?? ReadNestedString(element, "DocDtls", "No")
            ?? ReadNestedString(decoded, "data", "DocDtls", "No")
            ?? ReadNestedString(decoded, "Data", "DocDtls", "No");
        var irn = GetString(element, "Irn", "IRN")
            ?? ReadNestedString(decoded, "data", "Irn")
            ?? ReadNestedString(decoded, "Data", "Irn");
        var error = ReadError(element);
        // Objects with no IRN, no document number and no error message are ignored; an error code
        // alone does not count.
        if (string.IsNullOrWhiteSpace(irn)
            && string.IsNullOrWhiteSpace(documentNumber)
            && string.IsNullOrWhiteSpace(error.Message))
        {
            return;
        }

        results.Add(new ParsedIrpResponse(
            irn,
            documentNumber,
            GetString(element, "AckNo"),
            ParseIrpDate(GetString(element, "AckDt", "AckDate")),
            signedInvoice,
            GetString(element, "SignedQRCode", "SignedQrCode"),
            GetString(element, "Status"),
            GetString(element, "EwbNo", "EWayBillNo"),
            ParseIrpDate(GetString(element, "EwbDt", "EWayBillDate")),
            ParseIrpDate(GetString(element, "EwbValidTill", "EWayBillValidUntil")),
            error.Code,
            error.Message));
    }

    /// <summary>
    /// Returns the first e-way reply found depth-first, with a Data wrapper searched before the
    /// object holding it, so an inner reply wins over its envelope.
    /// </summary>
    private static ParsedEWayResponse? FindEWayResponse(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            if (!string.IsNullOrWhiteSpace(text)
                && (text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('[')))
            {
                using var nested = JsonDocument.Parse(text);
                return FindEWayResponse(nested.RootElement);
            }

            return null;
        }

        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                var found = FindEWayResponse(child);
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (TryGetProperty(element, "Data", out var data))
        {
            var nested = FindEWayResponse(data);
            if (nested is not null)
            {
                return nested;
            }
        }

        var ewayNo = GetString(element, "EwbNo", "ewbNo", "EWayBillNo", "ewayBillNo");
        var irn = GetString(element, "Irn", "IRN");
        // The date comes from the first key present, so generation, update, cancellation and
        // closure replies all fill the same field.
        var ewayDate = ParseIrpDate(GetString(
            element,
            "EwbDt",
            "ewayBillDate",
            "EWayBillDate",
            "updatedDate",
            "vehUpdDate",
            "transUpdateDate",
            "cancelDate",
            "ewbClosureDate"));
        var validUpto = ParseIrpDate(GetString(element, "EwbValidTill", "validUpto", "EWayBillValidUntil"));
        // An object needs an e-way number or an IRN to count as a reply.
        if (string.IsNullOrWhiteSpace(ewayNo) && string.IsNullOrWhiteSpace(irn))
        {
            return null;
        }

        return new ParsedEWayResponse(ewayNo, irn, ewayDate, validUpto);
    }

    /// <summary>
    /// Finds the last "outbox-" in any case and reads the digits after it: "reply_OUTBOX-0123_v2"
    /// gives 123. No digits, or a number too large for a long, gives null.
    /// </summary>
    private static long? ParseOutboxId(string fileName)
    {
        var index = fileName.LastIndexOf("outbox-", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        var digits = new string(fileName[(index + "outbox-".Length)..]
            .TakeWhile(char.IsDigit)
            .ToArray());
        return long.TryParse(digits, out var id) ? id : null;
    }

    /// <summary>
    /// Reads the middle, payload segment of a dot-separated signed token as JSON, or returns null
    /// when that is not possible.
    /// </summary>
    private static JsonElement? DecodeJwsPayload(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parts = value.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            // Base64url text is turned into standard Base64 before decoding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 10-character segment gets (4 - 2) % 4 = 2 "=" signs,
            // and a 12-character one gets none.
            payload = payload.PadRight(
                payload.Length + ((4 - payload.Length % 4) % 4),
                '=');
            var bytes = Convert.FromBase64String(payload);
            using var document = JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(bytes));
            // The element is cloned because the document that owns it is disposed when this method
            // returns.
            return document.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an error code and message from an object, first from direct keys and then from an
    /// error-details property.
    /// </summary>
    private static (string? Code, string? Message) ReadError(JsonElement element)
    {
        var code = GetString(element, "ErrorCode", "ErrCd", "errorCode", "code");
        var message = GetString(
            element,
            "ErrorMessage",
            "ErrMsg",
            "errorMessage",
            "message");
        // A bare code or message key on any object is enough to count as an error.
        if (!string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(message))
        {
            return (code, message);
        }

        // The detail properties are tried in this order and the first one present is used.
        if (!TryGetProperty(element, "ErrorDetails", out var details)
            && !TryGetProperty(element, "ErrorDetail", out details)
            && !TryGetProperty(element, "Errors", out details))
        {
            return (null, null);
        }

        // A plain string detail becomes the message with no code.
        if (details.ValueKind == JsonValueKind.String)
        {
            return (null, details.GetString());
        }

        // When the object has no message key, its raw JSON text becomes the message.
        if (details.ValueKind == JsonValueKind.Object)
        {
            var detailCode = GetString(
                details,
                "ErrorCode",
                "ErrCd",
                "errorCode",
                "code");
            var detailMessage = GetString(
                                    details,
                                    "ErrorMessage",
                                    "ErrMsg",
                                    "errorMessage",
                                    "message")
                                ?? details.ToString();
            return (detailCode, detailMessage);
        }

        // Any other scalar detail is stored as its JSON text.
        if (details.ValueKind != JsonValueKind.Array)
        {
            return (null, details.ToString());
        }

        // From [{"ErrorCode":"2150","ErrorMessage":"Duplicate IRN"},{"ErrCd":"2172","ErrMsg":"Bad
        // GSTIN"}] this returns ("2150,2172", "Duplicate IRN | Bad GSTIN").
        var codes = new List<string>();
        var messages = new List<string>();
        foreach (var item in details.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                messages.Add(item.GetString() ?? string.Empty);
                continue;
            }

            var itemCode = GetString(item, "ErrorCode", "ErrCd", "errorCode", "code");
            var itemMessage = GetString(
                item,
                "ErrorMessage",
                "ErrMsg",
                "errorMessage",
                "message");
            if (!string.IsNullOrWhiteSpace(itemCode))
            {
                codes.Add(itemCode);
            }

            if (!string.IsNullOrWhiteSpace(itemMessage))
            {
                messages.Add(itemMessage);
            }
            else if (item.ValueKind != JsonValueKind.Undefined)
            {
                messages.Add(item.ToString());
            }
        }

        // An empty list gives null rather than an empty string, so callers still see no code or no
        // message.
        return (
            codes.Count == 0 ? null : string.Join(",", codes).Truncate(100),
            messages.Count == 0 ? null : string.Join(" | ", messages));
    }

    /// <summary>
    /// Parses provider date text into a DateTime, returning null for blank or unreadable text so
    /// callers keep their stored value.
    /// </summary>
    private static DateTime? ParseIrpDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The exact formats cover a day-first 12-hour form, a day-first 24-hour form and ISO-like
        // forms, the last one with milliseconds and an offset.
        string[] formats =
        [
            "dd/MM/yyyy hh:mm:ss tt",
            "dd/MM/yyyy HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.fffK"
        ];
        // Without an offset in the text the value is taken as local time.
        if (DateTime.TryParseExact(
                value.Trim(),
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                out var parsed))
        {
            return parsed;
        }

        // Text matching none of the formats is tried once more with the general invariant-culture
        // parser.
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Follows the property names one level at a time, case-insensitively; a missing step or a null
    /// root gives null.
    /// </summary>
    private static string? ReadNestedString(JsonElement? root, params string[] path)
    {
        if (root is null)
        {
            return null;
        }

        var current = root.Value;
        foreach (var segment in path)
        {
            if (!TryGetProperty(current, segment, out current))
            {
                return null;
            }
        }

        // A non-string leaf comes back as its JSON text, so a number 12 becomes "12".
        return current.ValueKind == JsonValueKind.String
            ? current.GetString()
            : current.ToString();
    }

    /// <summary>
    /// The first name present wins even when its value is null or blank:
    /// {"DocNo":null,"InvoiceNo":"INV-7"} returns the null element's empty text, not "INV-7".
    /// </summary>
    private static string? GetString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (TryGetProperty(element, name, out var value))
            {
                return value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : value.ToString();
            }
        }

        return null;
    }

    private static bool HasProperty(JsonElement element, string name)
    {
        return TryGetProperty(element, name, out _);
    }

    /// <summary>
    /// Scans the object's properties in document order and returns the first one whose name matches
    /// ignoring case; non-objects always give false with a default value.
    /// </summary>
    private static bool TryGetProperty(
        JsonElement element,
        string name,
        out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Moves a file into a folder and then deletes any error file left beside its old path.
    /// </summary>
    private static void MoveToFolder(string path, string folder)
    {
        var destination = Path.Combine(folder, Path.GetFileName(path));
        // On a name clash a local timestamp in the yyyyMMdd_HHmmssfff pattern is added before the
        // extension, so no earlier file is overwritten.
        if (File.Exists(destination))
        {
            destination = Path.Combine(
                folder,
                $"{Path.GetFileNameWithoutExtension(path)}_{DateTime.Now:yyyyMMdd_HHmmssfff}{Path.GetExtension(path)}");
        }

        File.Move(path, destination);
        // The error file is cleared only after the move has worked, so a failed move leaves it in
        // place.
        var error = path + ".error.txt";
        if (File.Exists(error))
        {
            File.Delete(error);
        }
    }

    /// <summary>
    /// One response found by Visit; any field may be null when the reply does not carry it.
    /// </summary>
    private sealed record ParsedIrpResponse(
        string? Irn,
        string? DocumentNumber,
        string? AckNo,
        DateTime? AckDate,
        string? SignedInvoice,
        string? SignedQrCode,
        string? Status,
        string? EWayBillNo,
        DateTime? EWayBillDate,
        DateTime? EWayBillValidUntil,
        string? ErrorCode,
        string? ErrorMessage);

    /// <summary>
    /// One e-way reply found by FindEWayResponse, holding a number or an IRN and the dates read
    /// with it.
    /// </summary>
    private sealed record ParsedEWayResponse(
        string? EWayBillNo,
        string? Irn,
        DateTime? EWayBillDate,
        DateTime? ValidUpto);
}
