namespace ObtaVex.ServiceHost;

/// <summary>
/// Counts from one response import run: responses imported, skipped and failed.
/// </summary>
public sealed record EInvoiceResponseImportSummary(
    int Imported,
    int Skipped,
    int Failed);
