/*
 * Result and data-carrier types for bill printing: a private document-kind enum nested in the
 * print service, a success-or-failure result, export line items, a bundle holding the built
 * document with party contact and totals, and a multi-print tally. The Telegram and WhatsApp
 * senders read a bundle's PartyId, PartyMobile, DocumentTitle, DocumentNo, DocumentDate and
 * NetTotal to pick a recipient and write captions. All properties are init-only, so values are
 * fixed once the object initializer runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    private enum TransactionDocumentKind
    {
        SalesInvoice,
        PurchaseInvoice,
        SalesReturn,
        PurchaseReturn,
        SalesOrder,
        PurchaseOrder,
        SalesChallan,
        SalesQuotation,
        PurchaseChallan,
        SalesReturnChallan,
        PurchaseReturnChallan
    }
}

public sealed class BillPrintResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Ok leaves ErrorMessage null; Fail is the only factory that sets a message.
    /// </summary>
    public static BillPrintResult Ok() => new() { Success = true };

    public static BillPrintResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

public sealed class BillExportLine
{
    /// <summary>
    /// Pack and Batch may be null, while ProductName, HsnCode and Expiry default to empty strings.
    /// The WhatsApp sender serializes whole lines into its delivery fingerprint, so adding a
    /// property here changes that fingerprint for every bill.
    /// </summary>
    public string? Pack { get; init; }
    public string? Batch { get; init; }
    public decimal Qty { get; init; }
    public decimal FreeQty { get; init; }
    public decimal Mrp { get; init; }
    public decimal Rate { get; init; }
    public decimal Discount { get; init; }
    public decimal GstRate { get; init; }
    public decimal GstAmount { get; init; }
    public decimal Amount { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string HsnCode { get; init; } = string.Empty;
    public string Expiry { get; init; } = string.Empty;
}

public sealed class BillDocumentBundle
{
    public required FlowDocument Document { get; init; }
    public required DocumentPrintFormat Format { get; init; }
    public required string Description { get; init; }
    public required string DocumentNo { get; init; }
    public DateTime DocumentDate { get; init; }
    public string? PartyEmail { get; init; }
    public string? PartyMobile { get; init; }
    public string? PartyName { get; init; }
    public string? RecipientCity { get; init; }
    /// <summary>
    /// The senders treat a PartyId of zero or less as no party and skip their master-table lookups.
    /// </summary>
    public int PartyId { get; init; }
    public bool IsRetailDocument { get; init; }
    public required IReadOnlyList<BillExportLine> ExportLines { get; init; }
    public decimal SubTotal { get; init; }
    public decimal Discount { get; init; }
    public decimal GstAmount { get; init; }
    public decimal NetTotal { get; init; }
    public DocumentPaginator? ImportedPaginator { get; init; }
    public Size? ImportedPageSize { get; init; }
    public string? ImportedTemplateName { get; init; }
    public int? ImportedTemplateVersion { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Every required member gets an empty value (a new FlowDocument, empty strings, an empty line
    /// list), so a failed bundle can be built and read without null checks.
    /// </summary>
    public static BillDocumentBundle Fail(string message) => new()
    {
        Document = new FlowDocument(),
        Format = DocumentPrintFormat.HalfPageDetailed,
        Description = string.Empty,
        DocumentNo = string.Empty,
        ExportLines = Array.Empty<BillExportLine>(),
        ErrorMessage = message
    };

    /// <summary>
    /// Failure is judged only by ErrorMessage: null or empty means success, whatever the other
    /// fields hold.
    /// </summary>
    public bool Success => string.IsNullOrEmpty(ErrorMessage);

    public string DocumentTitle { get; init; } = string.Empty;
}

public sealed class TransactionMultiPrintOutcome
{
    public int Printed { get; init; }
    public int Failed { get; init; }
    public bool Cancelled { get; init; }
    public string? PdfPath { get; init; }
    public string? Message { get; init; }
}
