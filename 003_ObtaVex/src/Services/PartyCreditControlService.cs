/*
 * Checks a party's credit standing before a sales or purchase document is accepted. It can also
 * run when a party is picked, with a zero amount. The party's outstanding-control setting decides
 * the path: Ignore passes at once, Warn lets the user choose, and Block refuses. Only parties in a
 * trading group are checked. A credit-limit breach, based on current outstanding plus the new
 * amount, adds a warning, and so do overdue sales invoices. Any warnings are joined into one
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static class PartyCreditControlService
{
    /// <summary>
    /// Passes a zero amount, so only the party's current outstanding is compared with its limit.
    /// </summary>
    public static Task<bool> ValidatePartySelectionAsync(
        IDatabaseManager databaseManager,
        IAccountingEngine accountingEngine,
        int partyId,
        bool isSalesEntry)
        => ValidateBeforeSaveAsync(databaseManager, accountingEngine, partyId, 0m, isSalesEntry);

    public static async Task<bool> ValidateBeforeSaveAsync(
        IDatabaseManager databaseManager,
        IAccountingEngine accountingEngine,
        int partyId,
        decimal newDocumentNetTotal,
        bool isSalesEntry)
    {
        using var master = databaseManager.GetMasterContext();
        MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
        var party = await master.Parties.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == partyId);
        // A missing party is not blocked here; it passes as if unchecked.
        if (party == null || party.OutstandingControl == OutstandingControl.Ignore)
            return true;

        var groupCode = party.LedgerAccountGroupId.HasValue
            ? await master.LedgerAccountGroups.AsNoTracking()
                .Where(g => g.Id == party.LedgerAccountGroupId.Value)
                .Select(g => g.Code)
                .FirstOrDefaultAsync()
            : null;

        // For either entry type, a party whose group code is not a trading-party group skips every
        // check.
        if (isSalesEntry)
        {
            if (!PartyAccountHelper.IsTradingPartyGroupCode(groupCode))
                return true;
        }
        else if (!PartyAccountHelper.IsTradingPartyGroupCode(groupCode))
        {
            return true;
        }

        var currentOutstanding = await accountingEngine.GetPartyOutstanding(partyId);
        var projected = currentOutstanding + newDocumentNetTotal;
        var warnings = new List<string>();

        // A credit limit of zero or less is never enforced. Example: limit 50,000, outstanding
        // 45,000 and bill 8,000 give a projected 53,000, which warns. With no bill and 52,000
        // outstanding, the message reports the limit exceeded by 2,000.
        if (party.CreditLimit > 0m && projected > party.CreditLimit)
        {
            var projectedLine = newDocumentNetTotal > 0m
                ? $"\nThis bill: {newDocumentNetTotal:N2}\nProjected: {projected:N2}"
                : $"\nOutstanding already exceeds limit by {currentOutstanding - party.CreditLimit:N2}";
            warnings.Add(
                $"Credit limit exceeded.\nLimit: {party.CreditLimit:N2}\nCurrent outstanding: {currentOutstanding:N2}{projectedLine}");
        }

        // Overdue bills are checked only for sales entries, and only when the party has credit
        // days set.
        if (party.CreditDays > 0 && isSalesEntry)
        {
            var hasOverdue = await HasOverdueReceivablesAsync(databaseManager, partyId, party.CreditDays);

            if (hasOverdue)
            {
                warnings.Add(
                    $"Party has overdue bills beyond {party.CreditDays} credit day(s).");
            }
        }

        if (warnings.Count == 0)
            return true;

        var message = string.Join("\n\n", warnings);
        // Any control value other than Warn or Block falls through and allows the save.
        switch (party.OutstandingControl)
        {
            case OutstandingControl.Warn:
            {
                // The prompt wording depends on whether a bill amount was given (saving) or not
                // (party selection).
                var saveLabel = newDocumentNetTotal > 0m
                    ? "\n\nContinue saving anyway?"
                    : "\n\nContinue with this party anyway?";
                var result = MessageBox.Show(
                    message + saveLabel,
                    "Credit Control Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                return result == MessageBoxResult.Yes;
            }
            case OutstandingControl.Block:
                MessageBox.Show(
                    message,
                    "Billing Blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
        }

        return true;
    }

    /// <summary>
    /// Any failure while finding overdue invoices counts as no overdue bills, so it never blocks
    /// the entry.
    /// </summary>
    private static async Task<bool> HasOverdueReceivablesAsync(IDatabaseManager databaseManager, int partyId, int creditDays)
    {
        try
        {
            using var context = databaseManager.GetActiveYearContext();
            var asOf = DateTime.Today;
            var invoices = await context.SalesInvoices.AsNoTracking()
                .Where(si => si.PartyId == partyId)
                .Select(si => new { si.Id, si.NetTotal, si.InvoiceDate, si.DueDate })
                .ToListAsync();
            // Collects the source document ids of bills still receivable, including stock-only
            // bills; an invoice missing from this set counts as settled.
            var pendingIds = (await new OutstandingBillService(databaseManager).GetReceivableBillsAsync(partyId, stockOnlyScope: StockOnlyBillScope.Include))
                .Select(b => b.SourceDocumentId).ToHashSet();
            // An invoice counts as overdue when its due date is before today, its net total is
            // positive and receipts and credit notes have not settled it.
            return invoices.Any(inv =>
            {
                // Without a due date, the due date is the invoice date plus the credit days.
                // Example: an invoice from the 1st with 30 credit days falls due on the 31st and
                // is overdue from the next day if still pending.
                var due = inv.DueDate ?? inv.InvoiceDate.AddDays(creditDays);
                return due < asOf && inv.NetTotal > 0m && pendingIds.Contains(inv.Id);
            });
        }
        catch
        {
            return false;
        }
    }
}
