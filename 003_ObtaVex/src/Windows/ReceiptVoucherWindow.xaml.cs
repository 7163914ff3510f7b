/*
 * A WPF list window for receipt vouchers, built on MasterListWindowBase. It reads vouchers from
 * the active-year database, narrows them by party or date range and by document series, orders
 * them newest first, adds master data to them and binds them to the grid. New and Edit open a
 * MultiVoucherEditControl in an entry window; its first callback reloads the list and sets a
 * status message, and its second only refocuses the search box. Delete checks for bill allocations
 * to choose the confirmation wording, then deletes through the transaction engine and reloads. The
 * list also reloads when the active year changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using WpfApp = System.Windows.Application;
using WpfControl = System.Windows.Controls.Control;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfFontWeights = System.Windows.FontWeights;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Receipt list window - uses MasterListWindowBase for consistent UI
    /// </summary>
    public partial class ReceiptVoucherWindow : MasterListWindowBase
    {
        /// <summary>
        /// Assigned on each load, which replaces the whole collection instead of changing the old
        /// one.
        /// </summary>
        private ObservableCollection<ReceiptVoucher> _vouchers = null!;
        /// <summary>
        /// Resolved once in the constructor and used by load, edit and delete; edit and new also
        /// hand it to the entry control.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        // Abstract property implementations
        protected override string ListStorageKey => "ReceiptVoucher";
        protected override string DataGridControlName => "ReceiptVouchersDataGridControl";
        protected override string EntityDisplayName => "Receipt Voucher";
        protected override Type ListItemType => typeof(ReceiptVoucher);

        public ReceiptVoucherWindow()
        {
            InitializeComponent();

            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();

            // New contexts are opened on every load, so a reload after a year switch reads the
            // newly active year's vouchers.
            ReloadListWhenActiveYearChanges(_databaseManager);

            // The value is thrown away; only reading the property matters here.
            _ = ThemeService;
        }

        #region Abstract Method Implementations

        protected override async Task LoadListDataAsync()
        {
            try
            {
                // The master context serves party filtering and enrichment, and the year context
                // serves the vouchers; both are disposed when the try block ends.
                using var masterDb = _databaseManager.GetMasterContext();
                using var context = _databaseManager.GetActiveYearContext();

                // Runs before the first query on this context.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);

                var (fromDate, toDate) = GetListDateRange();
                var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterDb);
                // Rows are read without tracking because the list never saves them; party and
                // series filters are both keyed by ListStorageKey.
                var vouchers = TransactionListSeriesFilter.Apply(
                        TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                            context.ReceiptVouchers.AsNoTracking(),
                            v => v.PartyId,
                            v => v.VoucherDate,
                            partyIds,
                            fromDate,
                            toDate),
                        v => v.DocumentSeriesId,
                        ListStorageKey)
                    .OrderByDescending(v => v.VoucherDate)
                    .ThenByDescending(v => v.Id)
                    .ToList();

                // Runs while both contexts are still open, before they are disposed.
                TransactionListDisplayHelper.EnrichReceiptVouchers(vouchers, masterDb, context);

                _vouchers = new ObservableCollection<ReceiptVoucher>(vouchers);
                BindGrid(_vouchers);
                UpdateListStatusWithDateFilter(_vouchers.Count, "receipt voucher(s)");
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before.
                WpfMessageBox.Show($"Error loading receipts: {ex.Message}", "Error",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // The first callback runs after a save and reloads the list; the second only returns
            // focus to the search box.
            var lineControl = new MultiVoucherEditControl(DocumentType.Receipt, _databaseManager, _transactionEngine,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Receipts saved");
                    FocusListSearch();
                }, () => FocusListSearch());
            OpenEntryWindow("Multi Receipt Voucher", lineControl);
        }

        protected override void ExecuteEdit()
        {
            var selectedVoucher = GetSelectedItem<ReceiptVoucher>();
            if (selectedVoucher == null)
            {
                WpfMessageBox.Show("Please select a receipt voucher to edit.", "No Selection",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                return;
            }

            using (var context = _databaseManager.GetActiveYearContext())
            using (_databaseManager.GetMasterContext())
            {
                // Loaded again from the database with its allocations, because grid rows are
                // untracked and have no allocations included.
                var voucher = context.ReceiptVouchers
                    .Include(v => v.BillAllocations)
                    .FirstOrDefault(v => v.Id == selectedVoucher.Id);
                // The row no longer exists in the database, so the list is reloaded to drop it and
                // no message is shown.
                if (voucher == null)
                {
                    LoadListData();
                    return;
                }

                var lineControl = new MultiVoucherEditControl(DocumentType.Receipt, _databaseManager, _transactionEngine,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Receipt updated");
                        FocusListSearch();
                    }, () => FocusListSearch(),
                    false, voucher, null, voucher.DocumentSeriesId, voucher.SalesmanId)
                {
                    Tag = voucher
                };

                // Fills the control from the loaded voucher while the context is still open.
                lineControl.LoadReceiptForEdit(voucher);
                OpenEntryWindow($"Receipt - {voucher.VoucherNo}", lineControl);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selectedVoucher = GetSelectedItem<ReceiptVoucher>();
            // Unlike edit, an empty selection does nothing and shows no message.
            if (selectedVoucher == null) return;

            using var context = _databaseManager.GetActiveYearContext();
            // Checks only whether any allocation points at this receipt, to warn that deleting
            // will reverse those adjustments.
            var hasAllocations = await context.BillAllocations.AsNoTracking().AnyAsync(a => a.ReceiptVoucherId == selectedVoucher.Id);
            var message = hasAllocations
                ? $"Receipt '{selectedVoucher.VoucherNo}' has bill adjustments. Delete and reverse those adjustments?"
                : $"Delete receipt '{selectedVoucher.VoucherNo}'?";

            if (WpfMessageBox.Show(message, "Confirm Delete", WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Warning) != WpfMessageBoxResult.Yes) return;

            // The delete runs by Id in the engine; the context above only served the allocation
            // check.
            await _transactionEngine.DeleteReceiptVoucher(selectedVoucher.Id);
            LoadListData();
            UpdateListStatus("Receipt deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row)
        {
            // Other row types fall back to the base description.
            return row is ReceiptVoucher v ? v.VoucherNo : base.DescribeSelectedRow(row);
        }
        #endregion
    }
}
