using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using ObtaVex.MobileContracts;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using System.Net.Http.Json;

namespace ObtaVex.ServiceHost;

public sealed partial class MobileSyncAgent
{
    public async Task<SyncPushResult> PushMasterDataAsync(IDatabaseManager db, HttpClient http)
    {
        // Resolve the on-screen financial year once.
        var financialYear = FinancialYearReportScope.Resolve(db);

        Report(61, "Ledger", "Reading the current financial-year ledger…", true);

        using var master = db.GetMasterContext();
        using var fy = db.GetActiveYearContext();

        // ── Parties (from the master database) ──────────────────────────────
        var parties = await master.Parties.AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new { p.Id, p.Code, p.Name, p.ClosingBalance })
            .ToDictionaryAsync(p => p.Id);

        // ── Opening balances for the selected FY ────────────────────────────
        var openings = await fy.LedgerOpeningBalances.AsNoTracking()
            .Where(o => o.FinancialYearId == financialYear.FinancialYearId)
            .GroupBy(o => o.PartyId)
            .Select(g => new
            {
                PartyId = g.Key,
                Net = g.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount)
            })
            .ToDictionaryAsync(x => x.PartyId, x => x.Net);

        // ── Ledger postings for the SELECTED financial year ────────────────
        // Bound the snapshot to the current FY window.
        var postings = await fy.LedgerPostings.AsNoTracking()
            .Where(p => p.PartyId.HasValue
                     && p.PostingDate >= financialYear.FyStartDate
                     && p.PostingDate <= financialYear.FyEndDate)
            .OrderBy(p => p.PartyId).ThenBy(p => p.PostingDate).ThenBy(p => p.Id)
            .ToListAsync();

        Report(66, "Ledger", $"Preparing the newest entries for {parties.Count} parties…", true);

        // Keep only the newest N per party so the snapshot is bounded.
        var entries = new List<LedgerEntryDto>(Math.Min(postings.Count, parties.Count * 500));
        // The query only keeps postings with a PartyId, so the null-forgiving access holds.
        foreach (var grp in postings.GroupBy(p => p.PartyId!.Value))
        {
            // Postings for inactive or unknown parties are still sent, with empty code and name.
            parties.TryGetValue(grp.Key, out var party);
            var fyNet = grp.Sum(p => p.DebitAmount - p.CreditAmount);
            var opening = openings.GetValueOrDefault(grp.Key, 0m);
            // When stored closing and opening plus FY net agree within 0.01, start from the FY
            // opening. Otherwise start from the stored closing minus FY net. For example, opening
            // 1,000, FY net 200 and stored closing 1,500 start the run at 1,300, so the last row
            // ends on 1,500. A party missing from the active set has no stored closing and starts
            // from its opening.
            var closingForward = opening + fyNet;
            // Trust the party closing balance when it agrees with FY postings.
            // Otherwise derive the FY opening by backing out FY net from the
            // stored closing.
            var running = Math.Abs(closingForward - (party?.ClosingBalance ?? closingForward)) <= 0.01m
                ? opening
                : (party?.ClosingBalance ?? closingForward) - fyNet;
            // Cap each party at the 500 newest rows to bound the payload.
            const int perPartyWindow = 500;
            var partyEntries = new Queue<LedgerEntryDto>(perPartyWindow);

            foreach (var p in grp)
            {
                // The balance is updated before the row is queued, so each row's RunningBalance
                // includes its own amount. Rows later dropped from the window still feed the
                // balance, so the kept rows carry full-year figures.
                running += p.DebitAmount - p.CreditAmount;
                partyEntries.Enqueue(new LedgerEntryDto
                {
                    LocalPostingId = p.Id,
                    LocalPartyId = grp.Key,
                    PartyCode = party?.Code ?? string.Empty,
                    PartyName = party?.Name ?? string.Empty,
                    PostingDate = p.PostingDate,
                    VoucherType = p.VoucherType,
                    VoucherId = p.VoucherId,
                    VoucherNo = p.VoucherNo,
                    DebitAmount = p.DebitAmount,
                    CreditAmount = p.CreditAmount,
                    RunningBalance = running,
                    Narration = p.Narration
                });
                // Rows arrive oldest first (date, then Id), so removing from the front keeps the
                // 500 newest.
                if (partyEntries.Count > perPartyWindow) partyEntries.Dequeue();
            }
            entries.AddRange(partyEntries);
        }

        // ── Send the snapshot in bounded chunks ─────────────────────────────
        // The snapshot is uploaded as FromDate..ToDate windows of 5,000 rows.
        // Only the first chunk replaces existing rows, and only the final
        // chunk is flagged as final.
        var fromDate = postings.Count > 0 ? postings.Min(p => p.PostingDate).Date
                                          : DateTime.Today;
        // The date window spans every FY posting read, including rows trimmed by the per-party
        // cap. With no postings, both dates fall back to today.
        var toDate = postings.Count > 0 ? postings.Max(p => p.PostingDate).Date
                                        : DateTime.Today;
        // There is always at least one chunk, so an empty snapshot still sends a ReplaceExisting
        // request. For example, 12,001 entries make 3 chunks.
        var batches = Math.Max(1, (int)Math.Ceiling(entries.Count / 5000d));
        var uploaded = 0;

        for (var batch = 0; batch < batches; batch++)
        {
            // Progress runs from 70 up to below 84 across chunks. Chunk 2 of 3 reports 70 +
            // round(9.33) = 79.
            var percent = 70 + (int)Math.Round(batch / (double)batches * 14d);
            Report(percent, "Ledger",
                $"Uploading ledger chunk {batch + 1} of {batches} ({uploaded:N0} rows sent)…", false);
            var request = new LedgerPushRequest
            {
                ClientCode = _settings.ClientCode,
                FromDate = fromDate,
                ToDate = toDate,
                PushedAtUtc = DateTime.UtcNow,
                ReplaceExisting = batch == 0,
                IsFinalChunk = batch == batches - 1,
                ChunkNumber = batch + 1,
                Entries = entries.Skip(batch * 5000).Take(5000).ToList()
            };

            var ledgerResponse = await http.PostAsJsonAsync("api/sync/ledger", request, JsonOptions);
            // A failed chunk throws here, so later chunks and the final flag are never sent.
            ledgerResponse.EnsureSuccessStatusCode();
            var ledgerAck = await ledgerResponse.Content
                .ReadFromJsonAsync<SyncPushResult>(JsonOptions);
            // The server's upsert count is used when returned; otherwise the count of rows sent in
            // this chunk.
            uploaded += ledgerAck?.LedgerUpserted ?? request.Entries.Count;
        }

        Report(84, "Ledger", $"{uploaded:N0} ledger rows uploaded in {batches} chunk(s).", false);

        return new SyncPushResult
        {
            Success = true,
            LedgerUpserted = uploaded,
            Message = $"Ledger snapshot synchronized in {batches} chunk(s)."
        };
    }
}
