using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Outcome of queueing one sales invoice for e-Invoice (IRN) generation. Reason says why nothing
/// was queued, or which queue row was used.
/// </summary>
public sealed record GstComplianceQueueResult(bool Queued, string? Reason, long? OutboxId = null)
{
    public bool Ok => Queued;
    public string? Error => Queued ? null : Reason;
}

/// <summary>
/// Writes e-Invoice and e-Way Bill work into the GstComplianceOutbox table. ServiceHost
/// (Process Queue) picks Pending/Failed/ValidationFailed rows by Operation, exports or submits
/// them and writes the outcome back onto the row and the invoice.
/// </summary>
public sealed class GstComplianceQueueService
{
    private const string DocumentType = "SalesInvoice";
    private const string GenerateEInvoice = "GenerateEInvoice";
    private const string CancelEInvoice = "CancelEInvoice";

    /// <summary>
    /// NIC allows an IRN to be cancelled only within 24 hours of its acknowledgement.
    /// </summary>
    private static readonly TimeSpan IrnCancellationWindow = TimeSpan.FromHours(24);

    private static readonly string[] EWayOperations =
    {
        "GenerateEWayBill", "GenerateEWayBillPortalUpload", "UpdateEWayBillPartB", "UpdateEWayBillTransporter",
        "ExtendEWayBill", "CancelEWayBill", "CloseEWayBill"
    };

    /// <summary>
    /// Rows in these states have not been handed to the portal yet and may be re-armed in place.
    /// </summary>
    private static readonly string[] OpenStatuses = { "Pending", "Failed", "ValidationFailed" };

    private readonly IDatabaseManager _databaseManager;

