namespace ObtaVex.MobileContracts;

// Order pull of the hosted mobile API (GET api/sync/orders, POST api/sync/orders/ack), read only
// by the ServiceHost's MobileSyncAgent.

/// <summary>
/// An order waiting on the API: from the field app (Channel empty or "Mobile") or an Order Intake
/// draft (Channel "WhatsApp", "Voice" or "Photo"). Ids are the shop's local party/product ids that
/// the catalog push sent.
/// </summary>
public sealed class MobileOrderDto
{
    public long Id { get; set; }
    public string? ExternalRef { get; set; }
    public string? Channel { get; set; }
    public int LocalPartyId { get; set; }
    public DateTime OrderDate { get; set; }
    public string? Remarks { get; set; }
    public List<MobileOrderLineDto> Lines { get; set; } = [];
}

public sealed class MobileOrderLineDto
{
    public int LocalProductId { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
}

/// <summary>Outcome of one pulled order; orders not reported stay pending on the API.</summary>
public sealed class MobileOrderAckDto
{
    public long Id { get; set; }
    public bool Imported { get; set; }
    public string? LocalOrderNo { get; set; }
    public string? Message { get; set; }
}

public sealed class MobileOrderAckRequest
{
    public string ClientCode { get; set; } = string.Empty;
    public List<MobileOrderAckDto> Results { get; set; } = [];
}
