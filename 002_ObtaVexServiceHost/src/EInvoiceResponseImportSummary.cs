/*
 * Holds the counts from one response import. Imported, Skipped and Failed are read-only mirrors of
 * the read, skipped and failed counters.
 */
namespace ObtaVex.ServiceHost;

public sealed class EInvoiceResponseImportSummary
{
    public int ResponsesRead { get; set; }
    public int InvoicesUpdated { get; set; }
    public int ResponsesSkipped { get; set; }
    public int ResponsesFailed { get; set; }

    public int Imported => ResponsesRead;
    public int Skipped => ResponsesSkipped;
    public int Failed => ResponsesFailed;
}
