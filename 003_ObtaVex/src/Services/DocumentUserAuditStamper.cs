/*
 * Runs over a ChangeTracker before a save. For each entity that implements IDocumentUserAudit, it
 * fills in the creator on add. On modify, it guards the counters and the creator, then stamps the
 * modifier when a user-editable property changed. It also queues a PendingLog for each add, each
 * such modify and each delete. The caller holds that list until after the save and passes it to
 * WriteLogs, which reads the keys the save assigned. WriteLogs writes one activity entry per log
 * while a user is logged in. The user comes from UserAuthorization.Session at Apply time, and a
 * null session leaves the user fields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services;

/// <summary>
/// Stamps creator/modifier details on audited documents before saving and
/// collects the user activity log entries to write once the save succeeded.
/// </summary>
internal static class DocumentUserAuditStamper
{
    /// <summary>
    /// Changing only these properties does not count as a user edit: counters, audit fields,
    /// e-invoice and e-way data, and settlement or status fields. Matching ignores case, and
    /// HasUserEdit also drops any name starting with Eway or EInvoice.
    /// </summary>
    private static readonly HashSet<string> IgnoreModifyProperties =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PrintCount", "ModifyCount", "ModifiedDate", "CreatedByUserId", "CreatedByUsername",
            "LastModifiedByUserId", "LastModifiedByUsername", "ItemCount", "Irn", "AckNo", "AckDate",
            "EwayBillNo", "EwayBillDate", "EwayValidUpto", "EInvoiceStatus", "EwayBillStatus",
            "EInvoiceSignedQr", "EInvoiceSignedInvoice", "EInvoiceCancelReason", "EwayLastError",
            "AppliedCreditNoteAmount", "AppliedDebitNoteAmount", "SettledAmount", "ClaimStatus", "Status",
            "DepositedDate", "ClearedDate", "BounceDate", "BounceReason", "DepositSlipId",
            "LinkedVoucherId", "LinkedVoucherNo", "LinkedVoucherType",
        };

    /// <summary>
    /// Order matters, because the first property that exists and holds a non-blank value wins.
    /// </summary>
    private static readonly string[] DocumentNoProperties =
    {
        "InvoiceNo", "VoucherNo", "NoteNo", "ChallanNo", "OrderNo",
        "QuotationNo", "ClaimNo", "EntryNo", "SlipNo", "ChequeNo",
    };

    public static List<PendingLog> Apply(ChangeTracker changeTracker)
    {
        var pending = new List<PendingLog>();
        var session = UserAuthorization.Session;
        var userId = session?.CurrentUser?.Id;
        var username = session?.CurrentUser?.Username;

        foreach (var entry in changeTracker.Entries())
        {
            // Entities without the audit interface get neither stamping nor a log.
            if (entry.Entity is not IDocumentUserAudit audit) continue;

            var entityType = entry.Entity.GetType().Name;
            var documentNo = ReadDocumentNo(entry.Entity);

            if (entry.State == EntityState.Added)
            {
                // A creator that is already set is kept, and only a blank creator takes the
                // current user.
                if (string.IsNullOrWhiteSpace(audit.CreatedByUsername))
                {
                    audit.CreatedByUserId = userId;
                    audit.CreatedByUsername = username;
                }

                // EntityId stays null because an added row gets its key during the save, and
                // WriteLogs reads it later.
                pending.Add(new PendingLog
                {
                    Entity = entry.Entity,
                    Action = "Create",
                    EntityType = entityType,
                    DocumentNo = documentNo,
                });
            }
            else if (entry.State == EntityState.Deleted)
            {
                pending.Add(new PendingLog
                {
                    Entity = entry.Entity,
                    Action = "Delete",
                    EntityType = entityType,
                    EntityId = ReadId(entry.Entity),
                    DocumentNo = documentNo,
                });
            }
            else if (entry.State == EntityState.Modified)
            {
                // Restoring runs before the edit check and before the ModifyCount increment, so
                // the increment starts from the larger of the stored and incoming values.
                RestoreProtectedFields(entry, audit);
                // A save that changes only ignored properties, such as a print count bump or e-way
                // fields, gets no stamp and no log.
                if (!HasUserEdit(entry)) continue;

                // For example, a stale copy holding 2 against a stored 5 is first restored to 5
                // and then becomes 6.
                audit.ModifyCount += 1;
                audit.ModifiedDate = DateTime.Now;
                audit.LastModifiedByUserId = userId;
                audit.LastModifiedByUsername = username;

                pending.Add(new PendingLog
                {
                    Entity = entry.Entity,
                    Action = "Update",
                    EntityType = entityType,
                    EntityId = ReadId(entry.Entity),
                    DocumentNo = documentNo,
                });
            }
        }

        return pending;
    }

    public static void WriteLogs(IEnumerable<PendingLog> pending)
    {
        // Without a logged-in session the pending logs are dropped unwritten.
        if (UserAuthorization.Session?.IsLoggedIn != true) return;

        foreach (var log in pending)
        {
            // Added rows only receive their key during the save, so read it again now.
            var entityId = log.EntityId ?? ReadId(log.Entity);
            // The document number is read again only if it was blank at Apply time, which picks up
            // a number assigned during the save.
            var documentNo = log.DocumentNo ?? ReadDocumentNo(log.Entity);
            var label = HumanizeEntityType(log.EntityType);
            var description = string.IsNullOrWhiteSpace(documentNo)
                ? $"{log.Action} {label}"
                : $"{log.Action} {label} {documentNo}";

            UserActivityLogWriter.Write(
                log.Action,
                entityType: log.EntityType,
                entityId: entityId,
                documentNo: documentNo,
                description: description);
        }
    }

    /// <summary>
    /// Returns true when at least one modified property is neither listed in IgnoreModifyProperties
    /// nor named with an Eway or EInvoice prefix.
    /// </summary>
    private static bool HasUserEdit(EntityEntry entry)
        => entry.Properties.Any(property =>
            property.IsModified
            && !IgnoreModifyProperties.Contains(property.Metadata.Name)
            && !property.Metadata.Name.StartsWith("Eway", StringComparison.OrdinalIgnoreCase)
            && !property.Metadata.Name.StartsWith("EInvoice", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps counters from going backwards and the original creator in place
    /// when an edit screen saves a stale copy of the document.
    /// </summary>
    private static void RestoreProtectedFields(EntityEntry entry, IDocumentUserAudit audit)
    {
        // A lower incoming value is raised back to the stored one, so an original of 3 with a
        // stale 1 stays at 3. A higher incoming value is kept.
        if (entry.OriginalValues["PrintCount"] is int originalPrintCount && originalPrintCount > audit.PrintCount)
        {
            audit.PrintCount = originalPrintCount;
        }

        if (entry.OriginalValues["ModifyCount"] is int originalModifyCount && originalModifyCount > audit.ModifyCount)
        {
            audit.ModifyCount = originalModifyCount;
        }

        // The creator is restored only when the incoming copy has a blank username. The user id is
        // restored only if the stored value is an int.
        if (string.IsNullOrWhiteSpace(audit.CreatedByUsername))
        {
            if (entry.OriginalValues["CreatedByUserId"] is int createdByUserId)
            {
                audit.CreatedByUserId = createdByUserId;
            }

            audit.CreatedByUsername = entry.OriginalValues["CreatedByUsername"] as string;
        }
    }

    /// <summary>
    /// Reads Id by reflection and accepts only a positive int, so an unsaved 0 or a non-int key
    /// gives null.
    /// </summary>
    private static int? ReadId(object entity)
        => entity.GetType().GetProperty("Id")?.GetValue(entity) is int id && id > 0 ? id : null;

    private static string? ReadDocumentNo(object entity)
    {
        var type = entity.GetType();
        foreach (var propertyName in DocumentNoProperties)
        {
            if (type.GetProperty(propertyName)?.GetValue(entity) is string value && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Names that are not listed pass through unchanged as the label.
    /// </summary>
    private static string HumanizeEntityType(string entityType) => entityType switch
    {
        "SalesInvoice" => "Sales Invoice",
        "PurchaseInvoice" => "Purchase Invoice",
        "CreditNote" => "Sales Return",
        "DebitNote" => "Purchase Return",
        "SalesChallan" => "Sales Challan",
        "PurchaseChallan" => "Purchase Challan",
        "SalesReturnChallan" => "Sales Return Challan",
        "PurchaseReturnChallan" => "Purchase Return Challan",
        "SalesOrder" => "Sales Order",
        "PurchaseOrder" => "Purchase Order",
        "SalesQuotation" => "Sales Quotation",
        "ReceiptVoucher" => "Receipt",
        "PaymentVoucher" => "Payment",
        "JournalVoucher" => "Journal",
        "AccountCreditNote" => "Account Credit Note",
        "AccountDebitNote" => "Account Debit Note",
        "PurchaseExpenseVoucher" => "Purchase Expense",
        "SchemeClaim" => "Scheme Claim",
        "SelfExpiryEntry" => "Self Expiry",
        "StockAdjustmentEntry" => "Stock Adjustment",
        "ChequeInstrument" => "Cheque",
        "BankDepositSlip" => "Bank Deposit Slip",
        _ => entityType,
    };

    /// <summary>
    /// Keeps the entity reference so that WriteLogs can read the key and document number after the
    /// save has filled them.
    /// </summary>
    internal sealed class PendingLog
    {
        public required object Entity { get; init; }

        public required string Action { get; init; }

        public required string EntityType { get; init; }

        public int? EntityId { get; init; }

        public string? DocumentNo { get; init; }
    }
}
