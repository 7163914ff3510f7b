/*
 * Finds the party ids to report on, filtered by an account group scope, a single account, or both.
 * It returns them in ascending id order, together with the subset whose balance type is not the
 * enum default.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
namespace ObtaVex.Services.Reporting;
public sealed partial class OutstandingFifoSettlementService
{
    public async Task<PartySelection> LoadPartySelectionAsync(int? accountId,int? groupId,CancellationToken token)
    {
        // Null, zero and negative ids all count as not chosen.
        if(groupId is not > 0&&accountId is not > 0)
            throw new InvalidOperationException("Choose an account group or an account.");
        using var master=_manager.GetMasterContext();
        var parties=master.Parties.AsNoTracking();
        if(groupId is > 0){
            var groupIds=await OutstandingAccountGroupScope.ResolveAsync(master,groupId.Value,token);
            parties=parties.Where(p=>p.LedgerAccountGroupId.HasValue&&groupIds.Contains(p.LedgerAccountGroupId.Value));
        }
        if(accountId is > 0){
            // With a group also given, both filters apply, so an account outside that group yields
            // no rows.
            parties=parties.Where(p=>p.Id==accountId);
        }
        var rows=await parties.OrderBy(p=>p.Id).Select(p=>new{p.Id,p.BalanceType}).ToListAsync(token);
        return new PartySelection(rows.Select(r=>r.Id).ToArray(),rows.Where(r=>r.BalanceType!=default(BalanceType)).Select(r=>r.Id).ToHashSet());
    }
}
public sealed record OutstandingFifoAllocation(int PartyId,bool Payable,OutstandingFifoSource Source,int VoucherId,string VoucherNo,DateTime SourceDate,int BillDocumentId,string BillNo,DateTime BillDate,decimal Amount);
