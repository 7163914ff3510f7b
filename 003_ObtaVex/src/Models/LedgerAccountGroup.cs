using System.ComponentModel.DataAnnotations;
using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

/// <summary>
/// Account group tree (Sundry Debtors, Bank Accounts, ...). ParentGroupId is null for a root
/// group; FinancialStatement says where the group's balances are shown.
/// </summary>
public class LedgerAccountGroup
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(200)] public string Name { get; set; } = string.Empty;
    [MaxLength(50)] public string? LegacyCode { get; set; }
    public int? ParentGroupId { get; set; }
    public AccountNature Nature { get; set; }
    public FinancialStatementType FinancialStatement { get; set; }
    [MaxLength(100)] public string? PrimaryPurpose { get; set; }
    public AccountGroupPrintMode PrintMode { get; set; }
    [MaxLength(500)] public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }

    public virtual LedgerAccountGroup? ParentGroup { get; set; }
}
