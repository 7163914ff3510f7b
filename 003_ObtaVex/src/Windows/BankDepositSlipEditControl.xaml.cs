/*
 * Lists the received cheques that are still open in the active year's database, lets the user tick
 * some of them and choose our bank, and saves the ticked cheques as one deposit slip through
 * IChequeBankingEngine. The grid is bound to _rows, and a change to any row's tick recomputes the
 * running total. _bankId is set only by the F1/Enter lookup on the bank box. Save needs a bank and
 * at least one ticked cheque, and after a successful save the control closes its host.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class BankDepositSlipEditControl : UserControl
{
    private readonly IDatabaseManager _db;
    private readonly IChequeBankingEngine _engine;
    private readonly Action? _onSaved;
    private readonly Action? _onClose;
    private readonly ObservableCollection<DepositChequeRow> _rows = new();
    /// <summary>
    /// Zero means no bank has been chosen yet; Save_Click refuses while it is zero or less.
    /// </summary>
    private int _bankId;

    public BankDepositSlipEditControl(Action? onSaved = null, Action? onClose = null)
    {
        InitializeComponent();
        _db = App.Services.GetRequiredService<IDatabaseManager>();
        _engine = App.Services.GetRequiredService<IChequeBankingEngine>();
        _onSaved = onSaved;
        _onClose = onClose;
        SlipDatePicker.SelectedDate = DateTime.Today;
        ChequesGrid.ItemsSource = _rows;
        // RefreshOpenCheques clears _rows first, so a repeated Loaded event does not duplicate
        // rows.
        Loaded += (_, _) => RefreshOpenCheques();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshOpenCheques();

    private void RefreshOpenCheques()
    {
        // Clearing the rows also drops every tick, so a refresh resets the selection and the
        // total.
        _rows.Clear();
        using var master = _db.GetMasterContext();
        using var ctx = _db.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(ctx);

        var cheques = ctx.ChequeInstruments.AsNoTracking()
            .Where(c => c.Direction == ChequeDirection.Received && c.Status == ChequeStatus.Open)
            .OrderBy(c => c.ChequeDate)
            .ToList();

        // Party names live in the master database while cheques live in the year database, so the
        // names are fetched in one query by distinct id and joined in memory. A cheque whose party
        // is not found gets a null PartyName.
        var partyIds = cheques.Select(c => c.PartyId).Distinct().ToList();
        var parties = master.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.Name);

        foreach (var c in cheques)
        {
            var row = new DepositChequeRow
            {
                Id = c.Id,
                ChequeNo = c.ChequeNo,
                ChequeDate = c.ChequeDate,
                Amount = c.Amount,
                PartyName = parties.GetValueOrDefault(c.PartyId),
                IsSelected = false
            };
            // Each row gets its own handler, so ticking or unticking any row updates TotalText
            // straight away.
            row.PropertyChanged += (_, _) => UpdateTotal();
            _rows.Add(row);
        }

        UpdateTotal();
    }

    private void BankBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F1 && e.Key != Key.Enter)
            return;

        using var master = _db.GetMasterContext();
        // The current bank id is passed as the preselection only when one has been chosen;
        // otherwise null is passed.
        var party = PartyMasterHelp.PickCashBank(master, BankBox.Text, _bankId > 0 ? _bankId : null);
        if (party is null)
            return;

        _bankId = party.Id;
        BankBox.Text = $"{party.Code} - {party.Name}";
        // The key is marked handled only after a successful pick; a cancelled lookup leaves both
        // the text and _bankId unchanged.
        e.Handled = true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_bankId <= 0)
            {
                MessageBox.Show("Select our bank (F1).", "Deposit Slip", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var ids = _rows.Where(r => r.IsSelected).Select(r => r.Id).ToList();
            if (ids.Count == 0)
            {
                MessageBox.Show("Select at least one open cheque.", "Deposit Slip", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If the date picker is cleared, the slip is dated today.
            await _engine.SaveDepositSlipAsync(SlipDatePicker.SelectedDate ?? DateTime.Today, _bankId, ids,
                NarrationBox.Text);

            // CloseHost also invokes _onClose, so after a save both callbacks run, _onSaved first.
            _onSaved?.Invoke();
            CloseHost();
        }
        catch (Exception ex)
        {
            // Any failure, including one from the engine, is shown here and the control stays open
            // with its ticks intact.
            MessageBox.Show(ex.Message, "Deposit Slip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseHost();

    private void CloseHost()
    {
        _onClose?.Invoke();
        var window = Window.GetWindow(this);
        // When the control is hosted in the main window, only the callback runs; any other host
        // window is closed.
        if (window != null && window != Application.Current.MainWindow)
            window.Close();
    }

    private void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, Key.F10))
        {
            // Save_Click is async void, so e.Handled is set before the save has finished.
            Save_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            Close_Click(sender, e);
            e.Handled = true;
        }
    }

    private void UpdateTotal()
    {
        // Example: ticked amounts of 1500.00 and 250.50 give "Selected: 2  Total: 1,750.50" under
        // an en-US culture.
        var total = _rows.Where(r => r.IsSelected).Sum(r => r.Amount);
        TotalText.Text = $"Selected: {_rows.Count(r => r.IsSelected)}  Total: {total:N2}";
    }

    private sealed class DepositChequeRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int Id { get; set; }
        public string ChequeNo { get; set; } = "";
        public DateTime ChequeDate { get; set; }
        public string? PartyName { get; set; }
        public decimal Amount { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value raises no event, so UpdateTotal does not run again for a
                // no-op.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
