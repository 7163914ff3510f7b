namespace ObtaVex.ServiceHost;

/// <summary>Manual operator request to build e-Invoice / e-Way JSON without waiting for auto-export.</summary>
public sealed class EInvoiceProcessOptions
{
    /// <summary>When empty, use automatic batch (all eligible pending rows). When set, only these outbox rows.</summary>
    public IReadOnlyList<long>? OutboxIds { get; init; }

    /// <summary>Process just-uploaded response JSON from the configured response folder.</summary>
    public bool ImportResponsesOnly { get; init; }

    /// <summary>
    /// Defaults to true so an options object built without setting this includes e-Invoice work.
    /// </summary>
    public bool ProcessEInvoice { get; init; } = true;

    /// <summary>
    /// Defaults to true, like ProcessEInvoice, so both categories are on unless a caller clears
    /// one.
    /// </summary>
    public bool ProcessEWayBill { get; init; } = true;

    /// <summary>Recommended for NIC portal: pack many invoices into one bulk .json per category when within size limits.</summary>
    public bool ExportIrnAsBulkArray { get; init; } = true;
}