    public GstComplianceQueueService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Queues IRN generation for a B2B sales invoice. Never throws: any failure comes back as a
    /// not-queued result. Without force or recordResult (the call made after every save) it runs
    /// only when ServiceHost's e-Invoice is enabled with automatic queueing after save. One
    /// invoice keeps one GenerateEInvoice row unless force is set; a failed row is re-armed.
    /// With recordResult an invoice that does not qualify is marked NotEligible.
    /// </summary>
    public async Task<GstComplianceQueueResult> TryQueueSalesInvoiceAsync(int invoiceId, bool force = false, bool recordResult = false)
    {
        try
        {
            if (!force && !recordResult)
            {
                var options = ServiceHostConfigReader.GetEInvoiceOptions();
                if (!options.Enabled || !options.AutoPushOnSave)
                {
                    return new GstComplianceQueueResult(false, "Automatic e-Invoice queueing is turned off.");
                }
            }

            await using var year = _databaseManager.GetActiveYearContext();
            var invoice = await year.SalesInvoices.FirstOrDefaultAsync(x => x.Id == invoiceId);
            if (invoice == null)
            {
                return new GstComplianceQueueResult(false, $"Sales invoice {invoiceId} was not found.");
            }

            if (!string.IsNullOrWhiteSpace(invoice.Irn))
            {
                return new GstComplianceQueueResult(false, "IRN is already generated.");
            }

            var notEligible = await GetIneligibleReasonAsync(invoice);
            if (notEligible != null)
            {
                if (recordResult)
                {
                    invoice.EInvoiceStatus = "NotEligible";
                    await year.SaveChangesAsync();
                }

                return new GstComplianceQueueResult(false, notEligible);
            }

            var baseKey = BuildKey(invoice.Id, GenerateEInvoice);
            var existing = await year.GstComplianceOutbox.IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.IdempotencyKey == baseKey);

            GstComplianceOutbox row;
            if (existing == null)
            {
                row = NewRow(invoice, GenerateEInvoice, baseKey, null);
                year.GstComplianceOutbox.Add(row);
            }
            else if (force)
            {
                row = NewRow(invoice, GenerateEInvoice, UniqueKey(invoice.Id, GenerateEInvoice), null);
                year.GstComplianceOutbox.Add(row);
            }
            else if (OpenStatuses.Contains(existing.Status) && existing.Status != "Pending")
            {
                Rearm(existing, null);
                row = existing;
            }
            else
            {
                return new GstComplianceQueueResult(false, $"Already in the e-Invoice queue (work #{existing.Id}, {existing.Status}).", existing.Id);
            }

            invoice.EInvoiceStatus = "Pending";
            await year.SaveChangesAsync();
            return new GstComplianceQueueResult(true, $"Queued (work #{row.Id}).", row.Id);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            // Another save queued the same invoice between the lookup and the insert.
            return new GstComplianceQueueResult(false, "Already in the e-Invoice queue.");
        }
        catch (Exception ex)
        {
            return new GstComplianceQueueResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Queues one e-Way Bill operation and returns the outbox row id. An open row (not yet
    /// exported) for the same invoice and operation is re-armed with the new request instead of
    /// adding a second one.
    /// </summary>
    public async Task<long> QueueEWayBillOperationAsync(int invoiceId, string operation, string? requestJson)
    {
        if (!EWayOperations.Contains(operation))
        {
            throw new InvalidOperationException($"Unsupported e-Way Bill operation '{operation}'.");
        }

        await using var year = _databaseManager.GetActiveYearContext();
        var invoice = await year.SalesInvoices.FirstOrDefaultAsync(x => x.Id == invoiceId)
            ?? throw new InvalidOperationException($"Sales invoice {invoiceId} was not found.");

        var open = await year.GstComplianceOutbox
            .Where(x => x.DocumentType == DocumentType && x.DocumentId == invoice.Id && x.Operation == operation)
            .Where(x => OpenStatuses.Contains(x.Status))
            .OrderByDescending(x => x.CreatedUtc)
            .FirstOrDefaultAsync();

        if (open != null)
        {
            Rearm(open, requestJson);
            await year.SaveChangesAsync();
            return open.Id;
        }

        var row = NewRow(invoice, operation, UniqueKey(invoice.Id, operation), requestJson);
        year.GstComplianceOutbox.Add(row);
        await year.SaveChangesAsync();
        return row.Id;
    }

    /// <summary>
    /// Queues cancellation of the invoice's IRN with the IRP reason code (1-4) and remarks. The
    /// request carries the IRN and both values; the invoice keeps the remarks as its cancel
    /// reason. One cancellation row per IRN: an open one is re-armed, a handed-over one refuses.
    /// </summary>
    public async Task<long> QueueEInvoiceCancellationAsync(int invoiceId, int reasonCode, string remarks)
    {
        if (reasonCode is < 1 or > 4)
        {
            throw new InvalidOperationException("Select a valid IRN cancellation reason.");
        }

        var cleanRemarks = remarks?.Trim() ?? string.Empty;
        if (cleanRemarks.Length == 0)
        {
            throw new InvalidOperationException("Cancellation remarks are required.");
        }

        await using var year = _databaseManager.GetActiveYearContext();
        var invoice = await year.SalesInvoices.FirstOrDefaultAsync(x => x.Id == invoiceId)
            ?? throw new InvalidOperationException($"Sales invoice {invoiceId} was not found.");

        if (string.IsNullOrWhiteSpace(invoice.Irn))
        {
            throw new InvalidOperationException($"Invoice {invoice.InvoiceNo} has no generated IRN.");
        }

        if (string.Equals(invoice.EInvoiceStatus, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The IRN of invoice {invoice.InvoiceNo} is already cancelled.");
        }

        // AckDate is the IRP acknowledgement time as stored on the invoice (local time).
        if (invoice.AckDate.HasValue && DateTime.Now - invoice.AckDate.Value > IrnCancellationWindow)
        {
            throw new InvalidOperationException(
                $"The IRN of invoice {invoice.InvoiceNo} was generated on {invoice.AckDate.Value:dd-MM-yyyy HH:mm}; " +
                "an IRN can be cancelled only within 24 hours of generation. Issue a credit note instead.");
        }

        var requestJson = JsonSerializer.Serialize(new
        {
            Irn = invoice.Irn.Trim(),
            CnlRsn = reasonCode.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CnlRem = cleanRemarks.Length > 100 ? cleanRemarks[..100] : cleanRemarks
        });

        var key = Truncate($"{DocumentType}:{invoice.Id}:{CancelEInvoice}:{invoice.Irn.Trim()}", 100);
        var existing = await year.GstComplianceOutbox.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.IdempotencyKey == key);

        GstComplianceOutbox row;
        if (existing == null)
        {
            row = NewRow(invoice, CancelEInvoice, key, requestJson);
            year.GstComplianceOutbox.Add(row);
        }
        else if (OpenStatuses.Contains(existing.Status))
        {
            Rearm(existing, requestJson);
            row = existing;
        }
        else
        {
            throw new InvalidOperationException(
                $"Cancellation of this IRN is already queued (work #{existing.Id}, {existing.Status}).");
        }

        invoice.EInvoiceCancelReason = Truncate(cleanRemarks, 500);
        invoice.EInvoiceStatus = "CancelPending";
        await year.SaveChangesAsync();
        return row.Id;
    }

    /// <summary>
    /// e-Invoice applies to B2B sales only: not a retail (counter) sale, and the party must hold
    /// a valid GSTIN.
    /// </summary>
    private async Task<string?> GetIneligibleReasonAsync(SalesInvoice invoice)
    {
        if (invoice.IsRetailSale)
        {
            return "Retail (B2C) sale; e-Invoice applies to B2B invoices only.";
        }

        await using var master = _databaseManager.GetMasterContext();
        var gstin = await master.Parties.AsNoTracking()
            .Where(x => x.Id == invoice.PartyId)
            .Select(x => x.GSTIN)
            .FirstOrDefaultAsync();
        return GstIdentityValidator.IsValidGstin(gstin)
            ? null
            : "Party GSTIN is missing or invalid (B2C); e-Invoice applies to B2B invoices only.";
    }

    private static GstComplianceOutbox NewRow(SalesInvoice invoice, string operation, string key, string? requestJson)
    {
        return new GstComplianceOutbox
        {
            FinancialYearId = invoice.FinancialYearId,
            DocumentType = DocumentType,
            DocumentId = invoice.Id,
            Operation = operation,
            Status = "Pending",
            IdempotencyKey = key,
            AttemptCount = 0,
            CreatedUtc = DateTime.UtcNow,
            NextAttemptUtc = null,
            RequestJson = requestJson
        };
    }

    /// <summary>
    /// Puts an open row back to Pending for the next pass. The attempt count is kept.
    /// </summary>
    private static void Rearm(GstComplianceOutbox row, string? requestJson)
    {
        row.Status = "Pending";
        row.NextAttemptUtc = null;
        row.LockedBy = null;
        row.LockedUntilUtc = null;
        row.CompletedUtc = null;
        row.LastErrorCode = null;
        row.LastErrorMessage = null;
        row.RequestJson = requestJson;
    }

    private static string BuildKey(int invoiceId, string operation) => $"{DocumentType}:{invoiceId}:{operation}";

    /// <summary>
    /// Key for work that may legitimately repeat (forced re-queue, later e-Way updates).
    /// </summary>
    private static string UniqueKey(int invoiceId, string operation) =>
        $"{BuildKey(invoiceId, operation)}:{Guid.NewGuid():N}";

    private static string Truncate(string value, int length) => value.Length > length ? value[..length] : value;

    private static bool IsUniqueViolation(DbUpdateException ex) =>
        ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation };
}
