/*
 * Shows the bank deposit slips of the active year that fall within the list's date range, and
 * fills in each slip's bank name from the master database. It plugs into MasterListWindowBase
 * through the overrides below. New opens BankDepositSlipEditControl, Edit only shows a notice, and
 * Delete asks for confirmation, removes the slip through the engine and then reloads the list. The
 * list is also reloaded when the active year changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class BankDepositSlipWindow : MasterListWindowBase
    {
        private ObservableCollection<BankDepositSlip>? _items;
        private readonly IDatabaseManager _databaseManager;
        private readonly IChequeBankingEngine _engine;

        /// <summary>
        /// These keys tell the base class where to store list settings, which grid to use and what
        /// to call the rows.
        /// </summary>
        protected override string ListStorageKey => "BankDepositSlip";
        protected override string DataGridControlName => "BankDepositSlipDataGridControl";
        protected override string EntityDisplayName => "Bank Deposit Slip";
        protected override Type ListItemType => typeof(BankDepositSlip);

        public BankDepositSlipWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _engine = App.Services.GetRequiredService<IChequeBankingEngine>();
            ReloadListWhenActiveYearChanges(_databaseManager);
        }

        /// <summary>
        /// All the work is synchronous and the method returns a completed task. Errors are shown in
        /// a message box rather than passed on to the caller.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                using var master = _databaseManager.GetMasterContext();
                using var ctx = _databaseManager.GetActiveYearContext();
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(ctx);

                // Both ends of the range are inclusive.
                var (from, to) = GetListDateRange();
                // Newest slips come first, and Id breaks ties between slips with the same date.
                var data = ctx.BankDepositSlips.AsNoTracking()
                    .Where(s => s.SlipDate >= from && s.SlipDate <= to)
                    .OrderByDescending(s => s.SlipDate)
                    .ThenByDescending(s => s.Id)
                    .ToList();

                // Bank names come from the master database in one query; a slip whose bank is not
                // found gets a null OurBankName.
                var bankIds = data.Select(s => s.OurBankLedgerId).Distinct().ToList();
                var bankNames = master.Parties.AsNoTracking().Where(p => bankIds.Contains(p.Id))
                    .ToDictionary(p => p.Id, p => p.Name);
                foreach (var slip in data)
                    slip.OurBankName = bankNames.GetValueOrDefault(slip.OurBankLedgerId);

                _items = new ObservableCollection<BankDepositSlip>(data);
                BindGrid(_items);
                UpdateListStatusWithDateFilter(_items.Count, "deposit slip(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        protected override void ExecuteRefresh() => LoadListData();

        protected override void ExecuteNew()
        {
            // On save, the list is reloaded and the search box is focused, and the close callback
            // then focuses it again. Closing without saving only focuses the search box.
            OpenEntryWindow("New Bank Deposit Slip", new BankDepositSlipEditControl(() =>
            {
                LoadListData();
                FocusListSearch();
            }, FocusListSearch));
        }

        /// <summary>
        /// Saved slips cannot be edited; this handler only explains that to the user.
        /// </summary>
        protected override void ExecuteEdit()
        {
            MessageBox.Show(
                "Deposit slips are view/delete only after save. Create a new slip to deposit more cheques.",
                EntityDisplayName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var row = GetSelectedItem<BankDepositSlip>();
            if (row is null)
                return;

            if (MessageBox.Show(
                    $"Delete slip {row.SlipNo} and reverse receipts?",
                    "Confirm",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // The list is reloaded only after the engine call succeeds; a failure leaves the
                // list as it was.
                await _engine.DeleteDepositSlipAsync(row.Id);
                LoadListData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete Slip", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override string DescribeSelectedRow(object row)
        {
            // A slip is described by its SlipNo; any other row falls back to the base description.
            if (row is BankDepositSlip s)
                return s.SlipNo;
            return base.DescribeSelectedRow(row);
        }
    }
}
