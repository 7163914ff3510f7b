namespace ObtaVex.Models;

/// <summary>
/// Send counters for one calendar month, keyed by the month's first day.
/// </summary>
public class DeliveryUsageMonth
{
    public DateTime MonthStart { get; set; }
    public int WhatsAppCount { get; set; }
    public int EmailCount { get; set; }
    public int EInvoiceCount { get; set; }
    public int EWayBillCount { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
