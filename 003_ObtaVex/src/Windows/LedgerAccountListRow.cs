namespace ObtaVex.Windows;

/// <summary>
/// One ledger account as listed on the ledger account master.
/// </summary>
public class LedgerAccountListRow
{
    public string Code { get; set; } = string.Empty;
    public string GroupCode { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public bool IsSystemAccount { get; set; }
    public string Name { get; set; } = string.Empty;
    public string MappedRoles { get; set; } = string.Empty;

}
