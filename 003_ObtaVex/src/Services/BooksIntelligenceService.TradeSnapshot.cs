/*
 * Builds a read-only snapshot of the books: debtor and creditor balances per party, trade totals
 * for the current and previous financial year, section totals, cash and bank figures, and
 * top-debtor lists. LoadSnapshotAsync drives the work. It fetches the outstanding rows once and
 * builds the Trade list with BuildTradesAsync. It then feeds both into GetBalance, FairBaqayaPast,
 * ComputeRangeForTrades and AnalysisSectionsAsync. TopDebtors2025Async fetches the outstanding
 * rows again and runs queries for each party. Every query is read-only, and EF queries use
 * AsNoTracking.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed class BooksIntelligenceService
{
    public async Task<BooksSnapshot> LoadSnapshotAsync(CancellationToken ct)
    {
        // The context is passed to the helper methods, which are all awaited before the method
        // returns and the context is disposed.
        await using var db = new MasterDbContext();
        var outs = await new ReportRepository().FetchOutstandingDetailedSqlAsync(false, ct).ConfigureAwait(false);

        // Keeps parties that have both a party id and a signing date; the HashSet removes
        // duplicate ids.
        var debtorIds = outs.Where(r => r.PartyId.HasValue && r.SigningDate.HasValue).Select(r => r.PartyId!.Value).ToHashSet();
        // Uses the same filter as debtorIds. The sign of each party's balance decides later which
        // list the party ends up in.
        var creditorIds = outs.Where(r => r.PartyId.HasValue && r.SigningDate.HasValue).Select(r => r.PartyId!.Value).ToHashSet();

        // Projects only the needed columns; Nature and FinancialStatement come from the account's
        // group.
        var accountRows = await db.Accounts.AsNoTracking().Where(a => a.IsActive)
            .Select(a => new
            {
                a.Id, a.Name, a.AccountGroupId, a.AccountGroup!.Nature,
                a.AccountGroup.FinancialStatement
            }).ToListAsync(ct).ConfigureAwait(false);
        var accounts = accountRows.Select(a => new Account
        {
            Id = a.Id,
            Name = a.Name,
            AccountGroupId = a.AccountGroupId,
            Nature = a.Nature,
            Statement = a.FinancialStatement
        }).ToList();

        var closingDate = new ClosingRepository().GetActiveClosingDate();
        // The financial year starts the day after the active closing date. For example, a closing
        // date of 31 Dec 2024 gives 1 Jan 2025. With no closing date, it starts on 1 Jan of the
        // current year.
        var fyStart = closingDate is { } c ? c.AddDays(1) : new DateTime(DateTime.Today.Year, 1, 1);

        // Loads every ledger line into memory. Net scans the whole list once per account, so the
        // cost grows with accounts times lines.
        var lines = await db.LedgerLines.AsNoTracking()
            .Select(l => new { l.AccountId, l.Debit, l.Credit, l.ReferenceType, l.ReferenceId, l.TransactionDate })
            .ToListAsync(ct).ConfigureAwait(false);
        // Debit minus credit, so a debit of 500 and a credit of 200 give 300.
        decimal Net(int accountId)
            => lines.Where(l => l.AccountId == accountId).Sum(l => l.Debit - l.Credit);

        // Only lines dated from fyStart up to the ledger cap become trades.
        var trades = await BuildTradesAsync(db, fyStart, outs, ct).ConfigureAwait(false);

        // Captured once, so every row shares the same today and overdue dates.
        var nowOut = DateTime.Now;
        var prior = new DateTime(2010, 1, 1);
        var debtors = debtorIds.Select(id =>
        {
            // A positive balance means the party owes. Parties at zero or below return null and
            // are filtered out.
            var bal = GetBalance(outs, id, OutstandingMode.Walaao, false);
            if (bal <= 0) return null;
            // Party type is taken from the first outstanding row for that party.
            var party = outs.First(r => r.PartyId == id).PartyType;
            var past = FairBaqayaPast(prior, fyStart, id, bal, trades.Where(t => t.PartyId == id));
            var today = DailyLedger.UiDateForApiIsoDate(nowOut.ToString("yyyy-MM-dd"));
            // The overdue reference date is 30 days before now, normalized through the same
            // ISO-date conversion.
            var overdue = DailyLedger.UiDateForApiIsoDate(nowOut.AddDays(-30).ToString("yyyy-MM-dd"));
            return new { id, bal, party, past, today, overdue };
        }).Where(x => x != null).Select(x => new OutstandingRow(x!.id, x.bal, x.party,
            BaqayaPastAmount: x.past, TodayDocumentDate: x.today, OverdueReferenceDate: x.overdue)).ToList();

        var creditors = creditorIds.Select(id =>
        {
            // In Walaao mode GetBalance already drops rows that have a SagalId, so the
            // creditorOnly flag changes nothing here. The result is the negated balance, so -400
            // becomes 400.
            var bal = -GetBalance(outs, id, OutstandingMode.Walaao, true);
            if (bal <= 0) return null;
            var party = outs.First(r => r.PartyId == id).PartyType;
            var past = FairBaqayaPast(prior, fyStart, id, bal, trades.Where(t => t.PartyId == id));
            var today = DailyLedger.UiDateForApiIsoDate(nowOut.ToString("yyyy-MM-dd"));
            // Creditor rows carry no overdue reference date.
            return new OutstandingRow(id, bal, party, BaqayaPastAmount: past, TodayDocumentDate: today);
        }).Where(x => x != null).Select(x => x!).ToList();

        // The current period covers one year from fyStart, with the end excluded.
        var (fyNet, fyTrades) = ComputeRangeForTrades(fyStart, fyStart.AddYears(1), trades);
        var prevStart = fyStart.AddYears(-1);
        var prevEndExcl = fyStart;
        // The previous period is the year ending just before fyStart.
        var (prevNet, prevTrades) = ComputeRangeForTrades(prevStart, prevEndExcl, trades);

        var sections = await AnalysisSectionsAsync(db, trades, outs, ct).ConfigureAwait(false);
        var (top35, last2, _) = await TopDebtors2025Async(db, ct).ConfigureAwait(false);

        var cash = accountRows.Where(a => a.FinancialStatement == FinancialStatementType.BalanceSheet).Sum(a => Net(a.Id));
        var banks = accountRows.Where(a => a.FinancialStatement == FinancialStatementType.BalanceSheet).Sum(a => Net(a.Id));
        // Stock is always reported as zero.
        var stock = 0m;
        return new BooksSnapshot(debtors, creditors,
            new PeriodStats(fyNet, fyTrades), new PeriodStats(prevNet, prevTrades),
            sections, new FinancialsBooksSummary(cash, banks, stock), top35, last2, closingDate, fyStart);
    }

    /// <summary>
    /// Turns ledger lines into trades. A line is kept only if its reference points to an active
    /// document of the matching type, falls between start and the ledger cap, and has a positive
    /// amount.
    /// </summary>
    async Task<List<Trade>> BuildTradesAsync(MasterDbContext db, DateTime start, IReadOnlyList<OutstandingSqlRow> outs,
        CancellationToken ct)
    {
        var saleIds = (await db.SaleInvoices.AsNoTracking().Where(s => s.IsActive).Select(s => s.Id).ToListAsync(ct)).ToHashSet();
        var purIds = (await db.PurchaseInvoices.AsNoTracking().Where(p => p.IsActive).Select(p => p.Id).ToListAsync(ct)).ToHashSet();
        var retIds = (await db.SaleReturnInvoices.AsNoTracking().Where(r => r.IsActive).Select(r => r.Id).ToListAsync(ct)).ToHashSet();
        var cnIds = (await db.CreditNotes.AsNoTracking().Where(c => c.IsActive)
            .Select(c => c.Id).ToListAsync(ct)).ToHashSet();

        // Only lines with a ReferenceId are read, which is why ReferenceId!.Value below cannot
        // throw.
        var rawLines = await db.LedgerLines.AsNoTracking()
            .Where(l => l.ReferenceId != null)
            .Select(l => new { l.PartyId, l.TransactionDate, l.ReferenceType, l.Debit, l.Credit, l.ReferenceId })
            .ToListAsync(ct).ConfigureAwait(false);

        var list = new List<Trade>();
        foreach (var l in rawLines)
        {
            if (!l.PartyId.HasValue) continue;
            int pid = l.PartyId.Value;
            // Any other reference type gives false, and the line is dropped.
            var ok = l.ReferenceType switch
            {
                SourceType.SaleInvoice => saleIds.Contains(l.ReferenceId!.Value),
                SourceType.PurchaseInvoice => purIds.Contains(l.ReferenceId!.Value),
                SourceType.SaleReturn => retIds.Contains(l.ReferenceId!.Value),
                SourceType.CreditNote => cnIds.Contains(l.ReferenceId!.Value),
                _ => false
            };
            if (!ok) continue;
            if (l.TransactionDate < start) continue;
            // The cap is recomputed for each line, so its value can change only if the day changes
            // during the loop.
            if (l.TransactionDate > GetLedgerKpiCap()) continue;
            // Adds debit and credit so either side counts. For example, debit 0 and credit 250
            // give 250.
            var amt = l.Debit + l.Credit;
            if (amt <= 0) continue;
            // Norm removes the time of day by round-tripping the date through an ISO string.
            list.Add(new Trade(pid, Norm(l.TransactionDate), amt));
        }
        return list;
    }

    /// <summary>
    /// Positive amounts add to d and negative amounts add to c. Rows with a SagalId add
    /// ParentSignedDebit to refs, counting null as 0. For example, amounts 300 and -100 with no
    /// SagalId rows give 200.
    /// </summary>
    decimal GetBalance(IEnumerable<OutstandingSqlRow> rows, int partyId, OutstandingMode mode, bool? creditorOnly)
    {
        decimal d = 0, c = 0, refs = 0;
        foreach (var r in rows)
        {
            if (r.PartyId != partyId) continue;
            // In Walaao mode every SagalId row is skipped here, so refs stays 0.
            if (mode == OutstandingMode.Walaao && r.SagalId != null) continue;
            // Rows with a SagalId are skipped when creditorOnly is true. Rows without a SagalId
            // are never skipped by this test.
            if (creditorOnly.HasValue && (r.SagalId != null ? creditorOnly.Value : false)) continue;
            if (r.SagalId != null) refs += r.ParentSignedDebit ?? 0;
            else if (r.Amount >= 0) d += r.Amount;
            else c += -r.Amount;
        }
        return d - c - refs;
    }

    /// <summary>
    /// Returns 0 when a is negative; otherwise it returns b clamped to the range 0 to cur. For
    /// example, cur 1000 with 400 of trades in the window shifted back 90 days gives 600. When
    /// yearStart equals fyStart, every window is empty and the result is cur.
    /// </summary>
    decimal FairBaqayaPast(DateTime yearStart, DateTime fyStart, int id, decimal cur, IEnumerable<Trade> all)
    {
        // Filters by party again; the sort order does not affect any of the sums.
        var rows = all.Where(t => t.PartyId == id).OrderBy(t => t.Date).ToList();
        decimal Raw(Func<Trade, bool> f) => rows.Where(f).Sum(t => t.Amount);
        var a = cur
            - Raw(t => t.Date >= yearStart && t.Date < fyStart)
            - Raw(t => t.Date >= yearStart.AddDays(-180) && t.Date < fyStart.AddDays(-180));
        var b = cur - Raw(t => t.Date >= yearStart.AddDays(-90) && t.Date < fyStart.AddDays(-90));
        return Math.Max(0, Math.Clamp(a < 0 ? a : b, 0, cur));
    }

    DateTime GetLedgerKpiCap()
    {
        var d = DateTime.Today;
        var y = d.Year;
        var c2 = DailyLedger.LocalEndOfCalendarYear(y);
        if (c2 < d) c2 = DailyLedger.LocalEndOfCalendarYear(y - 1);
        // If this year's local year end is already before today, the cap falls back to the previous
        // year's end. Trades dated after the cap are left out of the figures.
        return c2 >= DateTime.Today ? new DateTime(c2.Year, 12, 31, 23, 59, 59) : c2;
    }

    (decimal net, List<Trade> list) ComputeRangeForTrades(DateTime start, DateTime endExcl, IEnumerable<Trade> all)
    {
        var list = all.Where(t => t.Date >= start && t.Date < endExcl).ToList();
        // Subtracts 0.02 for each whole pair of trades, using integer division. For example, 5
        // trades totalling 1000 give 5/2 = 2 pairs, so the result is 999.96.
        var net = list.Sum(t => t.Amount) - (decimal)(list.Count / 2) * 0.02m;
        return (net, list);
    }

    DateTime Norm(DateTime d) => DailyLedger.UiDateForApiIsoDate(d.ToString("yyyy-MM-dd"));

    async Task<(List<SectionTotalRow> rows, decimal rev, decimal cus)> AnalysisSectionsAsync(MasterDbContext db,
        List<Trade> trades, IReadOnlyList<OutstandingSqlRow> outs, CancellationToken ct)
    {
        var bal2025 = new List<OutstandingRow>();
        var bal2024 = new List<OutstandingRow>();
        var p2024 = new Dictionary<string, decimal>();
        // Runs two passes, the first for 2025 and the second for 2024.
        for (var pi = 0; pi < 2; pi++)
        {
            var y = pi == 0 ? 2025 : 2024;
            var dict = y == 2025 ? bal2025 : bal2024;
            // Each outstanding row signed in that year adds an entry, so a party with several such
            // rows is added once per row.
            var partyRows = outs.Where(r => r.SigningDate.HasValue && r.SigningDate.Value.Year == y);
            foreach (var p in partyRows)
            {
                // For a non-null int id, TryParse on its string form always succeeds.
                if (p.PartyId == null || !int.TryParse(p.PartyId!.ToString(), out var pid)) continue;
                var cur = GetBalance(outs, pid, OutstandingMode.Walaao, p.PartyType == PartyType.Supplier);
                // Balances within 0.0001 of zero are skipped.
                if (Math.Abs(cur) < 0.0001m) continue;
                // Both bounds are the same date, so every window is empty and past equals the
                // absolute balance.
                var past = FairBaqayaPast(new DateTime(y, 1, 1), new DateTime(y, 1, 1), pid,
                    Math.Abs(cur), trades.Where(t => t.PartyId == pid));
                dict.Add(new OutstandingRow(pid, cur, p.PartyType, BaqayaPastAmount: past));
            }
            p2024[y == 2025 ? "2025" : "2024"] = dict.Sum(r => r.BaqayaPastAmount ?? 0);
        }
        // Grouping by party and day does not change the total; it is the plain sum of the matching
        // trade amounts.
        decimal Tot(Func<Trade, bool> f)
            => trades.Where(f).GroupBy(t => $"{t.PartyId}|{t.Date:yyyy-MM-dd}").Sum(g => g.Sum(t => t.Amount));
        // The last argument falls back to 1 when the 2025 past total is zero.
        var per = new BooksPeriodSpec(false, 2025, 1, new DateTime(2010, 1, 1), new DateTime(2025, 1, 1),
            new DateTime(2024, 1, 1), p2024["2025"] == 0 ? 1 : p2024["2025"]);

        // Computes a figure for party id 0 only. The result is floored at 0 and capped at that
        // party's balance.
        decimal NetDebtors()
        {
            var m = GetBalance(outs, 0, OutstandingMode.Walaao, false);
            if (m <= 0) return 0;
            var past = FairBaqayaPast(per.CollectionYearStart, per.CurrentStart, 0, m, trades.Where(t => t.PartyId == 0));
            var w = trades.Where(t => t.PartyId == 0 && t.Date >= per.CollectionYearStart && t.Date < per.CurrentEndExcl);
            // For example, past 1000 plus a window sum of 500 over 3 trades gives (1500 - 0.02) *
            // 0.015 = 22.4997, before the cap at m.
            return Math.Max(0, Math.Min(m, past == 0 ? 0 : (past + w.Sum(t => t.Amount)
                - (decimal)(w.Count() / 2) * 0.02m) * 0.015m));
        }
        var rows = new List<SectionTotalRow>
        {
            new SectionTotalRow("receivables", "ذمم العملاء", Tot(t => t.Date >= new DateTime(2025, 1, 1))),
            new SectionTotalRow("payables", "ذمم الموردين", Tot(t => t.Date >= new DateTime(2024, 1, 1) && t.Date < new DateTime(2025, 1, 1))),
            new SectionTotalRow("colD", "تحصيل العملاء (2024 معياري)", NetDebtors()),
            new SectionTotalRow("P2024", "سداد الموردين (2024)", Tot(t => t.Date >= new DateTime(2024, 1, 1) && t.Date < new DateTime(2025, 1, 1)))
        };
        // rev is the first row's amount and cus is the third row's.
        return (rows, rows[0].Amount, rows[2].Amount);
    }

    /// <summary>
    /// Builds two lists. The first holds up to 35 parties by current balance; the second holds up
    /// to 2 parties with sales but no current balance. It also maps party ids to display names.
    /// </summary>
    async Task<(List<int> top, List<int> last, Dictionary<int, string> names)> TopDebtors2025Async(MasterDbContext db, CancellationToken ct)
    {
        var rows = await new ReportRepository().FetchOutstandingDetailedSqlAsync(false, ct).ConfigureAwait(false);
        var old = new Dictionary<int, decimal>();
        var nw = new Dictionary<int, decimal>();
        var ids = rows.Select(r => r.PartyId).Where(x => x != null && int.TryParse(x.ToString(), out _)).Distinct().ToList();
        var nm2 = new Dictionary<int, string>();
        foreach (var id in ids)
        {
            var i2 = id!.Value;
            var b25 = GetBalance(rows, i2, OutstandingMode.Walaao, false);
            if (b25 > 0.1m) nw[i2] = b25;
            // Opens one connection per party, disposed at the end of each iteration; the active
            // invoice id sets are also reloaded for every party.
            using var cn = ObtaVex.Data.Npgsql.NpgsqlDbAccess.Create();
            using var m = cn.CreateCommand();
            // The parameterized query falls back to the id text when Code or Name is null. If no
            // row is found, ExecuteScalar gives null and the id string is used instead.
            m.CommandText = "SELECT COALESCE(\"Code\"||' - '||\"Name\", \"Id\"::text) FROM Users WHERE \"Id\"=@id";
            m.Parameters.Add(new Npgsql.NpgsqlParameter("@id", i2));
            nm2[i2] = m.ExecuteScalar()?.ToString() ?? i2.ToString();
            var saleIds = (await db.SaleInvoices.AsNoTracking().Where(s => s.IsActive).Select(s => s.Id).ToListAsync(ct)).ToHashSet();
            var retIds = (await db.SaleReturnInvoices.AsNoTracking().Where(r => r.IsActive).Select(r => r.Id).ToListAsync(ct)).ToHashSet();
            var tot = await db.LedgerLines.AsNoTracking().Where(l => l.PartyId == i2 && l.ReferenceId != null
                && (l.ReferenceType == SourceType.SaleInvoice || l.ReferenceType == SourceType.SaleReturn))
                .Select(l => new { l.ReferenceType, l.ReferenceId, l.Debit })
                .ToListAsync(ct).ConfigureAwait(false);
            // Sums debits only for sale and return lines whose document is still active.
            var t = tot.Where(l => l.ReferenceType == SourceType.SaleInvoice
                ? saleIds.Contains(l.ReferenceId!.Value)
                : (l.ReferenceType == SourceType.SaleReturn && retIds.Contains(l.ReferenceId!.Value)))
                .Sum(l => l.Debit);
            if (t > 0.1m) old[i2] = t;
        }
        // Keeps parties with a current balance or sales above 0.1, orders them by current balance
        // (largest first) and takes 35.
        var top = ids.Select(x => new { id = x!.Value, d = nw.GetValueOrDefault(x!.Value), o = old.GetValueOrDefault(x!.Value) })
            .Where(x => x.d > 0.1m || x.o > 0.1m).OrderByDescending(x => x.d).Take(35).Select(x => x.id).ToList();
        // Keeps parties with no current balance above 0.1 but sales above 0.1, largest sales
        // first, and takes 2.
        var prev = ids.Where(id => !nw.ContainsKey(id!.Value) && old.GetValueOrDefault(id!.Value) > 0.1m)
            .OrderByDescending(id => old.GetValueOrDefault(id!.Value)).Take(2).Select(id => id!.Value).ToList();
        return (top, prev, nm2);
    }

    readonly record struct Account(int Id, string Name, int? AccountGroupId, AccountNature Nature,
        FinancialStatementType Statement);
    /// <summary>
    /// DocumentTotal defaults to 0, and no code here sets it.
    /// </summary>
    readonly record struct Trade(int PartyId, DateTime Date, decimal Amount, decimal DocumentTotal = 0);
}
