/*
 * Lists the active year's journal vouchers in a grid and opens new, edit and delete actions from
 * it. Loading opens the year and master contexts, upgrades the year schema, applies the list's
 * date and document-series filters, sorts newest first, adds remark alerts and binds the rows. New
 * and edit place a JournalVoucherEditControl in an entry window, with callbacks that reload the
 * list. Delete goes through the transaction engine and then reloads. The constructor also
 * registers a reload for when the active year changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class JournalVoucherWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced by a new collection on every load rather than updated in place.
        /// </summary>
        private ObservableCollection<JournalVoucher>? _vouchers;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// Also passed to the series filter as its key, so both features use the same name.
        /// </summary>
        protected override string ListStorageKey => "JournalVoucher";
        protected override string DataGridControlName => "JournalVouchersDataGridControl";
        protected override string EntityDisplayName => "Journal Voucher";
        protected override Type ListItemType => typeof(JournalVoucher);

        public JournalVoucherWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            // GetRequiredService throws if either service is not registered, so the window cannot
            // be built without them.
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            ReloadListWhenActiveYearChanges(_databaseManager);
            _ = ThemeService;
        }

        protected override Task LoadListDataAsync()
        {
            try
            {
                // Both contexts are disposed when the try block ends.
                using var yearContext = _databaseManager.GetActiveYearContext();
                using var masterContext = _databaseManager.GetMasterContext();
                // Runs before the query so the year database is upgraded before JournalVouchers is
                // read.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
                // The rows are read without tracking, then filtered by VoucherDate and
                // DocumentSeriesId. They are sorted by date descending, with ties broken by Id
                // descending: two vouchers on one date with Ids 7 and 9 list 9 first.
                var vouchers = TransactionListSeriesFilter.Apply(
                        ApplyListDateFilter(yearContext.JournalVouchers.AsNoTracking(), v => v.VoucherDate),
                        v => v.DocumentSeriesId,
                        ListStorageKey)
                    .OrderByDescending(v => v.VoucherDate)
                    .ThenByDescending(v => v.Id)
                    .ToList();
                // Needs both contexts, so it must stay inside the using scope.
                TransactionListDisplayHelper.EnrichJournalVoucherRemarkAlerts(vouchers, masterContext, yearContext);

                _vouchers = new ObservableCollection<JournalVoucher>(vouchers);
                BindGrid(_vouchers);
                UpdateListStatusWithDateFilter(_vouchers.Count, "journal voucher(s)");
            }
            catch (Exception ex)
            {
                // An error raised before binding leaves the previous grid contents in place.
                MessageBox.Show($"Error loading journals: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // All work above is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        protected override void ExecuteRefresh() => LoadListData();

        protected override void ExecuteNew()
        {
            // Passes null and false for a new voucher, where edit passes the loaded voucher and
            // true. The save callback reloads the list, sets the status and refocuses search.
            OpenEntryWindow("New Journal Voucher",
                new JournalVoucherEditControl(null, _databaseManager, _transactionEngine, false,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Journal saved");
                        FocusListSearch();
                    },
                    FocusListSearch));
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<JournalVoucher>();
            if (selected == null)
            {
                MessageBox.Show("Please select a journal voucher to view.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The list rows are untracked and loaded without Items, so the voucher is read again
            // with its lines. This context is disposed when the method returns.
            using var ctx = _databaseManager.GetActiveYearContext();
            var voucher = ctx.JournalVouchers.Include(v => v.Items)
                .FirstOrDefault(v => v.Id == selected.Id);
            // The voucher is gone from the database, so the list is refreshed instead.
            if (voucher == null)
            {
                LoadListData();
                return;
            }

            OpenEntryWindow($"Journal - {voucher.VoucherNo}",
                new JournalVoucherEditControl(voucher, _databaseManager, _transactionEngine, true,
                    LoadListData,
                    FocusListSearch));
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<JournalVoucher>();
            // With no selection, delete returns silently, unlike edit, which warns.
            if (selected == null)
            {
                return;
            }

            if (MessageBox.Show($"Delete journal '{selected.VoucherNo}'?", "Confirm Delete",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Awaited before reloading so the list no longer shows the deleted row. No catch is
            // present here, so a failure propagates out of this method.
            await _transactionEngine.DeleteJournalVoucher(selected.Id);
            LoadListData();
            UpdateListStatus("Journal deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row)
        {
            return row is JournalVoucher voucher
                ? voucher.VoucherNo
                : base.DescribeSelectedRow(row);
        }
    }
}
