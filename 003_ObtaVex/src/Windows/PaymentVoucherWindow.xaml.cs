/*
 * Shows the active financial year's payment vouchers in a filterable grid and opens entry windows
 * to create, edit, delete or cheque-print them. Loading reads the year and master contexts,
 * narrows the query by party or date range and by series, sorts it newest first, adds display
 * data, then binds the grid. New and edit both host a MultiVoucherEditControl whose save callback
 * reloads the list, and delete confirms with the user before calling the transaction engine. The
 * window keeps no context open; each method that reads data opens its own and disposes it before
 * returning.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class PaymentVoucherWindow : MasterListWindowBase
{
    /// <summary>
    /// This key names the stored list and also scopes the party and series filters used when
    /// loading.
    /// </summary>
    protected override string ListStorageKey => "PaymentVoucher";
    protected override string DataGridControlName => nameof(PaymentVouchersDataGridControl);

    protected override string EntityDisplayName => "Payment Voucher";
    protected override Type ListItemType => typeof(PaymentVoucher);

    private ObservableCollection<PaymentVoucher> _vouchers;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    /// <summary>
    /// EnsureChequePrintButton runs from both the constructor and Loaded, so this flag keeps the
    /// toolbar to a single Cheq Print button.
    /// </summary>
    private bool _chequePrintButtonAdded;

    public PaymentVoucherWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;

        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();

        ReloadListWhenActiveYearChanges(_databaseManager);

        _ = ThemeService;
        // MainToolbar can still be null at this point; the Loaded handler retries, and the flag
        // makes the second call do nothing once the button exists.
        EnsureChequePrintButton();
        Loaded += (_, __) => EnsureChequePrintButton();
    }

    private void EnsureChequePrintButton()
    {
        if (_chequePrintButtonAdded || MainToolbar is null)
            return;

        MainToolbar.AddCustomButton(
            "Cheq Print",
            (_, __) => PrintSelectedCheque(),
            "Print the selected cheque-mode payment on a bank leaf (same layout as Banking → Print Cheques)");
        _chequePrintButtonAdded = true;
    }

    /// <summary>Opens the cheque print window for the selected bank payment (not Cash mode).</summary>
    private void PrintSelectedCheque()
    {
        var selected = GetSelectedItem<PaymentVoucher>();
        if (selected is null)
        {
            MessageBox.Show("Select a payment voucher first.", "Cheq Print",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A payment counts as cash if either its mode is Cash or its account is flagged as
        // cash-mode, and either one blocks printing.
        if (selected.Mode == PaymentMode.Cash || selected.IsCashModeAccount)
        {
            MessageBox.Show("Cheq Print is only for bank payments, not Cash.", "Cheq Print",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            using var year = _databaseManager.GetActiveYearContext();
            using var master = _databaseManager.GetMasterContext();
            // Reads the voucher again, untracked, because the grid row may be stale or the voucher
            // may have been deleted since the list loaded.
            var voucher = year.PaymentVouchers.AsNoTracking().FirstOrDefault(v => v.Id == selected.Id);
            if (voucher is null)
            {
                MessageBox.Show("That payment is no longer in this financial year.", "Cheq Print",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Reloads so the grid drops the row that no longer exists.
                LoadListData();
                return;
            }

            // Copies the grid row's flag onto the freshly read voucher, so the resolver sees the
            // same value that passed the cash check above.
            voucher.IsCashModeAccount = selected.IsCashModeAccount;
            var chequeData = PaymentChequePrintHelper.ResolveForVoucher(year, master, voucher);
            ChequePrintWindow.ShowPrint(chequeData);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Cheq Print", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; on any error the user sees a message and
    /// the grid keeps its previous contents.
    /// </summary>
    protected override System.Threading.Tasks.Task LoadListDataAsync()
    {
        try
        {
            using var master = _databaseManager.GetMasterContext();
            using var year = _databaseManager.GetActiveYearContext();
            // The year database schema is brought up to date before any of its tables are queried.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            var (fromDate, toDate) = GetListDateRange();
            var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, master);
            // Both filters are composed onto the untracked query before ToList, so they run as
            // part of that one query.
            var vouchers = TransactionListSeriesFilter.Apply(
                    TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                        year.PaymentVouchers.AsNoTracking(),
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
            // Display enrichment needs both contexts, so it has to run before the using
            // declarations dispose them.
            TransactionListDisplayHelper.EnrichPaymentVouchers(vouchers, master, year);
            
            _vouchers = new ObservableCollection<PaymentVoucher>(vouchers);
            BindGrid(_vouchers);
            UpdateListStatusWithDateFilter(_vouchers.Count, "payment voucher(s)");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading payments: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return Task.CompletedTask;
    }

    protected override void ExecuteRefresh()
    {
        LoadListData();
    }

    protected override void ExecuteNew()
    {
        // The save callback reloads the list, reports the save and returns focus to search, while
        // closing without saving only refocuses.
        var entryControl = new MultiVoucherEditControl(
            DocumentType.Payment,
            _databaseManager,
            _transactionEngine,
            () =>
            {
                LoadListData();
                UpdateListStatus("Payments saved");
                FocusListSearch();
            },
            onCloseCallback: FocusListSearch);

        OpenEntryWindow("Multi Payment Voucher", entryControl);
    }

    protected override void ExecuteEdit()
    {
        var selected = GetSelectedItem<PaymentVoucher>();
        if (selected is null)
        {
            MessageBox.Show("Please select a payment voucher to edit.",
                "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        // Loaded tracked and with its bill allocations, because the context is disposed when this
        // method returns and the edit control gets this entity with allocations already filled in.
        var voucher = year.PaymentVouchers
            .Include(v => v.BillAllocations)
            .FirstOrDefault(v => v.Id == selected.Id);
        if (voucher is null)
        {
            // The voucher vanished since the list loaded, so the list is quietly refreshed instead
            // of opening an editor.
            LoadListData();
            return;
        }

        var entryControl = new MultiVoucherEditControl(
            DocumentType.Payment,
            _databaseManager,
            _transactionEngine,
            () =>
            {
                LoadListData();
                UpdateListStatus("Payment updated");
                FocusListSearch();
            },
            onCloseCallback: FocusListSearch,
            editPayment: voucher,
            seriesId: voucher.DocumentSeriesId,
            salesmanId: voucher.SalesmanId)
        {
            Tag = voucher
        };
        entryControl.LoadPaymentForEdit(voucher);
        OpenEntryWindow($"Payment - {voucher.VoucherNo}", entryControl);
    }

    protected override async Task ExecuteDeleteAsync()
    {
        var selected = GetSelectedItem<PaymentVoucher>();
        if (selected is null)
            return;

        // Disposed in the finally block, so the context is released on cancel, on success and when
        // the engine throws.
        var year = _databaseManager.GetActiveYearContext();
        try
        {
            // This check only picks the confirmation wording; reversing the adjustments is left to
            // the engine's delete.
            var hasBillAdjust = await year.BillAllocations.AsNoTracking()
                .AnyAsync(a => a.PaymentVoucherId == selected.Id);

            var message = hasBillAdjust
                ? $"Payment '{selected.VoucherNo}' has bill adjustments. Delete and reverse those adjustments?"
                : $"Delete payment '{selected.VoucherNo}'?";

            var confirm = MessageBox.Show(message, "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            // The list is refreshed and the status set only after the engine's delete completes
            // without throwing.
            await _transactionEngine.DeletePaymentVoucher(selected.Id);
            LoadListData();
            UpdateListStatus("Payment deleted");
            FocusListSearch();
        }
        finally
        {
            year?.Dispose();
        }
    }

    /// <summary>
    /// Payment rows are described by their voucher number; any other row falls back to the base
    /// description.
    /// </summary>
    protected override string DescribeSelectedRow(object row) =>
        row is PaymentVoucher voucher ? voucher.VoucherNo : base.DescribeSelectedRow(row);

}
