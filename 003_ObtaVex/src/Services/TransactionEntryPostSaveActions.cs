using System.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Post-save prompts shared by Sales, GRN, Stock Consumption, and Material Conversion.
/// Each screen supplies document-specific print/export/email/WhatsApp delegates.
/// </summary>
public sealed class TransactionEntryPostSaveActions
{
    public required string ScreenKey { get; init; }
    /// <summary>
    /// Passed as the int argument to the Print, Export, Email, WhatsApp and Telegram delegates.
    /// </summary>
    public required int DocumentId { get; init; }
    public required string SuccessMessage { get; init; }

    public Action? OnListRefresh { get; init; }
    public Action? OnClose { get; init; }
    /// <summary>Sales only — clear header/lines for another invoice.</summary>
    public Action? OnResetForNew { get; init; }

    /// <summary>
    /// Each output delegate is optional; null means that output is not offered on the screen.
    /// </summary>
    public Func<int, BillPrintResult>? Print { get; init; }
    public Func<int, BillExportResult>? Export { get; init; }
    public Func<int, BillEmailResult>? Email { get; init; }
    public Func<int, BillEmailResult>? WhatsApp { get; init; }
    public Func<int, BillEmailResult>? Telegram { get; init; }

    public bool ShowMessages { get; init; } = true;

    /// <summary>Pre-chosen options (e.g. one print dialog at Ctrl+S). Null = auto-report only.</summary>
    public bool? PrintRequested { get; init; }
    /// <summary>
    /// As with PrintRequested, null means not pre-chosen, while true or false records the choice
    /// already made.
    /// </summary>
    public bool? WhatsAppRequested { get; init; }
    public bool? TelegramRequested { get; init; }
    public bool? EmailRequested { get; init; }
}
