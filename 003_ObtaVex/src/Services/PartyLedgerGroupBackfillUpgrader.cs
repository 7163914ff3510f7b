using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// Gives every party that has no ledger account group the Sundry Debtors group, so party balances,
/// outstanding and statements treat it as a trading party. Parties that have a group keep it.
/// </summary>
public static class PartyLedgerGroupBackfillUpgrader
{
    public static void EnsurePartyGroups(MasterDbContext context)
    {
        context.Database.ExecuteSqlRaw(@"
UPDATE master.""Parties""
   SET ""LedgerAccountGroupId"" = (SELECT ""Id"" FROM master.""LedgerAccountGroups"" WHERE ""Code"" = {0} ORDER BY ""Id"" LIMIT 1)
 WHERE ""LedgerAccountGroupId"" IS NULL
   AND EXISTS (SELECT 1 FROM master.""LedgerAccountGroups"" WHERE ""Code"" = {0});", PartyAccountHelper.SundryDebtorsCode);
    }
}
