/*
 * Runs the inventory side effects after a document is saved: stock actions in list order, then an
 * optional ledger posting, then an optional party balance refresh. If any step throws, the
 * rollbacks for the stock actions that finished run newest first, and the original exception is
 * rethrown. GetStockMode maps a document type to an inward, outward or no stock movement.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class InventoryPostingRequest
{
    /// <summary>
    /// StockRollbackActions pair with StockActions by index. A shorter list or a null entry leaves
    /// that action without a rollback.
    /// </summary>
    public IReadOnlyList<int> PartyIdsToRefresh { get; init; } = Array.Empty<int>();
    public IReadOnlyList<Func<Task>>? StockActions { get; init; }
    public IReadOnlyList<Func<Task>>? StockRollbackActions { get; init; }
    public Func<Task>? PostLedgerAsync { get; init; }
    public bool RefreshPartyBalance { get; init; }
}

public sealed class InventoryPostingCoordinator
{
    private readonly IAccountingEngine _accountingEngine;

    public InventoryPostingCoordinator(IAccountingEngine accountingEngine)
    {
        _accountingEngine = accountingEngine ?? throw new ArgumentNullException(nameof(accountingEngine));
    }

    public static StockMovementMode GetStockMode(DocumentType documentType, bool skipBecauseChallanConversion = false)
    {
        // The challan-conversion flag overrides every document type, and any type not listed falls
        // to None.
        if (skipBecauseChallanConversion)
            return StockMovementMode.None;

        return documentType switch
        {
            DocumentType.PurchaseInvoice => StockMovementMode.Inward,
            DocumentType.SalesInvoice => StockMovementMode.Outward,
            DocumentType.CreditNote => StockMovementMode.Inward,
            DocumentType.DebitNote => StockMovementMode.Outward,
            DocumentType.PurchaseChallan => StockMovementMode.Inward,
            DocumentType.SalesChallan => StockMovementMode.Outward,
            DocumentType.SalesReturnChallan => StockMovementMode.Inward,
            DocumentType.StockEntry => StockMovementMode.None,
            DocumentType.StockTransfer => StockMovementMode.None,
            DocumentType.Receipt => StockMovementMode.None,
            DocumentType.Payment => StockMovementMode.None,
            DocumentType.Journal => StockMovementMode.None,
            DocumentType.SalesOrder => StockMovementMode.None,
            DocumentType.PurchaseOrder => StockMovementMode.None,
            DocumentType.SalesQuotation => StockMovementMode.None,
            DocumentType.SchemeClaim => StockMovementMode.None,
            _ => StockMovementMode.None
        };
    }

    public async Task ApplyAfterSaveAsync(InventoryPostingRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        var completedRollbacks = new List<Func<Task>>();
        try
        {
            if (request.StockActions != null)
            {
                for (var i = 0; i < request.StockActions.Count; i++)
                {
                    await request.StockActions[i]();
                    // A rollback is registered only after its action completes, and it is put at
                    // the front so the list runs newest first. E.g. with actions A, B, C where C
                    // throws, B's rollback runs before A's.
                    if (request.StockRollbackActions != null && i < request.StockRollbackActions.Count && request.StockRollbackActions[i] != null)
                        completedRollbacks.Insert(0, request.StockRollbackActions[i]);
                }
            }

            // A failure here or in the balance refresh also rolls back every completed stock
            // action; the ledger step itself has no rollback in this method.
            if (request.PostLedgerAsync != null)
                await request.PostLedgerAsync();

            if (request.RefreshPartyBalance)
                await _accountingEngine.UpdatePartyBalances(request.PartyIdsToRefresh);
        }
        catch
        {
            foreach (var rollback in completedRollbacks)
            {
                try
                {
                    await rollback();
                }
                catch
                {
                    // Best-effort rollback — the original failure is rethrown below.
                }
            }

            // A bare throw keeps the original exception and stack trace, whatever the rollbacks
            // did.
            throw;
        }
    }
}
