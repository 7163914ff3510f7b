using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Tally;

/// <summary>
/// Saved accounts and vouchers of one company and financial year, as read by
/// <see cref="TallyExportService"/> for <see cref="TallyExportBuilder"/>.
/// </summary>
public sealed class TallyExportSnapshot
{
    public TallyExportOptions? Options { get; init; }
    public IReadOnlyList<TallyGroupSource>? Groups { get; init; }
    public IReadOnlyList<TallyLedgerSource>? Ledgers { get; init; }
    public IReadOnlyList<TallyPostingSource>? Postings { get; init; }
    public IReadOnlyList<TallyBillAllocationSource>? BillAllocations { get; init; }
    public IReadOnlyList<TallyOpeningSource>? Openings { get; init; }
    public IReadOnlyList<TallyOpeningBillSource>? OpeningBills { get; init; }
}

/// <summary>An ObtaVex account head (ledger account group).</summary>
public sealed class TallyGroupSource
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public int? ParentGroupId { get; init; }
    public AccountNature Nature { get; init; }
}

/// <summary>An ObtaVex account (party master row), exported as a Tally ledger.</summary>
public sealed class TallyLedgerSource
{
    public int PartyId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? PrintName { get; init; }
    public string? AddressLine1 { get; init; }
    public string? AddressLine2 { get; init; }
    public string? AddressLine3 { get; init; }
    public string? PinCode { get; init; }
    public string? Gstin { get; init; }
    public GstStatus GstStatus { get; init; }
    public string? StateName { get; init; }
    public string? StateGstCode { get; init; }
    public string? Email { get; init; }
    public string? Mobile { get; init; }
    public int? GroupId { get; init; }
    public BalanceType BalanceType { get; init; }
    public int CreditDays { get; init; }
    public decimal CreditLimit { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>One ledger posting; the rows of one voucher share VoucherType and VoucherId.</summary>
public sealed class TallyPostingSource
{
    public DateTime PostingDate { get; init; }
    public string? VoucherType { get; init; }
    public int VoucherId { get; init; }
    public string? VoucherNo { get; init; }
    public int? PartyId { get; init; }
    public decimal DebitAmount { get; init; }
    public decimal CreditAmount { get; init; }
    public string? Narration { get; init; }
}

/// <summary>A bill settled by a receipt or payment voucher.</summary>
public sealed class TallyBillAllocationSource
{
    public string VoucherType { get; init; } = string.Empty;
    public int VoucherId { get; init; }
    public int PartyId { get; init; }
    public string BillNumber { get; init; } = string.Empty;
    public decimal Amount { get; init; }
}

/// <summary>Opening balance of one account, debit and credit kept apart.</summary>
public sealed class TallyOpeningSource
{
    public int PartyId { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
}

/// <summary>An opening bill of a bill-wise account.</summary>
public sealed class TallyOpeningBillSource
{
    public int PartyId { get; init; }
    public string BillNumber { get; init; } = string.Empty;
    public DateTime? BillDate { get; init; }
    public bool IsDebit { get; init; }
    public decimal Amount { get; init; }
}
