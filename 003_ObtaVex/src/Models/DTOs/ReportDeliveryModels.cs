namespace ObtaVex.Models.DTOs;

/// <summary>
/// How a report is split for sending: one slice per recipient group, or one slice for the whole report.
/// </summary>
public class ReportDeliveryPlan
{
    public ReportDeliveryMode Mode { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public List<ReportDeliverySlice> Slices { get; set; } = new();

    public int RecipientCount => Slices.Count(s => s.HasRecipients);
    public int SkippedCount => Slices.Count(s => !s.HasRecipients);
}

/// <summary>
/// The rows of a report going to one recipient group, with that group's addresses.
/// </summary>
public class ReportDeliverySlice
{
    public string DisplayName { get; set; } = string.Empty;
    public IReadOnlyList<string> Emails { get; set; } = Array.Empty<string>();
    public string? Phone { get; set; }
    public System.Collections.IList Rows { get; set; } = new List<object>();
    public string SliceKey { get; set; } = string.Empty;
    public string? TelegramChatId { get; set; }
    public string? TelegramUsername { get; set; }
    public string? WhatsAppCity { get; set; }
    public string? WhatsAppNumber { get; set; }
    public string? WhatsAppRecipientName { get; set; }

    public bool HasRecipients => Emails.Count > 0;
    public bool HasTelegram => !string.IsNullOrWhiteSpace(TelegramChatId) || !string.IsNullOrWhiteSpace(TelegramUsername);
    public bool HasWhatsApp => !string.IsNullOrWhiteSpace(WhatsAppNumber);
    public string RecipientSummary => HasRecipients ? string.Join(", ", Emails) : "(no email)";
}

/// <summary>
/// How a report is delivered and which print template it uses.
/// </summary>
public class ReportDeliveryProfile
{
    public string Description { get; set; } = string.Empty;
    public ReportDeliveryMode Mode { get; set; }
    public bool PrintDiffersFromView => PrintTemplate != ReportPrintTemplateKind.StandardGrid;
    public ReportPrintTemplateKind PrintTemplate { get; set; }
}

/// <summary>
/// Outcome of printing a report.
/// </summary>
public class ReportPrintResult
{
    public bool Cancelled { get; set; }
    public string? Message { get; set; }
    public bool Success { get; set; }

    public static ReportPrintResult Ok() => new() { Success = true };
    public static ReportPrintResult CancelledResult() => new() { Cancelled = true };
    public static ReportPrintResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Saved printer choice, copies, scaling and bill format per document type.
/// </summary>
public class ReportPrinterSettings
{
    public bool AskPrinterEachTime { get; set; }
    public int Copies { get; set; } = 1;
    public string? DefaultPrinterName { get; set; }
    public bool PreferLandscapeWhenNeeded { get; set; }
    public DocumentPrintFormat PurchaseChallanFormat { get; set; }
    public DocumentPrintFormat PurchaseInvoiceFormat { get; set; }
    public DocumentPrintFormat PurchaseOrderFormat { get; set; }
    public DocumentPrintFormat PurchaseReturnChallanFormat { get; set; }
    public DocumentPrintFormat PurchaseReturnFormat { get; set; }
    public double ReportDataFontScale { get; set; } = 1.0;
    public double ReportHeaderFontScale { get; set; } = 1.0;
    public double ReportMarginMm { get; set; }
    public DocumentPrintFormat RetailSalesInvoiceFormat { get; set; }
    public DocumentPrintFormat SalesChallanFormat { get; set; }
    public DocumentPrintFormat SalesInvoiceFormat { get; set; }
    public DocumentPrintFormat SalesOrderFormat { get; set; }
    public DocumentPrintFormat SalesQuotationFormat { get; set; }
    public DocumentPrintFormat SalesReturnChallanFormat { get; set; }
    public DocumentPrintFormat SalesReturnFormat { get; set; }
}

/// <summary>
/// SMTP server settings for emailing reports.
/// </summary>
public class ReportSmtpSettings
{
    public string FromAddress { get; set; } = string.Empty;
    public string FromDisplayName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string? Password { get; set; }
    public int Port { get; set; }
    public int TimeoutSeconds { get; set; }
    public bool UseSsl { get; set; }
    public string Username { get; set; } = string.Empty;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(FromAddress);
}

/// <summary>
/// Telegram bot settings for sending reports.
/// </summary>
public class ReportTelegramSettings
{
    public string BotToken { get; set; } = string.Empty;

    /// <summary>Address of the Bot API server; the bot's calls go to {ApiBaseUrl}/bot{token}/{method}.</summary>
    public string ApiBaseUrl { get; set; } = "https://api.telegram.org";

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BotToken);
}

/// <summary>
/// How reports are handed to WhatsApp.
/// </summary>
public class ReportWhatsAppSettings
{
    public bool CopyPdfToClipboard { get; set; }
    public string DefaultCountryCode { get; set; } = string.Empty;
    public bool PreferDesktopApp { get; set; }
    public bool RevealPdfInExplorer { get; set; }
}

/// <summary>
/// Outcome of emailing a report to its recipients.
/// </summary>
public class ReportEmailSendResult
{
    public int FailedCount { get; set; }
    public List<string> LogLines { get; set; } = new();
    public string? Message { get; set; }
    public int SentCount { get; set; }
    public int SkippedCount { get; set; }
    public bool Success { get; set; }

