namespace ObtaVex.Services.Billing;

/// <summary>
/// One ledger line read from any voucher source, in a common shape.
/// </summary>
public class RawLedgerEntry
{
    public decimal CreditAmount { get; set; }
    public DateTime Date { get; set; }
    public decimal DebitAmount { get; set; }
    public string ExpenseLedgerName { get; set; } = string.Empty;
    public string LedgerCode { get; set; } = string.Empty;
    public int LedgerId { get; set; }
    public string LedgerName { get; set; } = string.Empty;
    public string ModeCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? RefNumber { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public int SourceId { get; set; }
    public string SourceType { get; set; } = string.Empty;
    public int SubCompanyId { get; set; }
    public int? VoucherId { get; set; }
    public string? VoucherNumber { get; set; }
}
