/*
 * Builds the set of parties treated as cash or bank accounts and classifies single accounts.
 * GetCashAndBankAccounts merges three sources: the system ledger's cash and bank roles, ledger
 * groups picked by fixed code or by a Cash/Bank name or code, and voucher destination ids, which
 * GetVoucherDestinationIds collects from a year database for a date range. IsAdverseBalance judges
 * a balance's sign per account. IsCashAccount falls back to name, code and group checks when the
 * system ledger cannot answer.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

/// <summary>Identifies Cash and Bank accounts using the system ledger setting and chart group fallback.</summary>
public static class CashBankAccountHelper
{
    /// <summary>
    /// Ledger group codes matched exactly, not by substring, in the root group query of
    /// GetCashAndBankAccounts.
    /// </summary>
    private static readonly string[] CashBankGroupCodes = ["1700", "1600"];

    public static HashSet<int> GetCashAndBankPartyIds(MasterDbContext master, ISystemLedgerAccountService? systemLedger = null,
        IEnumerable<int>? voucherDestinationIds = null)
    {
        return GetCashAndBankAccounts(master, systemLedger, voucherDestinationIds).Select(a => a.Id).ToHashSet();
    }

    /// <summary>Cash and Bank group accounts (including subgroups), plus any account used as a voucher destination in the loaded period.</summary>
    public static List<Party> GetCashAndBankAccounts(MasterDbContext master, ISystemLedgerAccountService? systemLedger = null,
        IEnumerable<int>? voucherDestinationIds = null)
    {
        // When no service is passed, the application's service provider is asked. If that also
        // yields nothing, the system-ledger step is skipped and only group and voucher matching
        // apply.
        systemLedger ??= AppServiceProvider.Current?.GetService<ISystemLedgerAccountService>();

        var ids = new HashSet<int>();
        // Non-positive ids are dropped, and a null sequence gives an empty set.
        var voucherIds = voucherDestinationIds?.Where(id => id > 0).ToHashSet() ?? [];

        if (systemLedger != null)
        {
            // Each role is looked up in its own try, so a failure for cash still lets the bank
            // account be added, and vice versa.
            try
            {
                ids.Add(systemLedger.GetPartyId(SystemLedgerRole.CashAccount));
            }
            catch
            {
                /* not seeded yet */
            }

            try
            {
                ids.Add(systemLedger.GetPartyId(SystemLedgerRole.BankAccount));
            }
            catch
            {
                /* not seeded yet */
            }
        }

        var rootBankCash = master.LedgerAccountGroups.AsNoTracking()
            .Where(g => g.IsActive && CashBankGroupCodes.Contains(g.Code))
            .Select(g => g.Id)
            .ToList();

        // AsEnumerable moves the name and code tests into memory, because ContainsIgnoreCase is a
        // local method the database query cannot run. Groups 0310 and 0320 are excluded here
        // because their accounts are admitted one by one through IsBankLoanAccount.
        var labeledCashBank = master.LedgerAccountGroups.AsNoTracking()
            .Where(g => g.IsActive)
            .AsEnumerable()
            .Where(g => g.Code is not ("0310" or "0320")
                        && (ContainsIgnoreCase(g.Name, "Cash")
                            || ContainsIgnoreCase(g.Name, "Bank")
                            || ContainsIgnoreCase(g.Code, "CASH")
                            || ContainsIgnoreCase(g.Code, "BANK")))
            .Select(g => g.Id)
            .ToList();

        var cashBankGroupIds = rootBankCash.Concat(labeledCashBank).ToHashSet();

        // Voucher destinations are included even when inactive, while every other match requires
        // IsActive. The database query admits all accounts in groups 0310 and 0320, and the
        // in-memory step then keeps those only if IsBankLoanAccount accepts them. A null group id
        // compares as 0.
        return master.Parties.AsNoTracking()
            .Include(a => a.LedgerAccountGroup)
            .Where(a => voucherIds.Contains(a.Id)
                        || a.IsActive && (ids.Contains(a.Id)
                            || cashBankGroupIds.Contains(a.LedgerAccountGroupId ?? 0)
                            || a.LedgerAccountGroup != null
                            && (a.LedgerAccountGroup.Code == "0310" || a.LedgerAccountGroup.Code == "0320")))
            .AsEnumerable()
            .Where(a => voucherIds.Contains(a.Id) || ids.Contains(a.Id)
                        || cashBankGroupIds.Contains(a.LedgerAccountGroupId ?? 0)
                        || IsBankLoanAccount(a))
            .OrderBy(a => a.Name)
            .ToList();
    }

    /// <summary>
    /// Both date bounds are inclusive, and ids from receipts and payments are merged, so an account
    /// used by either appears once.
    /// </summary>
    public static HashSet<int> GetVoucherDestinationIds(YearDbContext year, DateTime fromDate, DateTime toDate)
    {
        var ids = year.ReceiptVouchers.AsNoTracking()
            .Where(v => v.BankPartyId != null && v.VoucherDate >= fromDate && v.VoucherDate <= toDate)
            .Select(v => v.BankPartyId!.Value)
            .Distinct()
            .ToHashSet();

        ids.UnionWith(year.PaymentVouchers.AsNoTracking()
            .Where(v => v.BankPartyId != null && v.VoucherDate >= fromDate && v.VoucherDate <= toDate)
            .Select(v => v.BankPartyId!.Value)
            .Distinct()
            .ToList());

        return ids;
    }

    private static bool IsBankLoanAccount(Party account) =>
        account.LedgerAccountGroup?.Code is "0310" or "0320"
        && (ContainsIgnoreCase(account.Name, "Bank")
            || ContainsIgnoreCase(account.Name, "Overdraft")
            || ContainsIgnoreCase(account.Name, "Cash Credit")
            || ContainsIgnoreCase(account.Code, "BANK")
            || ContainsIgnoreCase(account.Code, "OD")
            || ContainsIgnoreCase(account.Code, "CC"));

    /// <summary>Cash in hand must be a debit (+); bank loans (OD / CC) must be a credit (-).</summary>
    public static bool IsAdverseBalance(Party account, decimal runningBalance)
    {
        // Example: an account in a Liability group other than 1700 with balance 500 is adverse,
        // while the same balance in a non-liability group is not. An account with no group is
        // judged like a non-liability, adverse only below zero.
        if (account.LedgerAccountGroup?.Code == "1700"
            || account.LedgerAccountGroup?.Nature != AccountNature.Liability)
            return runningBalance < 0;

        return runningBalance > 0;
    }

    public static bool IsCashAccount(MasterDbContext master, int partyId, ISystemLedgerAccountService? systemLedger = null)
    {
        try
        {
            systemLedger ??= AppServiceProvider.Current?.GetService<ISystemLedgerAccountService>();
            // A successful lookup decides outright, even when the ids differ. Only a missing
            // service or a thrown lookup reaches the checks below.
            if (systemLedger != null)
                return partyId == systemLedger.GetPartyId(SystemLedgerRole.CashAccount);
        }
        catch
        {
            /* fall through */
        }

        var account = master.Parties.AsNoTracking()
            .Include(a => a.LedgerAccountGroup)
            .FirstOrDefault(a => a.Id == partyId);
        // An unknown party id gives a null account, for which every test here is false.
        return ContainsIgnoreCase(account?.Name, "Cash") || ContainsIgnoreCase(account?.Code, "CASH")
               || string.Equals(account?.LedgerAccountGroup?.Code, "1700", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsIgnoreCase(string? value, string fragment) =>
        !string.IsNullOrEmpty(value) && value.Contains(fragment, StringComparison.OrdinalIgnoreCase);
}
