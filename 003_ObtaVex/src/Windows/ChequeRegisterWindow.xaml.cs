/*
 * Lists cheque instruments from the active financial-year database and fills in party, bank and
 * division names from the master database. Each toolbar action passes the selected cheque's id to
 * the cheque banking engine and then reloads the list. A due/ready toggle swaps the date-range
 * filter for a cross-year view of open cheques. New and edit open an entry control, and print
 * opens either one cheque or a rotated queue of a supplier's security leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class ChequeRegisterWindow : MasterListWindowBase
{
    /// <summary>
    /// The list is replaced on every successful load, and Print reads it to find sibling security
    /// leaves, so only rows currently loaded can be queued.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<ChequeInstrument> _items = null!;
    private readonly IDatabaseManager _databaseManager;
    private readonly IChequeBankingEngine _engine;
    private bool _dueOnly;                        // false = current financial-year filter; true = cross-year due/ready view
    private System.Windows.Controls.Button? _dueFilterButton;

    protected override string ListStorageKey      => "ChequeRegister";
    protected override string DataGridControlName => "ChequeRegisterDataGridControl";
    protected override string EntityDisplayName   => "Cheque";
    protected override Type   ListItemType        => typeof(ChequeInstrument);

    public ChequeRegisterWindow()
    {
        InitializeComponent();
        FormName = "Cheque Register";

        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _engine = App.Services.GetRequiredService<IChequeBankingEngine>();
        // Switching the active financial year re-runs the load, because the cheque rows come from
        // the active-year database.
        ReloadListWhenActiveYearChanges(_databaseManager);

        // The reference is kept so Due_Click can swap the caption between "Due / Ready" and "All
        // dates".
        _dueFilterButton = MainToolbar.AddCustomButton("Due / Ready", Due_Click, "Open received/issued cheques whose cheque or maturity date has arrived (all financial years)");
        MainToolbar.AddCustomButton("Present",   Present_Click, "Present issued advance (post payment)");
        MainToolbar.AddCustomButton("Clear",     Clear_Click,   "Mark cleared");
        MainToolbar.AddCustomButton("Bounce",    Bounce_Click,  "Bounce & reverse voucher");
        MainToolbar.AddCustomButton("Cancel",            Cancel_Click,  "Cancel open cheque");
        MainToolbar.AddCustomButton("Security cheques",       BlankGiven_Click, "Record several blank leaves handed to one supplier, then print them one by one");
        MainToolbar.AddCustomButton("Print",             Print_Click,   "Print the selected cheque. Security leaves for the same supplier print one by one");
    }

    protected override Task LoadListDataAsync()
    {
        // The load runs synchronously and returns a completed task. On any exception the message
        // is shown, and the previous list and binding stay as they were.
        try
        {
            using var master = _databaseManager.GetMasterContext();
            using var year = _databaseManager.GetActiveYearContext();
            // The year database schema is upgraded before ChequeInstruments is queried.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            var (from, to) = GetListDateRange();
            // Comparing against tomorrow's midnight includes anything dated today at any time of
            // day. The maturity date takes precedence when set, so a cheque dated last month but
            // maturing next week is left out.
            var tomorrow = DateTime.Today.AddDays(1);
            var q = year.ChequeInstruments.AsNoTracking();
            // Due/Ready is an action view, not a history view: the operator needs to see
            // received/issued cheques whose cheque or maturity date has arrived, even when
            // that date belongs to another financial year.  Outside that view the normal
            // financial-year/date range remains in force.
            q = _dueOnly
                ? q.Where(c => c.Status == ChequeStatus.Open
                            && c.Purpose != ChequePurpose.BlankSecurity
                            && (c.MaturityDate ?? c.ChequeDate) < tomorrow)
                : q.Where(c => c.ChequeDate >= from && c.ChequeDate <= to);
            var rows = q.OrderByDescending(c => c.ChequeDate).ThenByDescending(c => c.Id).ToList();
            // Our-bank ledger ids are looked up in the same Parties table as the party ids, so
            // both kinds of name come from one query.
            var partyIds = rows.Select(c => c.PartyId).Concat(rows.Where(c => c.OurBankLedgerId.HasValue).Select(c => c.OurBankLedgerId!.Value)).Distinct().ToList();
            var names = master.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id)).ToDictionary(p => p.Id, p => p.Name);
            // Only division ids greater than zero are looked up. Rows with null, zero or negative
            // ids keep no division name.
            var divisionIds = rows.Where(c => c.CompanyDivisionId is > 0)
                                  .Select(c => c.CompanyDivisionId!.Value)
                                  .Distinct().ToList();
            var divisionNames = master.CompanyDivisions.AsNoTracking()
                                     .Where(d => divisionIds.Contains(d.Id))
                                     .ToDictionary(d => d.Id, d => d.Name);
            foreach (var row in rows)
            {
                row.PartyName = names.GetValueOrDefault(row.PartyId);
                // A party named X in division Y is shown as "X · Y". A blank party name stays
                // blank, but the division name is still set.
                if (row.CompanyDivisionId is { } cdId && divisionNames.TryGetValue(cdId, out var divName))
                {
                    row.CompanyDivisionName = divName;
                    if (!string.IsNullOrWhiteSpace(row.PartyName))
                        row.PartyName = $"{row.PartyName} · {divName}";
                }
                if (row.OurBankLedgerId is { } ourBankId) row.OurBankName = names.GetValueOrDefault(ourBankId);
            }
            _items = new System.Collections.ObjectModel.ObservableCollection<ChequeInstrument>(rows);
            BindGrid(_items);
            if (_dueOnly) UpdateListStatus($"{_items.Count} open cheque(s) due or ready across all financial years · use All dates to restore.");
            else UpdateListStatusWithDateFilter(_items.Count, "cheque(s)");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading cheques: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return Task.CompletedTask;
    }
    protected override void ExecuteRefresh() => LoadListData();

    private void Due_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips between the two filters, and the reload below applies the new query at
        // once.
        _dueOnly = !_dueOnly;
        if (_dueFilterButton != null) _dueFilterButton.Content = _dueOnly ? "All dates" : "Due / Ready";
        LoadListData();
    }

    // ==================== CRUD ====================
    protected override void ExecuteNew()
    {
        // One button, three kinds of record: ask which before opening anything.
        var choice = AskNewCheque();
        // Closing the dialog without choosing also returns Cancel, because that is the starting
        // value in AskNewCheque.
        if (choice == NewChequeChoice.Cancel) return;          // user backed out

        if (choice == NewChequeChoice.Security)
        {
            // The security path reuses the toolbar handler, so both routes open the same
            // blank-leaves entry control.
            BlankGiven_Click(this, new RoutedEventArgs());
            return;
        }

        var dir = choice == NewChequeChoice.Received ? ChequeDirection.Received : ChequeDirection.Issued;
        OpenEntryWindow(
            dir == ChequeDirection.Received ? "Cheques Received (PDC)" : "Cheques Given (PDC)",
            new AdvanceChequeEditControl(dir, null, () => { LoadListData(); FocusListSearch(); }, FocusListSearch));
    }

    /// <summary>Tiny modal presenting the cheque choices.</summary>
    private static NewChequeChoice AskNewCheque()
    {
        // Cancel is returned unless a button click changes it before the dialog closes.
        var choice = NewChequeChoice.Cancel;
        var win = new Window { Title = "New cheque", Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow,
            ResizeMode = ResizeMode.NoResize };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "What are you recording?",
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        void Add(string text, NewChequeChoice value)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6),
            };
            button.Click += (_, _) =>
            {
                choice = value;
                // Setting DialogResult closes the modal, which lets ShowDialog return with the
                // chosen value.
                win.DialogResult = true;
            };
            panel.Children.Add(button);
        }
        Add("Cheque received from a customer (PDC)", NewChequeChoice.Received);
        Add("Cheque given to a supplier (PDC)",      NewChequeChoice.Given);
        Add("Security cheques — several blank leaves to one supplier", NewChequeChoice.Security);
        win.Content = panel;
        win.ShowDialog();
        return choice;
    }

    // Only an unposted Open cheque is editable; it is reloaded from the active year before editing.
    protected override void ExecuteEdit()
    {
        var row = GetSelectedItem<ChequeInstrument>();
        if (row == null) { MessageBox.Show("Select a cheque.", "Cheque Register", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (row.Status != ChequeStatus.Open || row.LinkedVoucherId is not null)
        {
            MessageBox.Show("Only an unposted Open cheque can be edited.", "Cheque Register", MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        using var year = _databaseManager.GetActiveYearContext();
        // A missing row means it was removed since the list was loaded, so the list is refreshed
        // instead of opening an editor.
        var row2 = year.ChequeInstruments.FirstOrDefault(c => c.Id == row.Id);
        if (row2 == null) { LoadListData(); return; }
        var editor = new AdvanceChequeEditControl(row2.Direction, row2, () => { LoadListData(); FocusListSearch(); }, FocusListSearch);
        OpenEntryWindow(
            row2.Purpose == ChequePurpose.BlankSecurity ? "Security Cheques to Supplier"
            : row2.Direction == ChequeDirection.Received ? "Cheques Received (PDC)"
            : "Cheques Given (PDC)", editor);
    }
    /// <summary>
    /// Deletion is refused outright and nothing is touched, because cheques are retired through
    /// Cancel or Bounce.
    /// </summary>
    protected override Task ExecuteDeleteAsync() { MessageBox.Show("Use Cancel or Bounce instead of Delete.", "Cheque Register", MessageBoxButton.OK, MessageBoxImage.Information); return Task.CompletedTask; }

    private async void Present_Click(object sender, RoutedEventArgs e)
    {
        var row = GetSelectedItem<ChequeInstrument>(); if (row == null) return;
        // The list is reloaded only when the engine call succeeds. Failures are shown as a
        // warning, and the grid is left unchanged.
        try { await _engine.PresentIssuedAsync(row.Id, null); LoadListData(); UpdateListStatus("Cheque presented"); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Present Cheque", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        var row = GetSelectedItem<ChequeInstrument>(); if (row == null) return;
        try { await _engine.ClearAsync(row.Id, null); LoadListData(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Clear Cheque", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private async void Bounce_Click(object sender, RoutedEventArgs e)
    {
        var row = GetSelectedItem<ChequeInstrument>(); if (row == null) return;
        // Bounce alone asks for confirmation, since the message says it also reverses the linked
        // voucher.
        if (MessageBox.Show($"Bounce cheque {row.ChequeNo} and reverse linked voucher?", "Bounce", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await _engine.BounceAsync(row.Id, "Bounced"); LoadListData(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Bounce Cheque", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        var row = GetSelectedItem<ChequeInstrument>(); if (row == null) return;
        try { await _engine.CancelAsync(row.Id, null); LoadListData(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Cancel Cheque", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var c = GetSelectedItem<ChequeInstrument>();
        // With nothing selected the print window still opens, with no cheque.
        if (c == null) { ChequePrintWindow.ShowPrint(null); return; }

        if (c.Purpose == ChequePurpose.BlankSecurity && _items is not null)
        {
            // Security leaves are not one payment to one beneficiary.  They are a set of
            // signed blank cheques handed to a supplier that will later be completed one by
            // one, so the whole open set for that supplier is queued, starting at the
            // selected leaf.
            var siblings = _items
                .Where(x => x.Purpose == ChequePurpose.BlankSecurity
                            && x.PartyId == c.PartyId
                            && x.CompanyDivisionId == c.CompanyDivisionId
                            && x.Status == ChequeStatus.Open)
                .OrderBy(x => x.ChequeNo, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // For leaves 101, 102, 103, 104 with 103 selected, start is 2 and the queue becomes
            // 103, 104, 101, 102. A selected leaf that is not Open gives -1, so the set stays in
            // sorted order.
            var start = siblings.FindIndex(x => x.Id == c.Id);
            if (start > 0)
                siblings = siblings.Skip(start).Concat(siblings.Take(start)).ToList();
            // The selected leaf is used alone only when no open sibling was found.
            ChequePrintWindow.ShowQueue(siblings.Count > 0 ? siblings : new List<ChequeInstrument> { c },
                                         blank: true);
        }
        else
        {
            ChequePrintWindow.ShowPrint(c);
        }
    }

    /// <summary>Record a number of blank cheques handed over as supplier security.</summary>
    private void BlankGiven_Click(object sender, RoutedEventArgs e)
    {
        OpenEntryWindow("Security Cheques to Supplier",
            new AdvanceChequeEditControl(ChequeDirection.Issued, null, () => { LoadListData(); FocusListSearch(); }, FocusListSearch, blankGiven: true));
    }

    /// <summary>
    /// Rows are described by their cheque number. Other row types fall back to the base
    /// description.
    /// </summary>
    protected override string? DescribeSelectedRow(object? row) => row is ChequeInstrument c ? c.ChequeNo : base.DescribeSelectedRow(row);
    /// <summary>
    /// Cancel is the first member and so the default value of the enum.
    /// </summary>
    private enum NewChequeChoice { Cancel, Received, Given, Security }
}
