namespace ObtaVex.Services;

/// <summary>
/// One ledger posting line as shown on the account posting panel.
/// </summary>
public class AccountPostingLineDisplay
{
    public string AccountName { get; set; } = string.Empty;
    public decimal CreditAmount { get; set; }
    public decimal DebitAmount { get; set; }
    public string Narration { get; set; } = string.Empty;
}

/// <summary>
/// A sales order as shown for review, with its lines.
/// </summary>
public class SalesOrderReviewSnapshot
{
    public string ExternalRef { get; set; } = string.Empty;
    public int Id { get; set; }
    public List<SalesOrderReviewLine> Lines { get; set; } = new();
    public DateTime? ModifiedDate { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
