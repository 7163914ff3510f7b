/*
 * Supports the sales invoice entry control with work that depends on the selected party. It merges
 * pending orders into the invoice, refreshes the counter badges on the pending-document buttons,
 * opens outstanding bills and account postings, and prefills the form from a conversion DTO. The
 * badge refresh starts five party lookups together and clears the badges when no party is
 * selected, in retail mode, or when a lookup fails. The sum of `_creditAdjustments` highlights the
 * credit-note button in both the refresh and the clear paths, so a local adjustment stays visible.
 * Rows rebuilt from a DTO each trigger a recalculation of totals whenever they change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Windows;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        private void MergePendingOrdersIntoInvoice()
        {
            // Focus is captured before the modal dialog so it can be handed back to the same
            // element on every exit path, including the early returns.
            var restoreFocus = Keyboard.FocusedElement;
            try
            {
                // The conversion window needs a positive party id. A null, non-int or zero
                // selection stops here with a warning.
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    MessageBox.Show("Select a party first.", "Pending Orders",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var generateWin = new OrderConversionWindow(partyId)
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog returns bool?, so a null result counts as cancelled. An accepted
                // dialog that produced no DTO is treated the same way.
                if (!(generateWin.ShowDialog() ?? false) ||
                    generateWin.ResultSalesInvoiceDto == null)
                {
                    return;
                }

                var dto = generateWin.ResultSalesInvoiceDto;
                // Order number and date are copied only when the DTO carries them, so a missing
                // value does not blank what is already on screen. The date is written day-first
                // with two-digit day and month.
                if (!string.IsNullOrWhiteSpace(dto.OrderNo) && OrderNoText != null)
                    OrderNoText.Text = dto.OrderNo;
                if (dto.OrderDate.HasValue && OrderDateText != null)
                    OrderDateText.Text = dto.OrderDate.Value.ToString("dd/MM/yyyy");

                MergeInvoiceLinesFromDto(dto);
                // This refresh is not awaited. The merge returns at once, and any failure inside
                // the refresh is caught there and shown as cleared badges.
                RefreshPartyPendingBadgesAsync();
            }
            finally
            {
                if (restoreFocus != null)
                {
                    // Restoring focus is queued on the dispatcher at Input priority, so it runs
                    // after the dialog has closed rather than immediately.
                    Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(restoreFocus);
                        (restoreFocus as UIElement)?.Focus();
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
            }
        }

        private async Task RefreshPartyPendingBadgesAsync()
        {
            // Retail mode shows no party badges. The credit-note highlight can still appear
            // through the clear path.
            if (_isRetailMode)
            {
                ClearSalesPendingBadges();
                return;
            }

            try
            {
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    ClearSalesPendingBadges();
                    return;
                }

                var conversion = App.Services
                    .GetRequiredService<IDocumentConversionService>();
                var osService = new ObtaVex.Services.OutstandingBillService(_databaseManager);
                // A saved document (positive id) is passed as the excluded invoice. An unsaved one
                // (zero) excludes nothing.
                int? excludeCreditNoteId = _currentDocumentId > 0
                    ? _currentDocumentId : null;

                // All five lookups start before the single await, so they run concurrently.
                // WhenAll rethrows a failure, which the catch below turns into cleared badges.
                var challansTask = conversion.GetPendingSalesChallans(partyId);
                var returnChallansTask = conversion.GetPendingSalesReturnChallans(partyId);
                var ordersTask = conversion.GetPendingSalesOrders(partyId);
                var creditsTask = osService.GetOutstandingSalesReturnCreditsAsync(
                    partyId, excludeSalesInvoiceId: excludeCreditNoteId);
                var osTask = osService.GetReceivableBillsAsync(partyId);

                await System.Threading.Tasks.Task.WhenAll(
                    challansTask, returnChallansTask, ordersTask, creditsTask, osTask);

                // The sum of adjustments already made on this invoice. For example, adjustments of
                // 150 and 50 give a sum of 200: the button is highlighted with the tooltip "Credit
                // Notes adjusted: ₹ 200.00", even when the party has no further credits.
                decimal creditCarried = _creditAdjustments.Sum(a => a.AdjustedAmount);
                TransactionEntryPartyPendingBadgeHelper.Apply(
                    BtnPendingChallan, "CH", challansTask.Result.Count,
                    "Pending Sales Challans");
                TransactionEntryPartyPendingBadgeHelper.Apply(
                    BtnPendingReturnChallan, "RC", returnChallansTask.Result.Count,
                    "Pending Return Challans (add as return lines)");
                TransactionEntryPartyPendingBadgeHelper.Apply(
                    BtnPendingOrder, "OR", ordersTask.Result.Count,
                    "Pending Orders");
                TransactionEntryPartyPendingBadgeHelper.Apply(
                    BtnAdjustCN, "CN", creditsTask.Result.Count,
                    "Adjust Credit Note",
                    highlightLocalActivity: creditCarried > 0m,
                    localActivityToolTip: $"Credit Notes adjusted: ₹ {creditCarried:N2}");
                TransactionEntryPartyPendingBadgeHelper.Apply(
                    BtnOutstanding, "OS", osTask.Result.Count,
                    "Outstanding");
            }
            catch
            {
                // Any failure from a service or query hides all counts rather than leaving old
                // ones on the buttons.
                ClearSalesPendingBadges();
            }
        }

        private void ClearSalesPendingBadges()
        {
            TransactionEntryPartyPendingBadgeHelper.Clear(BtnPendingChallan, "CH", "Pending Sales Challans");
            TransactionEntryPartyPendingBadgeHelper.Clear(BtnPendingReturnChallan, "RC", "Pending Return Challans (add as return lines)");
            TransactionEntryPartyPendingBadgeHelper.Clear(BtnPendingOrder, "OR", "Pending Orders");
            // The credit-note button goes through Apply with a zero count instead of Clear, so an
            // existing local adjustment keeps its highlight. The tooltip is null when nothing has
            // been adjusted.
            decimal creditCarried = _creditAdjustments.Sum(a => a.AdjustedAmount);
            TransactionEntryPartyPendingBadgeHelper.Apply(
                BtnAdjustCN, "CN", 0, "Adjust Credit Note",
                highlightLocalActivity: creditCarried > 0m,
                localActivityToolTip: creditCarried > 0m
                    ? $"Credit Notes adjusted: ₹ {creditCarried:N2}" : null);
            TransactionEntryPartyPendingBadgeHelper.Clear(BtnOutstanding, "OS", "Outstanding");
        }

        private async void BtnOutstanding_Click(object sender, RoutedEventArgs e)
        {
            var win = new Window
            {
                Title = "Outstanding Bills",
                Width = 720, Height = 500,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip
            };
            // The control is created with id 0 in receivable mode. After the dialog closes, the
            // badges are refreshed, because work done there can change the counts.
            var ctrl = new BillOutstandingControl(0, BillOutstandingControl.ModeReceivable);
            ctrl.SetDatabaseManager(_databaseManager);
            win.Content = ctrl;
            win.ShowDialog();
            await RefreshPartyPendingBadgesAsync();
        }

        public void OpenAccountPostings()
        {
            // The current document id is preferred. Otherwise the loaded invoice's id is used, or
            // 0 for a new document.
            int docId = _currentDocumentId > 0
                ? _currentDocumentId
                : _salesInvoice?.Id ?? 0;
            var billNo = _salesInvoice?.InvoiceNo
                ?? InvoiceNoText.Text?.Trim();
            // The net total comes from the on-screen text when it parses. Otherwise it falls back
            // to the stored invoice total, then to 0.
            decimal billNetTotal = decimal.TryParse(NetTotalText.Text, out var nt)
                ? nt
                : _salesInvoice?.NetTotal ?? 0;

            TransactionAccountPostingLauncher.TryOpenForDocument(
                ObtaVex.Models.DocumentType.SalesInvoice,
                docId,
                billNo,
                billNetTotal,
                isPurchaseBill: false,
                context: this);
        }

        private void BtnLedger_Click(object sender, RoutedEventArgs e)
        {
            OpenAccountPostings();
        }

        private decimal CalculateCurrentNetTotal()
        {
            // The last footer result wins. The fallback subtracts return lines: a sale of 100 plus
            // 18 GST and a return of 50 plus 9 gives 118 − 59 = 59.
            if (_lastFooterResult != null)
                return _lastFooterResult.NetTotal;
            if (_itemViewModels == null || _itemViewModels.Count == 0)
                return 0m;
            decimal total = 0;
            foreach (var vm in _itemViewModels)
            {
                decimal sign = vm.IsReturnLine ? -1m : 1m;
                total += sign * (vm.Amount + vm.GSTAmount);
            }
            return total;
        }

        private void UpdateCreditAdjustmentDisplay()
        {
            // Both refreshes are fired without waiting, so the display updates later and this
            // method returns immediately.
            _ = RefreshPartyPendingBadgesAsync();
            _ = RefreshBillSettlementsAsync();
        }

        private void MarkDirty()
        {
            // Changes made while suppression is set do not mark the entry as edited.
            if (_suppressDirtyTracking) return;
            _entryDirty = true;
        }

        public void ApplyFromConversionDto(SalesInvoiceDto dto)
        {
            _prefilledConversionDto = dto;
            // The party and salesman lookups share one context, which is disposed afterwards. A
            // salesman is selected only when its id is positive and a record is found.
            using (var ctx = Master())
            {
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, dto.PartyId);
                if (dto.SalesmanId is > 0)
                {
                    int salesmanId = dto.SalesmanId.Value;
                    var salesman = ctx.Salesmen.AsNoTracking()
                        .Where(s => s.Id == salesmanId)
                        .Select(s => new { s.Id, s.Name })
                        .FirstOrDefault();
                    if (salesman != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, salesman.Id, salesman.Name);
                }
            }

            InvoiceDateText.Text = DateEntryService.ToDisplayString(dto.InvoiceDate);
            if (dto.DocumentSeriesId.HasValue)
                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, dto.DocumentSeriesId, isEditMode: true);
            TransportCombo.Text = dto.Transport ?? string.Empty;
            DispatchThroughCombo.Text = dto.DispatchThrough ?? string.Empty;
            RemarksText.Text = dto.Remarks ?? string.Empty;
            BillTypeCombo.SelectedItem = dto.BillType;

            // Existing rows are replaced, not merged, and serial numbers restart at 1.
            if (_itemViewModels == null)
                _itemViewModels = [];
            _itemViewModels.Clear();
            int rowNo = 1;
            foreach (var it in dto.Items)
            {
                var vm = new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode)
                {
                    SerialNo = rowNo++,
                    ProductId = it.ProductId,
                    BatchNo = it.BatchNo,
                    ExpiryDate = it.ExpiryDate,
                    Qty = it.Qty,
                    FreeQty = it.FreeQty,
                    Rate = it.Rate,
                    Discount1 = it.Discount1,
                    Discount2 = it.Discount2,
                    Discount3 = it.Discount3,
                    Discount4 = it.Discount4,
                    GSTRate = it.GSTRate,
                    Mrp = it.Mrp,
                    NetPurchaseRate = it.NetPurchaseRate
                };
                ApplyChallanSourceFields(vm, it);
                vm.AcceptSystemRate();
                vm.AcceptSystemDiscount();
                // Any property change on a row recalculates the totals for the whole invoice.
                vm.PropertyChanged += (_, _) => RecalculateTotals();
                _itemViewModels.Add(vm);
            }

            // The grid's source is assigned only when the grid has none yet.
            if (ItemsGrid.ItemsSource == null)
                ItemsGrid.ItemsSource = _itemViewModels;
            // Totals are recalculated before the footer summary is refreshed.
            RecalculateTotals();
            RefreshFooterSummary();
        }
    }
}
