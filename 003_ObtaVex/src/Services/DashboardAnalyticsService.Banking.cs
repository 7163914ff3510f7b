/*
 * Builds the banking section of a dashboard from the cheque register and deposit slips in a year
 * database, with party names from a master database. Each count and sum runs as its own awaited
 * query against untracked cheques. Open cheques are then loaded to pick those ready as of the
 * given date, and names are looked up for those parties. All figures feed one section, with its
 * rankings, charts and detail rows.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// The asOf date drives both the readiness test and the "as at" caption, so one call gives one
    /// consistent snapshot date.
    /// </summary>
    public async Task<DashboardSectionData> GetChequeAnalyticsAsync(YearDbContext year, MasterDbContext master, DateTime asOf)
    {
        // This untracked base query is reused by every count and sum below, and each of those is a
        // separate database round trip.
        var chqAll = year.ChequeInstruments.AsNoTracking();
        var openCount = await chqAll.CountAsync(c => c.Status == ChequeStatus.Open);
        var depCount = await chqAll.CountAsync(c => c.Status == ChequeStatus.Deposited);
        // The received and issued counts are both limited to open cheques, so deposited or other
        // statuses never reach these figures.
        var recCount = await chqAll.CountAsync(c => c.Direction == ChequeDirection.Received && c.Status == ChequeStatus.Open);
        var issCount = await chqAll.CountAsync(c => c.Direction == ChequeDirection.Issued && c.Status == ChequeStatus.Open);
        // The cast to a nullable decimal lets an empty set come back as null instead of failing,
        // and the fallback turns it into zero, so no open received cheques gives recAmt = 0.
        var recAmt = await chqAll.Where(c => c.Direction == ChequeDirection.Received && c.Status == ChequeStatus.Open).SumAsync(c => (decimal?)c.Amount) ?? 0;
        var issAmt = await chqAll.Where(c => c.Direction == ChequeDirection.Issued && c.Status == ChequeStatus.Open).SumAsync(c => (decimal?)c.Amount) ?? 0;
        var dueQ = chqAll.Where(c => c.Status == ChequeStatus.Open);
        // The projection keeps only the columns needed for readiness, ordering, labels and party
        // lookup, for both directions.
        var due = await dueQ.Select(c => new { c.Id, c.ChequeNo, c.ChequeDate, c.MaturityDate, c.Amount, c.PartyId, c.Direction }).ToListAsync();
        // IsReady sees only the open status, cheque date and maturity date, copied into a throwaway
        // instrument because the projection is anonymous. The filter and the ordering both run in
        // memory, so every open cheque is loaded first. Ordering uses the maturity date and falls
        // back to the cheque date, and the cap of fifteen limits the detail rows and the "Due /
        // ready today" count alike.
        var dueRows = due.Where(c => ChequeMaturityRules.IsReady(new ChequeInstrument { Status = ChequeStatus.Open, ChequeDate = c.ChequeDate, MaturityDate = c.MaturityDate }, asOf)).OrderBy(c => c.MaturityDate ?? c.ChequeDate).Take(15).ToList();
        // This counts every deposit slip in the year database, with no date or status filter.
        var depositCount = await year.BankDepositSlips.AsNoTracking().CountAsync();
        // Names are resolved only for the parties of the ready rows, at most fifteen.
        var names = await PartyNamesAsync(master, dueRows.Select(c => c.PartyId));

        // The ranking shows the first eight ready rows, while the detail rows list all of them.
        // Labels use the trimmed cheque number, or "#" plus the Id when it is empty. A missing
        // party name falls back the same way, so Id 42 with unknown party 7 reads "#42 · #7".
        return WithVisuals(Data("Banking", asOf,
            [
                Number("Open cheques", openCount, "All directions", "ChequeRegister", null),
                Number("Due / ready today", dueRows.Count, "Open and maturity reached", "ChequeRegister", null),
                Number("Received open", recCount, "PDC / advance received", "ChequeRegister", null),
                Number("Issued open", issCount, "Issued leaves still open", "ChequeRegister", null),
                Money("Received open amount", recAmt, "Open received instruments", "ChequeRegister", null),
                Money("Issued open amount", issAmt, "Open issued instruments", "ChequeRegister", null),
                Number("Deposit slips", depositCount, "All slips in year DB", "BankDepositSlip", null),
                Number("Deposited status", depCount, "Awaiting clear / already deposited", "ChequeRegister", null)
            ],
            Ranking("Ready instruments", "Open cheques whose maturity has arrived", "ChequeRegister", dueRows.Take(8).Select(c => new DashboardRank((c.ChequeNo.Length > 0 ? c.ChequeNo.Trim() : "#" + c.Id) + " · " + names.GetValueOrDefault(c.PartyId, "#" + c.PartyId), Currency(c.Amount), "ChequeRegister"))),
            Ranking("Direction mix", "Open amount by direction", "ChequeRegister",
            [
                new("Received open", Currency(recAmt), "ChequeRegister"),
                new("Issued open", Currency(issAmt), "ChequeRegister")
            ]),
            "Cheque instruments are shared across financial years. Ready uses cheque/maturity date rules from the register.",
            $"Live cheque register · as at {asOf:dd MMM yyyy}"),
[
                Chart("Open cheque amounts", "Received vs issued (open only)", DashboardChartKind.Bar, [ new("Received", recAmt, "ChequeRegister"), new("Issued", issAmt, "ChequeRegister") ], "ChequeRegister"),
                Chart("Cheque counts", "Open / ready / deposited", DashboardChartKind.Bar, [ new("Open", openCount, "ChequeRegister"), new("Ready", dueRows.Count, "ChequeRegister"), new("Deposited", depCount, "ChequeRegister") ], "ChequeRegister")
            ], dueRows.Select(c => new DashboardDetailRow((c.ChequeNo.Length > 0 ? c.ChequeNo.Trim() : "#" + c.Id) + " · " + names.GetValueOrDefault(c.PartyId, "#" + c.PartyId), $"{c.Direction} · {(c.MaturityDate ?? c.ChequeDate):dd MMM yyyy}", Currency(c.Amount), "Ready", "ChequeRegister")).ToList(), "Due / ready cheques", false);
    }
}
