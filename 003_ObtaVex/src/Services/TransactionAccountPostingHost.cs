/*
 * Wraps one TransactionAccountPostingPanel and feeds it either saved ledger postings or previews
 * of unsaved invoices. The panel is built together with its posting service and ledger posting
 * builder from a single IDatabaseManager. Mount or EnsureMounted must place the panel in a Border
 * before refreshes can be seen. Each refresh replaces the panel content by binding a new result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;
using ObtaVex.Services.DocumentPosting;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Embeds <see cref="TransactionAccountPostingPanel"/> in a container border.
/// </summary>
public sealed class TransactionAccountPostingHost
{
    private readonly TransactionAccountPostingService _postingService;
    private readonly TransactionAccountPostingPanel _panel;
    private readonly InvoiceLedgerPostingBuilder _postingBuilder;

    public TransactionAccountPostingHost(IDatabaseManager databaseManager)
    {
        _postingBuilder = new InvoiceLedgerPostingBuilder(
            databaseManager,
            new SystemLedgerAccountService(databaseManager));
        _postingService = new TransactionAccountPostingService(databaseManager, _postingBuilder);
        _panel = new TransactionAccountPostingPanel();
    }

    public void Mount(Border container)
    {
        container.Child = _panel;
        _panel.ShowPlaceholder("Account postings preview updates as you edit. Saved entries show posted ledger lines.");
    }

    /// <summary>Re-attaches the panel if the container holds another child.</summary>
    public void EnsureMounted(Border container)
    {
        // Checks identity only, so remounting into the same container leaves the current content
        // untouched, unlike Mount, which resets the panel to the placeholder.
        if (!ReferenceEquals(container.Child, _panel))
        {
            container.Child = _panel;
        }
    }

    public void ShowNewEntryPlaceholder()
    {
        _panel.ShowPlaceholder("Account postings preview updates as you edit. Saved entries show posted ledger lines.");
    }

    public void ShowNoAccountEffect()
    {
        _panel.ShowPlaceholder("Account effect is off for this document series.");
    }

    public async Task RefreshAsync(DocumentType documentType, int documentId)
    {
        var voucherType = TransactionVoucherTypeMap.ToLedgerVoucherType(documentType);
        // Unsaved documents (id 0 or less) and document types that map to no voucher type get the
        // placeholder instead of a database load.
        if (string.IsNullOrWhiteSpace(voucherType) || documentId <= 0)
        {
            ShowNewEntryPlaceholder();
            return;
        }

        var result = await _postingService.LoadAsync(voucherType, documentId);
        _panel.Bind(result, isPreview: false);
    }

    /// <summary>
    /// The voucher type is taken directly, so only the id is checked, and a blank voucherType is
    /// passed on to LoadAsync.
    /// </summary>
    public async Task RefreshAsync(string voucherType, int documentId)
    {
        if (documentId <= 0)
        {
            ShowNewEntryPlaceholder();
            return;
        }

        var result = await _postingService.LoadAsync(voucherType, documentId);
        _panel.Bind(result, isPreview: false);
    }

    /// <summary>
    /// Previews need no saved id: the in-memory invoice goes to the service and is bound with
    /// isPreview true.
    /// </summary>
    public async Task RefreshSalesPreviewAsync(SalesInvoice invoice)
    {
        var result = await _postingService.PreviewSalesInvoiceAsync(invoice);
        _panel.Bind(result, isPreview: true);
    }

    public async Task RefreshSalesReturnPreviewAsync(SalesInvoice reversalShape, bool isInterState)
    {
        var result = await _postingService.PreviewSalesReturnAsync(reversalShape, isInterState);
        _panel.Bind(result, isPreview: true);
    }

    public async Task RefreshPurchasePreviewAsync(PurchaseInvoice invoice)
    {
        var result = await _postingService.PreviewPurchaseInvoiceAsync(invoice);
        _panel.Bind(result, isPreview: true);
    }
}