    public static ReportEmailSendResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Outcome of a test email.
/// </summary>
public class ReportEmailTestResult
{
    public string? Message { get; set; }
    public bool Success { get; set; }

    public static ReportEmailTestResult Ok(string message) => new() { Success = true, Message = message };
    public static ReportEmailTestResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Outcome of one Telegram send.
/// </summary>
public class ReportTelegramSendResult
{
    public string? Message { get; set; }
    public bool Success { get; set; }

    public static ReportTelegramSendResult Ok(string message) => new() { Success = true, Message = message };
    public static ReportTelegramSendResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Outcome of sending a report to several Telegram chats.
/// </summary>
public class ReportTelegramSendBatchResult
{
    public int FailedCount { get; set; }
    public List<string> LogLines { get; set; } = new();
    public string? Message { get; set; }
    public int SentCount { get; set; }
    public int SkippedCount { get; set; }
    public bool Success { get; set; }
}

/// <summary>
/// Outcome of handing one report to WhatsApp.
/// </summary>
public class ReportWhatsAppSendResult
{
    public string? Message { get; set; }
    public string? PdfPath { get; set; }
    public bool Success { get; set; }
    public string? WhatsAppUrl { get; set; }

    public static ReportWhatsAppSendResult Ok(string message, string? pdfPath, string? whatsAppUrl) =>
        new() { Success = true, Message = message, PdfPath = pdfPath, WhatsAppUrl = whatsAppUrl };
    public static ReportWhatsAppSendResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Outcome of sending a report to several WhatsApp numbers.
/// </summary>
public class ReportWhatsAppSendBatchResult
{
    public int FailedCount { get; set; }
    public List<string> LogLines { get; set; } = new();
    public string? Message { get; set; }
    public int SentCount { get; set; }
    public int SkippedCount { get; set; }
    public bool Success { get; set; }
}

/// <summary>
/// A report to email: rows, columns, subject and chosen slices.
/// </summary>
public class ReportEmailSendRequest
{
    public string? Body { get; set; }
    public IReadOnlyList<ReportColumnOption> Columns { get; set; } = Array.Empty<ReportColumnOption>();
    public IReadOnlyList<string>? ManualRecipients { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public System.Collections.IList Rows { get; set; } = new List<object>();
    public ReportRunOptions? RunOptions { get; set; }
    public IReadOnlyList<string>? SelectedSliceKeys { get; set; }
    public string? Subject { get; set; }
    public IReadOnlyList<ReportSummaryLine> Summary { get; set; } = Array.Empty<ReportSummaryLine>();
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// A report to send over Telegram.
/// </summary>
public class ReportTelegramSendRequest
{
    public string? Caption { get; set; }
    public IReadOnlyList<ReportColumnOption> Columns { get; set; } = Array.Empty<ReportColumnOption>();
    public string? ManualChatId { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public System.Collections.IList Rows { get; set; } = new List<object>();
    public ReportRunOptions? RunOptions { get; set; }
    public IReadOnlyList<string>? SelectedSliceKeys { get; set; }
    public IReadOnlyList<ReportSummaryLine> Summary { get; set; } = Array.Empty<ReportSummaryLine>();
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// A report to send over WhatsApp.
/// </summary>
public class ReportWhatsAppSendRequest
{
    public bool AllowManualFallback { get; set; }
    public IReadOnlyList<ReportColumnOption> Columns { get; set; } = Array.Empty<ReportColumnOption>();
    public bool ConfirmBetweenSlices { get; set; }
    public string? DeliveryKey { get; set; }
    public string? ManualPhone { get; set; }
    public string? ManualRecipientCity { get; set; }
    public string? ManualRecipientName { get; set; }
    public string? Message { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public System.Collections.IList Rows { get; set; } = new List<object>();
    public ReportRunOptions? RunOptions { get; set; }
    public IReadOnlyList<string>? SelectedSliceKeys { get; set; }
    public IReadOnlyList<ReportSummaryLine> Summary { get; set; } = Array.Empty<ReportSummaryLine>();
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// The report shown in the send dialog.
/// </summary>
public class ReportEmailDialogContext
{
    public IReadOnlyList<ReportColumnOption> Columns { get; set; } = Array.Empty<ReportColumnOption>();
    public string ReportKey { get; set; } = string.Empty;
    public System.Collections.IList Rows { get; set; } = new List<object>();
    public ReportRunOptions? RunOptions { get; set; }
    public IReadOnlyList<ReportSummaryLine> Summary { get; set; } = Array.Empty<ReportSummaryLine>();
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// A double-clicked report row to open: the row, the report it came from and its options.
/// </summary>
public class ReportDrillRequest
{
    public ReportFilter? Filter { get; set; }
    public bool PreferRightSide { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public object? Row { get; set; }
    public ReportRunOptions? RunOptions { get; set; }
}
