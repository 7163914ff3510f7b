/*
 * Compares, for each selected party, the open bill totals from the supplier or customer
 * outstanding report against that party's ledger balance. GetGroupsAsync and GetAccountsAsync feed
 * the selection lists. RefreshAsync narrows the parties, runs the report for the active financial
 * year, and groups the data rows by party. It then combines them with ledger nets to produce one
 * row per party with a discrepancy figure. The financial year is read once and checked again at
 * the end, so every row comes from a single year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Recalculates the outstanding position for each party in a selected
/// account group or for a single account. It reuses the supplier/customer
/// outstanding report, applied to the selected parties in the active FY.
/// </summary>
public sealed class OutstandingRefreshService
{
    private readonly IDatabaseManager _manager;
    private readonly IReportQueryService _reports;

    public OutstandingRefreshService(
        IDatabaseManager manager,
        IReportQueryService reports)
    {
        _manager = manager;
        _reports = reports;
    }

    /// <summary>
    /// Groups come back sorted by name and untracked, with only id, name and code projected.
    /// </summary>
    public async Task<List<OutstandingAccountGroupChoice>> GetGroupsAsync()
    {
        using var master = _manager.GetMasterContext();
        return await master.LedgerAccountGroups.AsNoTracking()
            .OrderBy(g => g.Name)
            .Select(g => new OutstandingAccountGroupChoice(
                g.Id, g.Name, g.Code))
            .ToListAsync();
    }

    /// <summary>
    /// A null or non-positive groupId applies no filter, so every party is listed.
    /// </summary>
    public async Task<List<OutstandingAccountChoice>> GetAccountsAsync(
        int? groupId)
    {
        using var master = _manager.GetMasterContext();
        IQueryable<Party> query = master.Parties.AsNoTracking();
        if (groupId.HasValue && groupId.Value > 0)
        {
            // Parties match when their group id is in the resolved set, not only when it equals
            // groupId; parties with no group never match.
            var groupIds = await OutstandingAccountGroupScope.ResolveAsync(
                master, groupId.Value);
            query = query.Where(p =>
                p.LedgerAccountGroupId.HasValue
                && groupIds.Contains(p.LedgerAccountGroupId.Value));
        }

        return await query.OrderBy(p => p.Name)
            .Select(p => new OutstandingAccountChoice(p.Id, p.Name))
            .ToListAsync();
    }

    /// <summary>
    /// Recalculates the selected group or single account.
    /// </summary>
    public async Task<List<OutstandingRefreshRow>> RefreshAsync(
        bool payable,
        int? groupId,
        int? accountId,
        DateTime asOf,
        CancellationToken cancellationToken = default)
    {
        // At least one positive id is required. When both are given, both filters apply together,
        // so an account outside the chosen group yields an empty list.
        if ((!groupId.HasValue || groupId.Value <= 0)
            && (!accountId.HasValue || accountId.Value <= 0))
        {
            throw new InvalidOperationException(
                "Choose an account group or an account before refreshing.");
        }

        using var master = _manager.GetMasterContext();
        IQueryable<Party> accountsQuery = master.Parties.AsNoTracking();
        if (groupId.HasValue && groupId.Value > 0)
        {
            var groupIds = await OutstandingAccountGroupScope.ResolveAsync(
                master, groupId.Value, cancellationToken);
            accountsQuery = accountsQuery.Where(p =>
                p.LedgerAccountGroupId.HasValue
                && groupIds.Contains(p.LedgerAccountGroupId.Value));
        }
        if (accountId.HasValue && accountId.Value > 0)
            accountsQuery = accountsQuery.Where(p => p.Id == accountId.Value);

        var accounts = await accountsQuery.OrderBy(p => p.Name)
            .Select(p => new OutstandingAccountChoice(p.Id, p.Name))
            .ToListAsync(cancellationToken);
        // Returns before the financial year is resolved when no party matches.
        if (accounts.Count == 0)
            return new List<OutstandingRefreshRow>();

        var fy = FinancialYearReportScope.Resolve(_manager);
        // The report end date drops the time part and is clamped into the year. An asOf after the
        // year end becomes the year end, and one before the start becomes the start.
        var to = asOf.Date > fy.FyEndDate ? fy.FyEndDate : asOf.Date;
        if (to < fy.FyStartDate) to = fy.FyStartDate;
        string key = payable ? "SupplierOutstanding" : "CustomerOutstanding";
        var options = new ReportRunOptions
        {
            ReportKey = key,
            Filter = new ReportFilter { FromDate = fy.FyStartDate, ToDate = to },
            PartyScope = ReportPartyScope.Multiple,
            PartyIds = accounts.Select(a => a.Id).ToList(),
            OutstandingBillsOnly = false,
            IncludePendingChallan = false,
            ShowGrandTotal = false
        };
        // The report load runs on a thread-pool thread, and the token can cancel it both before it
        // starts and inside the load.
        var rows = await Task.Run(
            () => _reports.LoadAsync(key, options, cancellationToken),
            cancellationToken);

        // Only Data rows are kept. A party with no rows gets no dictionary entry and is treated as
        // an empty list in the loop.
        var data = rows.Where(r => r.RowKind == ReportRowKind.Data)
            .GroupBy(r => r.PartyId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Ledger nets use the same clamped end date as the report. A party missing from the result
        // counts as zero.
        var ledgerNets = await PartyAccountReconciliationService.GetLedgerNetsAsync(
            _manager, accounts.Select(a => a.Id), to, cancellationToken);
        var result = new List<OutstandingRefreshRow>(accounts.Count);
        foreach (var account in accounts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entries = data.GetValueOrDefault(account.Id)
                ?? new List<ReportDisplayRow>();
            var bills = entries.Where(e => !e.IsUnsettledEntry).ToList();
            var reverse = entries.Where(e => e.IsUnsettledEntry).ToList();
            decimal billPending = bills.Sum(e => e.OutstandingAmount);
            decimal opposite = reverse.Sum(e => e.OutstandingAmount);
            decimal ledgerNet = ledgerNets.GetValueOrDefault(account.Id);
            // For payables the ledger sign is flipped. For example, a ledger net of -500 gives
            // accountDue 500; with bills of 400 and unsettled entries of 100, the discrepancy is
            // 0.
            decimal accountDue = payable ? -ledgerNet : ledgerNet;
            decimal discrepancy = accountDue - billPending - opposite;
            // The link check costs two queries per party, so it runs only for a single chosen
            // account or for ten or fewer parties; otherwise the text is empty.
            string wrongLink = (accountId.HasValue && accountId.Value > 0)
                || accounts.Count <= 10
                ? await FindWrongPartyLinkAsync(
                    account.Id, fy, cancellationToken)
                : string.Empty;
            result.Add(new OutstandingRefreshRow(
                account.Id,
                account.Name,
                bills.Count,
                reverse.Count,
                billPending,
                opposite,
                billPending + opposite,
                accountDue,
                discrepancy,
                wrongLink));
        }

        // If the active year changed since it was read, the rows would mix years, so they are
        // discarded with an exception.
        if (_manager.ActiveFinancialYearId != fy.FinancialYearId)
            throw new InvalidOperationException(
                "Financial year changed during refresh. Run it again.");
        return result;
    }

    /// <summary>
    /// Looks in the unfiltered year context for an allocation whose receipt or payment voucher
    /// belongs to this party while its bill points at another party. The voucher date must fall
    /// within the financial year.
    /// </summary>
    private async Task<string> FindWrongPartyLinkAsync(
        int partyId,
        FinancialYearReportScope fy,
        CancellationToken token)
    {
        // The end bound is the day after the year end, used with a strict less-than, so vouchers
        // timed during the last day still match.
        var fyEndExclusive = fy.FyEndDate.AddDays(1);
        using var yearDb = _manager.GetUnfilteredYearContext();
        var receipt = await yearDb.BillAllocations.AsNoTracking()
            .Where(a => a.ReceiptVoucherId != null
                && a.ReceiptVoucher != null
                && a.ReceiptVoucher.PartyId == partyId
                && a.BillPartyId != partyId
                && a.ReceiptVoucher.VoucherDate >= fy.FyStartDate
                && a.ReceiptVoucher.VoucherDate < fyEndExclusive)
            .Select(a => new
            {
                a.ReceiptVoucher!.VoucherNo,
                a.BillPartyId,
                a.BillNumber
            })
            .FirstOrDefaultAsync(token);

        var payment = await yearDb.BillAllocations.AsNoTracking()
            .Where(a => a.PaymentVoucherId != null
                && a.PaymentVoucher != null
                && a.PaymentVoucher.PartyId == partyId
                && a.BillPartyId != partyId
                && a.PaymentVoucher.VoucherDate >= fy.FyStartDate
                && a.PaymentVoucher.VoucherDate < fyEndExclusive)
            .Select(a => new
            {
                a.PaymentVoucher!.VoucherNo,
                a.BillPartyId,
                a.BillNumber
            })
            .FirstOrDefaultAsync(token);
        // Both queries always run, but a receipt match is reported ahead of a payment match. Empty
        // text means neither was found.
        if (receipt != null)
            return $"Receipt {receipt.VoucherNo}, bill {receipt.BillNumber}: " +
                $"link PartyId {receipt.BillPartyId} differs from selected " +
                $"{partyId}; preserved.";
        return payment == null
            ? string.Empty
            : $"Payment {payment.VoucherNo}, bill {payment.BillNumber}: link " +
              $"PartyId {payment.BillPartyId} differs from selected {partyId}; " +
              "preserved.";
    }
}
