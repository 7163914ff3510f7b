/*
 * Shows the purchase expense vouchers in the active-year context as a grid and carries out the
 * list window's new, edit, refresh and delete commands. Loading filters the vouchers by the base
 * date filter and the series filter, orders them and turns each into a flat display row, taking
 * party names from the master context. New and edit open an edit control whose save callback
 * reloads the list, sets a status line and returns focus to search. Delete awaits the accounting
 * engine's reversal of the voucher's entries before it removes the voucher and saves.
 */
using System;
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
    /// <summary>
    /// List of purchase expense vouchers of the active year; new and edit open
    /// PurchaseExpenseVoucherEditControl, delete reverses the postings first.
    /// </summary>
    public partial class PurchaseExpenseVoucherWindow : MasterListWindowBase
    {
        /// <summary>
        /// Rows bound to the grid; each load builds a new collection instead of changing the old
        /// one.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<PurchaseExpenseVoucherDisplay>? _vouchers;
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Key for the base class's stored list settings, also passed as the key to
        /// TransactionListSeriesFilter.Apply when loading.
        /// </summary>
        protected override string ListStorageKey => "PurchaseExpenseVoucher";
        protected override string DataGridControlName => nameof(PurchaseExpenseVouchersDataGridControl);
        protected override string EntityDisplayName => "Purchase Expense Voucher";
        protected override Type ListItemType => typeof(PurchaseExpenseVoucherDisplay);

        public PurchaseExpenseVoucherWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            // A change of active year reloads this list through the base class's hook.
            ReloadListWhenActiveYearChanges(_databaseManager);
            _ = ThemeService;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; any error goes to a message box instead
        /// of the caller, and an error before BindGrid leaves the grid showing its old rows.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                // Vouchers come from the active-year context and party names from the master
                // context; both contexts are disposed when the try block ends.
                using var masterCtx = _databaseManager.GetMasterContext();
                using var ctx = _databaseManager.GetActiveYearContext();
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(ctx);
                // The date filter on VoucherDate runs first, then the series filter on
                // DocumentSeriesId; the newest date comes first, and on one date the higher Id
                // comes first, so vouchers 7 and 9 of the same day list as 9 then 7.
                var vouchers = TransactionListSeriesFilter.Apply(
                        ApplyListDateFilter(ctx.PurchaseExpenseVouchers.AsNoTracking(), v => v.VoucherDate),
                        v => v.DocumentSeriesId,
                        ListStorageKey)
                    .OrderByDescending(v => v.VoucherDate)
                    .ThenByDescending(v => v.Id)
                    .ToList();
                // Every party is read once into an Id-to-name map, so each voucher's name is a
                // dictionary lookup rather than another query.
                var parties = masterCtx.Parties.AsNoTracking().ToDictionary(p => p.Id, p => p.Name);

                var displayItems = vouchers.Select(v => new PurchaseExpenseVoucherDisplay
                {
                    Id = v.Id,
                    VoucherNo = v.VoucherNo,
                    VoucherDate = v.VoucherDate,
                    PartyId = v.PartyId,
                    PartyName = parties.TryGetValue(v.PartyId, out var name) ? name : "Unknown",
                    Reference = v.Reference ?? string.Empty,
                    IsGSTApplicable = v.IsGSTApplicable,
                    IsRCM = v.IsRCM,
                    SubTotal = v.SubTotal,
                    TotalGSTAmount = v.TotalGSTAmount,
                    NetAmount = v.NetAmount,
                    Narration = v.Narration ?? string.Empty
                }).ToList();

                _vouchers = new System.Collections.ObjectModel.ObservableCollection<PurchaseExpenseVoucherDisplay>(displayItems);
                BindGrid(_vouchers);
                UpdateListStatusWithDateFilter(_vouchers.Count, "voucher(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading purchase expense vouchers: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // A null voucher opens the control for a new entry; the first callback runs after a
            // save, and the last one only returns focus to the search box.
            OpenEntryWindow("New Purchase Expense Voucher", new PurchaseExpenseVoucherEditControl(
                _databaseManager,
                null,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Voucher saved");
                    FocusListSearch();
                },
                FocusListSearch));
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<PurchaseExpenseVoucherDisplay>();
            if (selected == null)
            {
                MessageBox.Show("Please select a voucher to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The voucher is read again with its Items because the grid row carries only summary
            // fields; the context is disposed when this method returns, while the edit control
            // keeps the loaded voucher.
            using var ctx = _databaseManager.GetActiveYearContext();
            var voucher = ctx.PurchaseExpenseVouchers
                .Include(v => v.Items)
                .FirstOrDefault(v => v.Id == selected.Id);
            // The voucher is gone since the list was loaded, so the list is refreshed instead of
            // opening an editor.
            if (voucher == null)
            {
                LoadListData();
                return;
            }

            var editControl = new PurchaseExpenseVoucherEditControl(
                _databaseManager,
                voucher,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Voucher updated");
                    FocusListSearch();
                },
                FocusListSearch);

            OpenEntryWindow($"Edit - {voucher.VoucherNo}", editControl);
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<PurchaseExpenseVoucherDisplay>();
            // With no selection, delete returns silently, where edit shows a warning.
            if (selected == null)
                return;

            var result = MessageBox.Show(
                $"Delete purchase expense voucher '{selected.VoucherNo}'?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                using var ctx = _databaseManager.GetActiveYearContext();
                var voucher = ctx.PurchaseExpenseVouchers
                    .Include(v => v.Items)
                    .FirstOrDefault(v => v.Id == selected.Id);
                // If the voucher no longer exists nothing is removed, yet the list still reloads
                // and the status says Voucher deleted.
                if (voucher != null)
                {
                    // The reversal is awaited before Remove and SaveChanges, so if it throws, the
                    // catch shows the error and the voucher is not deleted.
                    await App.Services
                        .GetRequiredService<IAccountingEngine>()
                        .ReversePurchaseExpenseVoucherEntriesAsync(voucher);
                    ctx.PurchaseExpenseVouchers.Remove(voucher);
                    await ctx.SaveChangesAsync();
                }
                LoadListData();
                UpdateListStatus("Voucher deleted");
                FocusListSearch();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gives the base class a caption for the selected row, such as PE-12 - Supplier A; rows of
        /// other types use the base text.
        /// </summary>
        protected override string DescribeSelectedRow(object row)
        {
            return row is PurchaseExpenseVoucherDisplay selected
                ? $"{selected.VoucherNo} - {selected.PartyName}"
                : base.DescribeSelectedRow(row);
        }
    }

    /// <summary>Flat grid row built from a voucher and its party name.</summary>
    public class PurchaseExpenseVoucherDisplay
    {
        public int Id { get; set; }
        public string VoucherNo { get; set; } = string.Empty;
        public DateTime VoucherDate { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public bool IsGSTApplicable { get; set; }
        public bool IsRCM { get; set; }
        /// <summary>
        /// The three amounts are copied as stored on the voucher; nothing here recomputes them.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal TotalGSTAmount { get; set; }
        public decimal NetAmount { get; set; }
        public string Narration { get; set; } = string.Empty;
    }
}
