/*
 * Registers cheque books against a bank ledger, lists them with their usage, and opens or closes
 * them. The bank is picked with Enter or F1 and its id is kept in _bankId. Any typing in the bank
 * box clears that id, while _settingBankText shields the picker's own text write. Refresh asks the
 * banking engine for availability, looks up bank names in the master context and binds display
 * rows. Add and toggle call the engine, then refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows;

public partial class ChequeBookWindow : Window
{
    /// <summary>
    /// These services are resolved from App.Services during field initialisation, so the provider
    /// must exist before this window is constructed.
    /// </summary>
    private readonly IChequeBankingEngine _engine = App.Services.GetRequiredService<IChequeBankingEngine>();
    private readonly IDatabaseManager _db = App.Services.GetRequiredService<IDatabaseManager>();
    /// <summary>
    /// Zero means no bank is chosen, and Add refuses to run while it is zero or less.
    /// </summary>
    private int _bankId;

    public ChequeBookWindow()
    {
        InitializeComponent();
        AddButton.IsEnabled = UserAuthorization.CanCreateTransactions;
        ToggleButton.IsEnabled = UserAuthorization.CanEditTransactions;
        WorkspaceRoot.Loaded += async (_, _) => await RefreshAsync();
    }

    private void BankBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter and not Key.F1)
        {
            return;
        }

        using var master = _db.GetMasterContext();
        // The current id is passed as a hint only when a bank is already chosen; otherwise null is
        // passed.
        var picked = PartyMasterHelp.PickCashBank(master, BankBox.Text, _bankId > 0 ? _bankId : null);
        if (picked is null)
        {
            return;
        }
        _bankId = picked.Id;
        // Raising the flag around the assignment stops BankBox_TextChanged from resetting the id
        // just picked.
        _settingBankText = true;
        BankBox.Text = $"{picked.Code} - {picked.Name}";
        _settingBankText = false;
        // The key is marked handled only after a successful pick, so a cancelled picker leaves it
        // unhandled.
        e.Handled = true;
    }

    private void BankBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_settingBankText)
        {
            _bankId = 0;
        }
    }

    private bool _settingBankText;

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            var availability = await _engine.ListChequeBookAvailabilityAsync();
            // Distinct ids let a single query fetch every bank name; a ledger with no party row is
            // shown as "Bank #id".
            var ids = availability.Select(b => b.Book.OurBankLedgerId).Distinct().ToArray();
            using var master = _db.GetMasterContext();
            var names = await master.Parties.AsNoTracking().Where(p => ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);
            BooksGrid.ItemsSource = availability.Select(a => new Row(
                a.Book,
                names.GetValueOrDefault(a.Book.OurBankLedgerId, $"Bank #{a.Book.OurBankLedgerId}"),
                a.UsedLeaves,
                a.NextLeaf)).ToList();
            StatusText.Text = $"{availability.Count} cheque book(s) · Used leaves include all financial years and cancelled instruments.";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The trimmed widths must match, so "0001" to "0050" passes with width 4, but "1" to
            // "0050" is rejected.
            if (_bankId <= 0 || !long.TryParse(FirstBox.Text, out var first) || !long.TryParse(LastBox.Text, out var last) ||
                FirstBox.Text.Trim().Length != LastBox.Text.Trim().Length)
            {
                throw new InvalidOperationException("Choose a bank and enter first/last leaf numbers of the same width.");
            }
            // The button is disabled during the engine call to block a second submit, and finally
            // re-enables it.
            AddButton.IsEnabled = false;
            await _engine.CreateChequeBookAsync(_bankId, PrefixBox.Text ?? "", first, last, FirstBox.Text.Trim().Length, RemarkBox.Text);
            await RefreshAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Cheque Book", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { AddButton.IsEnabled = true; }
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (BooksGrid.SelectedItem is not Row row)
        {
            return;
        }
        try
        {
            await _engine.SetChequeBookClosedAsync(row.Book.Id, !row.Book.IsClosed);
            await RefreshAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Cheque Book", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Leaves are zero-padded to NumberWidth, so prefix "CHQ", number 7 and width 6 give
    /// "CHQ000007". LeafCount is inclusive, so 1 to 50 gives 50. A closed book shows "Closed"
    /// before the exhausted check applies.
    /// </summary>
    private sealed record Row(ChequeBook Book, string BankName, int UsedLeaves, string? NextLeaf)
    {
        public string FirstLeaf => $"{Book.Prefix}{Book.FirstNumber.ToString($"D{Book.NumberWidth}", System.Globalization.CultureInfo.InvariantCulture)}";
        public string LastLeaf => $"{Book.Prefix}{Book.LastNumber.ToString($"D{Book.NumberWidth}", System.Globalization.CultureInfo.InvariantCulture)}";
        public string Prefix => Book.Prefix;
        public long LeafCount => Book.LastNumber - Book.FirstNumber + 1;
        public string State => Book.IsClosed ? "Closed" : NextLeaf is null ? "Exhausted" : "Open";
        public string Remark => Book.Remark;
    }
}
