/*
 * Builds four report payloads: a cash and bank book, a party balance confirmation, a quotation
 * register and an extra-scheme claim list. The cash/bank book limits the requested range to the
 * active financial year and picks cash and bank accounts from master data. It derives each
 * account's opening from stored openings plus earlier postings in the year, then walks the
 * period's postings keeping a running balance per account. The confirmation reuses the ledger
 * report up to a date, the quotation register filters quotations and joins party names, and the
 * extra-scheme claim hands its filter to a separate query service.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        // Cash / Bank book (standalone ledger report)
        public async Task<CashBankBookReportData> GenerateCashBankBook(ReportFilter filter)
        {
            var fy = Reporting.FinancialYearReportScope.Resolve(_databaseManager);
            // Clamping keeps the range inside the financial year; fromDate and toDate are used by
            // the later queries and as the report's own dates.
            var (fromDate, toDate) = fy.ClampDateRange(filter.FromDate, filter.ToDate);

            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // Ids that appear as voucher destinations within the year are passed to the account
            // helper together with the system ledger accounts; which accounts qualify is decided
            // by the helper.
            var voucherDestinationIds = CashBankAccountHelper.GetVoucherDestinationIds(yearCtx, fy.FyStartDate, fy.FyEndDate);
            var accounts = CashBankAccountHelper.GetCashAndBankAccounts(
                masterCtx, _systemLedgerAccounts, voucherDestinationIds);

            // The list and the single PartyId are merged, ids of zero or below are dropped, and
            // the set removes duplicates; e.g. PartyIds [3, 0, 3] with PartyId 5 gives {3, 5}.
            var selectedIds = filter.PartyIds.Where(id => id > 0).ToHashSet();
            if (filter.PartyId is > 0)
                selectedIds.Add(filter.PartyId.Value);

            if (selectedIds.Count > 0)
            {
                var validIds = accounts.Select(a => a.Id).ToHashSet();
                // Any selected id that is not a cash/bank account fails the whole report instead
                // of being ignored.
                if (selectedIds.Except(validIds).Any())
                    throw new InvalidOperationException("Select only Cash / Bank accounts for this report.");
            }

            if (selectedIds.Count > 0)
                accounts = accounts.Where(a => selectedIds.Contains(a.Id)).ToList();

            var result = new CashBankBookReportData
            {
                FromDate = fromDate,
                ToDate = toDate,
                AccountType = selectedIds.Count > 0 ? "Selected" : "All"
            };

            var cashBankIds = accounts.Select(a => a.Id).ToHashSet();
            // With no accounts the report is returned empty, with zero balances and no entries.
            if (cashBankIds.Count == 0)
                return result;

            var accountById = accounts.ToDictionary(a => a.Id);

            // Per-account opening balances
            var openingBalances = await yearCtx.LedgerOpeningBalances
                .AsNoTracking()
                .Where(o => cashBankIds.Contains(o.PartyId) && !o.IsStockOnly)
                .ToListAsync();

            // Postings from the start of the year up to, but not including, fromDate roll forward
            // into the opening, after the helper removes stock-only series postings.
            var priorPostings = StockOnlySeriesHelper.ExcludeFromAccounts(
                await yearCtx.LedgerPostings
                    .AsNoTracking()
                    .Where(lp => lp.PartyId.HasValue
                                 && cashBankIds.Contains(lp.PartyId.Value)
                                 && lp.PostingDate >= fy.FyStartDate
                                 && lp.PostingDate < fromDate)
                    .ToListAsync(),
                yearCtx);

            // Stored openings are signed, debit positive and credit negative; e.g. a 500 debit and
            // a 200 credit opening for one account give 300.
            var openingByAccount = openingBalances
                .GroupBy(o => o.PartyId)
                .ToDictionary(g => g.Key,
                              g => g.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount));

            foreach (var g in priorPostings.GroupBy(p => p.PartyId!.Value))
            {
                // Earlier movement is added as debit minus credit, and an account with postings
                // but no stored opening starts from zero; e.g. 300 plus debits 100 minus credits
                // 250 gives 150.
                openingByAccount[g.Key] =
                    openingByAccount.GetValueOrDefault(g.Key)
                    + g.Sum(p => p.DebitAmount - p.CreditAmount);
            }

            // The report opening sums all selected accounts, so a credit balance in one account
            // nets against a debit balance in another.
            result.OpeningBalance = openingByAccount.Values.Sum();

            // Ordering by date, then Id, fixes the sequence in which same-day postings update the
            // running balance.
            var postings = StockOnlySeriesHelper.ExcludeFromAccounts(
                await yearCtx.LedgerPostings
                    .AsNoTracking()
                    .Where(lp => lp.PartyId.HasValue
                                 && cashBankIds.Contains(lp.PartyId.Value)
                                 && lp.PostingDate >= fromDate && lp.PostingDate <= toDate
                                 && lp.PostingDate >= fy.FyStartDate && lp.PostingDate <= fy.FyEndDate)
                    .OrderBy(lp => lp.PostingDate)
                    .ThenBy(lp => lp.Id)
                    .ToListAsync(),
                yearCtx);

            // Related lines: counter-parties on each cash/bank voucher
            var voucherTypeSet = postings.Select(p => p.VoucherType).Distinct().ToList();
            var voucherIdSet   = postings.Select(p => p.VoucherId).Distinct().ToList();

            // Loads every line of each voucher that touched a cash/bank account, including the
            // counter-party side. Types and ids are matched as separate lists, so grouping on the
            // (type, id) pair below is what ties each line to its own voucher.
            var allVoucherLines = await yearCtx.LedgerPostings
                .AsNoTracking()
                .Where(lp => voucherTypeSet.Contains(lp.VoucherType)
                             && voucherIdSet.Contains(lp.VoucherId)
                             && lp.PostingDate >= fromDate && lp.PostingDate <= toDate)
                .ToListAsync();

            var relatedByVoucher = allVoucherLines
                .GroupBy(p => (p.VoucherType, p.VoucherId))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Names are read from the master context in one query covering every party on those
            // vouchers.
            var allPartyIds = allVoucherLines.Where(p => p.PartyId.HasValue)
                                             .Select(p => p.PartyId!.Value).Distinct().ToList();
            var parties = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => allPartyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            // Running balance per cash/bank account
            var runningBalanceById = cashBankIds.ToDictionary(
                id => id,
                id => openingByAccount.GetValueOrDefault(id));

            // Each account whose opening is non-zero gets an "Opening" entry dated fromDate; an
            // account opening at exactly zero gets none.
            foreach (var a in accounts.Where(a => openingByAccount.GetValueOrDefault(a.Id) != 0))
            {
                var ob = openingByAccount[a.Id];
                result.Entries.Add(new CashBankEntry
                {
                    Date = fromDate,
                    VoucherType = "Opening",
                    CashBankAccountName = a.Name,
                    RunningBalance = ob,
                    IsAdverseBalance = CashBankAccountHelper.IsAdverseBalance(a, ob)
                });
            }

            foreach (var p in postings)
            {
                var cashBankId = p.PartyId!.Value;

                // A voucher with no loaded lines yields an empty list, so the entry falls back to
                // the account's own name.
                var related = relatedByVoucher.TryGetValue(
                        (p.VoucherType, p.VoucherId), out var vl) ? vl : [];

                // Counter-parties are the other parties on the same voucher, deduplicated, shown
                // as "#id" when no name was found; a receipt split between two customers lists
                // both, joined by commas.
                var otherParties = related
                    .Where(lp => lp.PartyId.HasValue && lp.PartyId != cashBankId)
                    .Select(lp => parties.GetValueOrDefault(lp.PartyId!.Value, $"#{lp.PartyId}"))
                    .Distinct().ToList();

                // A debit raises and a credit lowers that account's balance; e.g. 150 plus a
                // receipt of 1,000 gives 1,150.
                var balance = runningBalanceById.GetValueOrDefault(cashBankId) + p.DebitAmount - p.CreditAmount;
                runningBalanceById[cashBankId] = balance;

                result.Entries.Add(new CashBankEntry
                {
                    Date = p.PostingDate,
                    VoucherType = p.VoucherType,
                    VoucherNo = p.VoucherNo,
                    VoucherId = p.VoucherId,
                    PartyName = otherParties.Count > 0
                                ? string.Join(", ", otherParties)
                                : parties.GetValueOrDefault(cashBankId, $"Account #{cashBankId}"),
                    CashBankAccountName = parties.GetValueOrDefault(cashBankId, $"Account #{cashBankId}"),
                    ReceiptAmount = p.DebitAmount,
                    PaymentAmount = p.CreditAmount,
                    RunningBalance = balance,
                    IsAdverseBalance = CashBankAccountHelper.IsAdverseBalance(accountById[cashBankId], balance),
                    Narration = p.Narration
                });
            }

            // Closing sums the final per-account balances, matching how the opening was summed.
            result.ClosingBalance = runningBalanceById.Values.Sum();

            // The adverse filter runs after balances are computed, so the opening and closing
            // totals still reflect every posting.
            if (filter.AdverseCashBankBalancesOnly)
                result.Entries = result.Entries.Where(e => e.IsAdverseBalance).ToList();

            return result;
        }

        public async Task<PartyConfirmationReportData> GeneratePartyConfirmation(int partyId, DateTime asOfDate)
        {
            var masterCtx = GetMasterCtx();
            // A missing party still produces a report, with a placeholder name and an empty
            // address.
            var party = await masterCtx.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partyId);
            // DateTime.MinValue as the start asks the ledger for all postings up to asOfDate; its
            // closing balance and side become the confirmed balance.
            var ledger = await GenerateLedger(partyId, DateTime.MinValue, asOfDate);

            return new PartyConfirmationReportData
            {
                PartyId = partyId,
                PartyName = party?.Name ?? $"Party #{partyId}",
                PartyAddress = party?.AddressLine1 ?? string.Empty,
                AsOfDate = asOfDate,
                BalanceAsPerBooks = ledger.ClosingBalance,
                IsDebit = ledger.ClosingIsDebit,
                Transactions = ledger.Entries
            };
        }

        public async Task<QuotationRegisterReportData> GenerateQuotationRegister(ReportFilter filter)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();
            var seriesLookup = StockOnlySeriesHelper.Load(yearCtx);
            // Unlike the cash book, this date range is not clamped to the financial year; the
            // series choice from the filter decides how quotations in stock-only sales series are
            // treated.
            var query = Reporting.SeriesDocumentChoice.Apply(yearCtx.SalesQuotations.AsNoTracking()
                .Where(q => q.QuotationDate >= filter.FromDate && q.QuotationDate <= filter.ToDate),
                q => q.DocumentSeriesId, seriesLookup.StockOnlySalesSeriesIds,
                Reporting.SeriesDocumentChoice.From(filter));

            // The single party and the party list are both applied when set, so a quotation must
            // match both.
            if (filter.PartyId.HasValue)
                query = query.Where(q => q.PartyId == filter.PartyId.Value);

            if (filter.PartyIds.Count > 0)
                query = query.Where(q => filter.PartyIds.Contains(q.PartyId));

            if (filter.SalesmanId.HasValue)
                query = query.Where(q => q.SalesmanId == filter.SalesmanId.Value);

            // Sorting by date, then number, gives the register a stable order.
            var quotations = await query.OrderBy(q => q.QuotationDate).ThenBy(q => q.QuotationNo).ToListAsync();
            var partyIds = quotations.Select(q => q.PartyId).Distinct().ToList();
            var parties = await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            var result = new QuotationRegisterReportData { FromDate = filter.FromDate, ToDate = filter.ToDate };

            foreach (var q in quotations)
            {
                result.Entries.Add(new QuotationRegisterEntry
                {
                    QuotationId = q.Id,
                    QuotationDate = q.QuotationDate,
                    QuotationNo = q.QuotationNo,
                    PartyId = q.PartyId,
                    PartyName = parties.GetValueOrDefault(q.PartyId, $"Party #{q.PartyId}"),
                    ValidUntilDate = q.ValidUntilDate,
                    Status = q.StatusFlag,
                    SubTotal = q.SubTotal,
                    GSTAmount = q.GSTAmount,
                    NetTotal = q.NetTotal
                });
            }

            // Totals are summed from the entries, so they always agree with the rows listed.
            result.TotalAmount = result.Entries.Sum(e => e.SubTotal);
            result.TotalGST = result.Entries.Sum(e => e.GSTAmount);
            result.TotalNet = result.Entries.Sum(e => e.NetTotal);
            return result;
        }

        public Task<List<ExtraSchemeClaimRow>> GenerateExtraSchemeClaim(ReportFilter filter)
        {
            // A new query service is created per call; the filter is mapped across and the
            // service's task is returned without awaiting.
            var queryService = new ExtraSchemeClaimQueryService(_databaseManager);
            return queryService.GetExtraSchemeSalesLinesAsync(filter.FromDate, filter.ToDate, new ExtraSchemeClaimQueryFilter
            {
                PartyId = filter.PartyId,
                ProductId = filter.ProductId,
                SeriesChoice = Reporting.SeriesDocumentChoice.From(filter)
            });
        }
    }
}
