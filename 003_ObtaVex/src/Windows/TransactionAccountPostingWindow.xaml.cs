/*
 * A window that loads one document's ledger postings and, for purchase or sales invoices with a
 * bill number, that bill's settlement adjustments. The constructor builds the posting service and
 * sets the title. Nothing in the window calls LoadAsync, so whoever creates it must await that
 * method to fill the panels.
 */
using System.Windows;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.DocumentPosting;

namespace ObtaVex.Windows
{
    public partial class TransactionAccountPostingWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly TransactionAccountPostingRequest _request;
        private readonly TransactionAccountPostingService _postingService;

        public TransactionAccountPostingWindow(IDatabaseManager databaseManager, TransactionAccountPostingRequest request)
        {
            _databaseManager = databaseManager;
            _request = request;
            // A posting service is built per window, and its ledger builder and account service
            // share the same database manager.
            _postingService = new TransactionAccountPostingService(databaseManager, new InvoiceLedgerPostingBuilder(databaseManager, new SystemLedgerAccountService(databaseManager)));
            InitializeComponent();
            TitleText.Text = request.Title;
        }

        public async System.Threading.Tasks.Task LoadAsync()
        {
            // A document type that maps to no ledger voucher type gets a placeholder, and the
            // adjustments tab is hidden before any database load.
            var voucherType = TransactionVoucherTypeMap.ToLedgerVoucherType(_request.DocumentType);
            if (string.IsNullOrWhiteSpace(voucherType))
            {
                PostingPanel.ShowPlaceholder("No ledger postings for this document type.");
                AdjustmentsTab.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Exceptions from this load are not caught here, so they reach the caller awaiting
            // LoadAsync.
            var result = await _postingService.LoadAsync(voucherType, _request.DocumentId);
            if (result.Lines.Count == 0)
                PostingPanel.ShowPlaceholder("No ledger postings found. Run repost-ledger after import, or save the document.");
            else
                PostingPanel.Bind(result);

            // Adjustments apply only to purchase and sales invoices with a non-blank bill number.
            // Every other document has its tab collapsed.
            var showAdjustments = !string.IsNullOrWhiteSpace(_request.BillNo)
                && _request.DocumentType is DocumentType.PurchaseInvoice or DocumentType.SalesInvoice;
            if (!showAdjustments)
            {
                AdjustmentsTab.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // A failure while loading settlements is shown inside the settlement panel and not
            // rethrown, so the postings already bound stay visible.
            try
            {
                await SettlementPanel.RefreshAsync(
                    _request.BillNo,
                    _request.IsPurchaseBill,
                    _request.BillAmount,
                    documentId: _request.DocumentId);
            }
            catch (System.Exception ex)
            {
                SettlementPanel.ShowLoadError("Could not load bill adjustments: " + ex.Message);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
