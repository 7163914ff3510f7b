/*
 * Recomputes outstanding balances read-only for the payable or non-payable side, then builds a
 * FIFO settlement plan and applies it only after a confirmation. Async results are checked against
 * two counters before they reach the screen. _accountLoadVersion drops account lists that a newer
 * load has replaced. _filterRevision is bumped by InvalidatePreview on every filter change, so
 * refresh or preview results computed under older filters are thrown away. Apply acts only on the
 * plan held in _preview, which is cleared, with Apply disabled, whenever filters change or an
 * apply finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows
{
    public partial class OutstandingRefreshWindow : Window
    {
        private readonly OutstandingRefreshService _service;
        private readonly OutstandingFifoSettlementService _fifo;
        /// <summary>
        /// Stays true until Root_Loaded finishes, so selection handlers fired while the combos are
        /// first filled do not start their own loads.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Last FIFO plan previewed under the current filters; null means there is nothing to
        /// apply.
        /// </summary>
        private OutstandingFifoPlan? _preview;
        /// <summary>
        /// Bumped by every filter change and by each refresh or preview start; an async operation
        /// compares it with the value it captured to spot filter changes made while it ran.
        /// </summary>
        private int _filterRevision;
        /// <summary>
        /// Sequence number of the latest account load; only the load holding the newest number may
        /// fill AccountCombo.
        /// </summary>
        private int _accountLoadVersion;

        public OutstandingRefreshWindow()
        {
            InitializeComponent();
            _service = new OutstandingRefreshService(App.Services.GetRequiredService<IDatabaseManager>(), App.Services.GetRequiredService<IReportQueryService>());
            _fifo = new OutstandingFifoSettlementService(App.Services.GetRequiredService<IDatabaseManager>());
            // Apply is hidden unless both permissions hold, and the same check is repeated when a
            // preview enables it and when it is clicked.
            ApplyFifoButton.Visibility = UserAuthorization.CanManageSettings && UserAuthorization.CanEditTransactions
                ? Visibility.Visible
                : Visibility.Collapsed;
            AsOfPicker.SelectedDate = DateTime.Today;
        }

        private async void Root_Loaded(object sender, RoutedEventArgs e)
        {
            // After the first run, _initializing is false, so any later Loaded event skips setup.
            if (!_initializing) return;
            try
            {
                GroupCombo.ItemsSource = await _service.GetGroupsAsync();
                SelectDefaultGroup();
                await LoadAccountsAsync();
            }
            catch (Exception error) { StatusText.Text = "Could not load account filters: " + error.Message; }
            finally { _initializing = false; }
        }
        /// <summary>
        /// SideCombo index 1 means payable; any other index is treated as not payable.
        /// </summary>
        private bool Payable => SideCombo.SelectedIndex == 1;

        private void SelectDefaultGroup()
        {
            // If no group has this code, FirstOrDefault returns null and the group selection is
            // cleared, so accounts then load with a null group id.
            string code = Payable ? "1000" : "2000";
            GroupCombo.SelectedItem = GroupCombo.Items.Cast<OutstandingAccountGroupChoice>().FirstOrDefault(g => string.Equals(g.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        private async void Side_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Guards against selection events raised during InitializeComponent, before later
            // controls exist.
            if (_initializing || GroupCombo == null) return;
            SelectDefaultGroup();
            await LoadAccountsAsync();
            ResultsGrid.ItemsSource = null;
            InvalidatePreview();
        }

        private async void Group_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_initializing || AccountCombo == null) return;
            await LoadAccountsAsync();
            ResultsGrid.ItemsSource = null;
            InvalidatePreview();
        }

        private async Task LoadAccountsAsync()
        {
            // The number is taken before the await. If load 1 is still waiting when load 2 starts,
            // load 1 returns with 1 != 2 and is ignored.
            int version = ++_accountLoadVersion;
            int? groupId = (GroupCombo.SelectedItem as OutstandingAccountGroupChoice)?.Id;
            try
            {
                var accounts = await _service.GetAccountsAsync(groupId);
                if (version != _accountLoadVersion) return;
                AccountCombo.ItemsSource = accounts;
                // No account is preselected, so a refresh or preview with no selection passes a
                // null account id.
                AccountCombo.SelectedIndex = -1;
                InvalidatePreview();
            }
            catch (Exception error) { StatusText.Text = "Could not load accounts: " + error.Message; }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            InvalidatePreview();
            // Captured after InvalidatePreview has bumped the counter, so only filter changes made
            // during the await cause a mismatch.
            int revision = _filterRevision;
            RefreshButton.IsEnabled = false;
            ResultsGrid.ItemsSource = null;
            StatusText.Text = "Recomputing live outstanding (read-only)…";
            try
            {
                int? groupId = (GroupCombo.SelectedItem as OutstandingAccountGroupChoice)?.Id;
                int? accountId = (AccountCombo.SelectedItem as OutstandingAccountChoice)?.Id;
                var rows = await _service.RefreshAsync(Payable, groupId, accountId, AsOfPicker.SelectedDate ?? DateTime.Today);
                if (revision != _filterRevision)
                {
                    StatusText.Text = "Filters changed during refresh. Run it again.";
                    return;
                }
                ResultsGrid.ItemsSource = rows;
                // Any row whose Status is not "Matched" counts as needing review.
                StatusText.Text = rows.Count == 0
                    ? "No matching accounts. Nothing was changed."
                    : $"Updated {DateTime.Now:HH:mm:ss} · {rows.Count} account(s), {rows.Count(r => r.Status != "Matched")} needing review. " +
                      "Preview only: correct source vouchers/allocations after verification; do not force a balancing entry.";
            }
            catch (Exception error) { ResultsGrid.ItemsSource = null; StatusText.Text = "Refresh unavailable: " + error.Message; }
            finally { RefreshButton.IsEnabled = true; }
        }

        private void Filters_Changed(object sender, EventArgs e) => InvalidatePreview();

        private void InvalidatePreview()
        {
            _filterRevision++;
            _preview = null;
            if (ApplyFifoButton != null) ApplyFifoButton.IsEnabled = false;
        }

        private async void PreviewFifo_Click(object sender, RoutedEventArgs e)
        {
            InvalidatePreview();
            int revision = _filterRevision;
            PreviewFifoButton.IsEnabled = false;
            StatusText.Text = "Checking accounts, unsettled receipts and credit notes…";
            try
            {
                bool payable = Payable;
                int? groupId = (GroupCombo.SelectedItem as OutstandingAccountGroupChoice)?.Id;
                int? accountId = (AccountCombo.SelectedItem as OutstandingAccountChoice)?.Id;
                DateTime date = AsOfPicker.SelectedDate ?? DateTime.Today;
                // Filter values are read into locals first because the worker thread started by
                // Task.Run must not touch UI controls.
                var plan = await Task.Run(() => _fifo.PreviewAsync(payable, groupId, accountId, date));
                if (revision != _filterRevision) { StatusText.Text = "Filters changed during FIFO preview. Preview again."; return; }
                _preview = plan;
                // Apply is enabled only for a non-empty plan dated today, and only while both
                // permissions still hold.
                ApplyFifoButton.IsEnabled = plan.Allocations.Count > 0 && plan.AsOfDate.Date == DateTime.Today && UserAuthorization.CanManageSettings && UserAuthorization.CanEditTransactions;
                StatusText.Text = $"FIFO preview only: {plan.PartyIds.Count:N0} account(s)" +
                    $" ({plan.OpenBalancePartyCount:N0} not bill-to-bill), {plan.VoucherCount:N0} unsettled receipt/payment voucher(s), {plan.CreditNoteCount:N0} unsettled credit note(s), {plan.Allocations.Count:N0} proposed links, ₹ {plan.TotalAmount:N2}. " +
                    (plan.Warnings.Count > 0 ? $"{plan.Warnings.Count:N0} skipped/warning(s): {string.Join(" | ", plan.Warnings.Take(3))}" :
                     "Fully settled receipts and credit notes stay as they are. Bill-to-bill open credit notes are not linked.");
                if (plan.AsOfDate.Date != DateTime.Today) StatusText.Text += " Historical previews cannot be applied; select today for FIFO apply.";
            }
            catch (Exception error) { StatusText.Text = "FIFO preview unavailable: " + error.Message; }
            finally { PreviewFifoButton.IsEnabled = true; }
        }

        private async void ApplyFifo_Click(object sender, RoutedEventArgs e)
        {
            // The field is copied to a local because InvalidatePreview in finally sets _preview to
            // null while the apply is still using the plan.
            var plan = _preview;
            if (plan is null || plan.Allocations.Count == 0 || !UserAuthorization.CanManageSettings || !UserAuthorization.CanEditTransactions)
                return;
            var answer = MessageBox.Show(
                $"Apply {plan.Allocations.Count:N0} new bill links totalling ₹ {plan.TotalAmount:N2}?\n\n{plan.VoucherCount:N0} unsettled receipt/payment voucher(s) and {plan.CreditNoteCount:N0} unsettled credit note(s) on non bill-to-bill accounts.\n" +
                "Opening bills are used first. Receipts and credit notes that already match their settlements are not changed. Bill-to-bill open credit notes stay open.\n\n" +
                "Make and VERIFY a database backup first; ensure other users are not posting. A changed source aborts without saving. Continue?",
                "Confirm FIFO bill settlement", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
            // All three buttons are disabled so no refresh, preview or second apply can start
            // during the write.
            ApplyFifoButton.IsEnabled = false;
            PreviewFifoButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            StatusText.Text = "Applying previewed settlements…";
            try
            {
                var result = await Task.Run(() => _fifo.ApplyFifoSettlementAsync(plan));
                // The grid is cleared because its rows were computed before the new links existed.
                ResultsGrid.ItemsSource = null;
                StatusText.Text = $"Applied {result.AllocationCount:N0} new links on {result.VoucherCount:N0} vouchers, ₹ {result.TotalAmount:N2}. " +
                                  "Click Refresh preview to verify outstanding; ledger postings were not changed.";
            }
            catch (Exception error) { StatusText.Text = "FIFO settlement failed or needs verification: " + error.Message; }
            finally
            {
                // The plan counts as used. Apply stays disabled until a fresh preview, so the same
                // plan cannot be applied twice.
                InvalidatePreview();
                PreviewFifoButton.IsEnabled = true;
                RefreshButton.IsEnabled = true;
            }
        }

        private void ResultsGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The Payable flag is read now, so it reflects the current side selection, not the
            // side used to build the row.
            if (ResultsGrid.SelectedItem is OutstandingRefreshRow row)
                ModernReportLauncher.OpenOutstandingForParty(row.PartyId, row.PartyName, Payable);
        }
    }
}
