/*
 * Lets the user pick account heads or single accounts, set a rate per account for interest,
 * depreciation or net-profit share, preview the amounts over a date range and post the journals.
 * The constructor starts loading the group and account catalog, and every head or account
 * selection then filters that catalog into the grid rows. Each rate edit is saved through the
 * service and copied into the cached catalog entry. Calculate and Post both save every shown rate
 * before asking the service for previews, and Post also posts them. The Mode string chosen in the
 * combo decides which rate is shown, which figure is saved and which service call runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Views.Reports;

namespace ObtaVex.Windows;

public partial class AccountAdjustmentWindow : Window
{
    /// <summary>
    /// Used only to widen the selected heads to their descendant groups.
    /// </summary>
    private List<GroupChoice> _groups = new();
    /// <summary>
    /// Catalog cache. It stays empty until LoadCatalogAsync finishes, and ShowPossibleRows does
    /// nothing while it is empty.
    /// </summary>
    private List<AccountChoice> _accounts = new();
    /// <summary>
    /// The grid's items source. Each filter change replaces the list, so calculated amounts are
    /// dropped when the selection changes.
    /// </summary>
    private List<ResultRow> _rows = new();
    /// <summary>
    /// Last interest previews from Calculate or Post. A mode change clears them.
    /// </summary>
    private List<AdjustmentPreview> _interest = new();
    private List<AdjustmentPreview> _depreciation = new();
    private readonly AccountAdjustmentService _service;
    private readonly IDatabaseManager _database;
    /// <summary>
    /// Last profit calculation. It is null until Calculate or Post runs in Net profit mode, and a
    /// mode change resets it.
    /// </summary>
    private ProfitPreview? _profit;
    /// <summary>
    /// Set only after the pickers are configured, so Mode_Changed ignores any selection change
    /// raised before then.
    /// </summary>
    private bool _ready;

    public AccountAdjustmentWindow()
    {
        InitializeComponent();
        _database = App.Services.GetRequiredService<IDatabaseManager>();
        _service = new AccountAdjustmentService(_database, App.Services.GetRequiredService<ITransactionEngine>());
        // With no financial-year scope, both dates default to today. Otherwise From is the start
        // of the scope's default range and To is the financial-year end, not the range end.
        var scope = FinancialYearReportScope.TryResolve();
        if (scope is null)
        {
            FromDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            ToDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
        }
        else
        {
            var range = scope.GetDefaultDateRange();
            FromDateText.Text = DateEntryService.ToDisplayString(range.FromDate);
            ToDateText.Text = DateEntryService.ToDisplayString(scope.FyEndDate);
        }
        var theme = new ThemeService();
        // LoadHeads and LoadAccountsForHelp are passed in as the pickers' item loaders.
        HeadPick.Configure("Head", "Select Account Head", MasterSelectionService.GetLedgerAccountGroupColumns(), theme, LoadHeads, "AccountAdjustment_Head");
        HeadPick.EmptyDisplayText = "(select a head)";
        AccountPick.Configure("Account", "Select Account", MasterSelectionService.GetPartyColumns(), theme, LoadAccountsForHelp, "AccountAdjustment_Account");
        AccountPick.EmptyDisplayText = "(or pick accounts)";
        // A change in either picker rebuilds the rows.
        HeadPick.SelectionChanged += (_, _) => ShowPossibleRows();
        AccountPick.SelectionChanged += (_, _) => ShowPossibleRows();
        _ready = true;
        // Not awaited. Its exceptions are caught inside and shown in StatusText.
        _ = LoadCatalogAsync();
    }

    private async System.Threading.Tasks.Task LoadCatalogAsync()
    {
        try
        {
            var (groups, accounts) = await _service.LoadCatalogAsync();
            _groups = [.. groups];
            _accounts = [.. accounts];
            ShowPossibleRows();
        }
        catch (Exception ex) { StatusText.Text = ex.InnerException?.Message ?? ex.Message; }
    }

    /// <summary>
    /// Opens a master connection for each call and disposes it on return.
    /// </summary>
    private IReadOnlyList<object> LoadHeads()
    {
        using var master = ReportFilterPickerService.OpenMaster(_database);
        return ReportFilterPickerService.LoadAccountGroups(master);
    }

    /// <summary>
    /// Limits the account picker to parties whose group is among the selected heads, including
    /// descendant groups. All parties are returned when no head is chosen or the catalog has not
    /// loaded yet.
    /// </summary>
    private IReadOnlyList<object> LoadAccountsForHelp()
    {
        using var master = ReportFilterPickerService.OpenMaster(_database);
        var parties = ReportFilterPickerService.LoadParties(master);
        var heads = SelectedHeadIds();
        if (heads is null || _accounts.Count == 0)
        {
            return parties;
        }

        // An account with no GroupId never matches a head filter.
        var allowed = _accounts
            .Where(account => account.GroupId is { } id && heads.Contains(id))
            .Select(account => account.PartyId)
            .ToHashSet();
        // Items that are not Party objects are dropped from the filtered list.
        return [.. parties.Where(item => item is Models.Party party && allowed.Contains(party.Id))];
    }

    /// <summary>
    /// Every mode check compares against these exact combo item strings. With no selection, or
    /// content that is not a string, the mode is Interest.
    /// </summary>
    private string Mode => (ModeCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "Interest";

    private void Mode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        // The same column holds the interest or depreciation rate, or the profit share.
        RateColumn.Header = Mode == "Net profit" ? "Share %" : "Rate %";
        // Switching mode discards every earlier preview, and the rows are rebuilt to show the new
        // mode's stored figure.
        _interest.Clear();
        _depreciation.Clear();
        _profit = null;
        ShowPossibleRows();
    }

    private void ShowPossibleRows()
    {
        if (_accounts.Count == 0)
        {
            return;
        }
        var parties = AccountPick.SelectedIds;
        var heads = SelectedHeadIds();
        // With neither accounts nor heads chosen, the grid is emptied instead of listing every
        // account.
        if (parties.Count == 0 && heads is null)
        {
            _rows = [];
            ResultGrid.ItemsSource = _rows;
            TotalText.Text = string.Empty;
            StatusText.Text = "Select an account head, or pick accounts with F1. Those accounts appear in the list.";
            return;
        }
        IEnumerable<AccountChoice> accounts = _accounts;
        // When both filters are set, an account must pass both. Example: picked parties {7, 9} and
        // head {3} keep only those of 7 and 9 whose group is 3 or a descendant of 3.
        if (parties.Count > 0)
        {
            accounts = accounts.Where(account => parties.Contains(account.PartyId));
        }
        if (heads is not null)
        {
            accounts = accounts.Where(account => account.GroupId is { } id && heads.Contains(id));
        }
        // Rows are sorted by account name. Rate takes the stored figure for the current mode.
        _rows = accounts.OrderBy(account => account.Name).Select(account => new ResultRow
        {
            PartyId = account.PartyId,
            Account = account.Name,
            Rate = Mode switch
            {
                "Depreciation" => account.DepreciationRate,
                "Net profit" => account.CapitalSharePercent,
                _ => account.InterestRate
            }
        }).ToList();
        // A single account with a zero share defaults to 100%, so it can pass the 100% check. This
        // is not saved until Calculate, Post or a cell edit.
        if (Mode == "Net profit" && _rows.Count == 1 && _rows[0].Rate == 0M)
        {
            _rows[0].Rate = 100M;
        }
        ResultGrid.ItemsSource = _rows;
        ShowTotals(false);
        RefreshShareStatus();
    }

    /// <summary>
    /// Returns null when no head is picked. Otherwise it returns the picked ids plus all their
    /// descendant groups, repeating passes over _groups until a pass adds nothing. Example: picking
    /// 1 with groups 2 (parent 1) and 3 (parent 2) adds 2, then 3, in the same or the next pass.
    /// Add returning false for ids already present stops the loop on cycles.
    /// </summary>
    private HashSet<int>? SelectedHeadIds()
    {
        if (HeadPick.SelectedIds.Count == 0)
        {
            return null;
        }
        var result = HeadPick.SelectedIds.ToHashSet();
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var group in _groups)
            {
                if (group.ParentGroupId is { } parent && result.Contains(parent) && result.Add(group.Id))
                {
                    changed = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The typed text is parsed here by hand, and the rate is saved at once for that one account.
    /// </summary>
    private async void ResultGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not ResultRow row)
        {
            return;
        }
        if (e.EditingElement is TextBox editor)
        {
            // A trailing '%' is stripped and the current culture is tried before invariant, so
            // "12.5%" gives 12.5. If neither parse succeeds, Rate keeps its old value and that
            // value is saved.
            var text = editor.Text.Trim().TrimEnd('%');
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var typed) ||
                decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out typed))
            {
                row.Rate = typed;
            }
        }
        // Net profit mode saves under the figure name "Share".
        var figure = Mode == "Depreciation" ? "Depreciation" : Mode == "Net profit" ? "Share" : "Interest";
        try
        {
            await _service.SaveAccountFigureAsync(row.PartyId, figure, row.Rate);
            // Copying the saved rate into the cached catalog keeps it when the rows are rebuilt
            // later.
            var account = _accounts.FirstOrDefault(item => item.PartyId == row.PartyId);
            if (account is not null)
            {
                if (figure == "Interest")
                {
                    account.InterestRate = row.Rate;
                }
                else if (figure == "Depreciation")
                {
                    account.DepreciationRate = row.Rate;
                }
                else
                {
                    account.CapitalSharePercent = row.Rate;
                }
            }
            RefreshShareStatus();
            ShowTotals(false);
        }
        catch (Exception ex) { StatusText.Text = ex.InnerException?.Message ?? ex.Message; }
    }

    /// <summary>
    /// In Net profit mode it checks that the shares add up to 100 within 0.01, the same tolerance
    /// Post uses. Example: 60 + 39.995 = 99.995 passes.
    /// </summary>
    private void RefreshShareStatus()
    {
        if (_rows.Count == 0)
        {
            StatusText.Text = "Select an account head, or pick accounts with F1. Those accounts appear in the list.";
            return;
        }
        if (Mode != "Net profit")
        {
            StatusText.Text = $"{_rows.Count} accounts. Change a rate if you need to, then Calculate.";
            return;
        }
        var total = _rows.Sum(row => row.Rate);
        StatusText.Text = Math.Abs(total - 100M) <= 0.01M
            ? $"Profit shares add up to {total:0.##}%. Calculate, then post. One capital account starts at 100%."
            : $"Profit shares add up to {total:0.##}%. Change them until they add up to 100%.";
    }

    /// <summary>
    /// Before calculation it shows the count, plus the share total in Net profit mode. After
    /// calculation it adds amount totals, and Interest mode also splits debit and credit.
    /// </summary>
    private void ShowTotals(bool calculated)
    {
        if (_rows.Count == 0)
        {
            TotalText.Text = string.Empty;
            return;
        }
        var total = _rows.Sum(row => row.Rate);
        if (!calculated)
        {
            TotalText.Text = Mode == "Net profit"
                ? $"{_rows.Count} accounts    Share total {total:0.##}%"
                : $"{_rows.Count} accounts";
            return;
        }
        var amount = _rows.Sum(row => row.Amount);
        var debit = _rows.Sum(row => row.OnDebit);
        var credit = _rows.Sum(row => row.OnCredit);
        TotalText.Text = Mode switch
        {
            "Net profit" => $"{_rows.Count} accounts    Share total {total:0.##}%    Amount total ₹ {amount:N2}",
            "Depreciation" => $"{_rows.Count} accounts    Depreciation total ₹ {amount:N2}",
            _ => $"{_rows.Count} accounts    On debit ₹ {debit:N2}    On credit ₹ {credit:N2}    Amount total ₹ {amount:N2}"
        };
    }

    private async void Calculate_Click(object sender, RoutedEventArgs e)
    {
        // Committing the edit first runs CellEditEnding for a rate that is still being typed.
        ResultGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!TryDates(out var from, out var to))
        {
            return;
        }
        try
        {
            if (_rows.Count == 0)
            {
                StatusText.Text = "Select an account head, or pick accounts with F1.";
                return;
            }
            StatusText.Text = "Calculating…";
            // Saving first means the service calculates from the rates shown in the grid.
            await SaveShownRatesAsync();
            var ids = _rows.Select(row => row.PartyId).ToList();
            if (Mode == "Interest")
            {
                var previews = await _service.CalculateInterestAsync(from, to, ids);
                _interest = [.. previews];
                ApplyAmounts(_interest);
                StatusText.Text = "Charge debits the account. Pay credits the account.";
            }
            else if (Mode == "Depreciation")
            {
                var previews = await _service.CalculateDepreciationAsync(from, to, ids);
                _depreciation = [.. previews];
                ApplyAmounts(_depreciation);
                StatusText.Text = "Opening value takes the full rate. An asset held under 180 days takes half.";
            }
            else
            {
                _profit = await _service.CalculateProfitAsync(from, to, ids);
                // Profit lines are keyed by PartyId, and a row with no line gets a zero amount.
                var amounts = _profit.Lines.ToDictionary(line => line.PartyId);
                foreach (var row in _rows)
                {
                    row.Amount = amounts.TryGetValue(row.PartyId, out var line) ? line.Amount : 0M;
                    // Every row gets the same Side, taken from the sign of the net profit.
                    row.Side = _profit.NetProfit >= 0M ? "Profit" : "Loss";
                    row.Note = _profit.ReplacesPrevious ? "Replaces the earlier profit journal" : string.Empty;
                }
                // If the result carries an Error, only the count and share total are shown, and
                // the error replaces the net figure in the status.
                ShowTotals(_profit.Error is null);
                StatusText.Text = _profit.Error ?? $"Net {(_profit.NetProfit >= 0M ? "profit" : "loss")} is ₹ {Math.Abs(_profit.NetProfit):N2}.";
            }
        }
        catch (Exception ex) { StatusText.Text = ex.InnerException?.Message ?? ex.Message; }
    }

    /// <summary>
    /// Copies previews onto the rows by PartyId and resets any row without a preview to zero and
    /// blank. It then shows the calculated totals.
    /// </summary>
    private void ApplyAmounts(IReadOnlyList<AdjustmentPreview> previews)
    {
        var byAccount = previews.ToDictionary(row => row.PartyId);
        foreach (var row in _rows)
        {
            if (!byAccount.TryGetValue(row.PartyId, out var preview))
            {
                row.OnDebit = 0;
                row.OnCredit = 0;
                row.Amount = 0;
                row.Side = string.Empty;
                row.Note = string.Empty;
            }
            else
            {
                row.OnDebit = preview.InterestOnDebit;
                row.OnCredit = preview.InterestOnCredit;
                row.Amount = preview.Amount;
                row.Side = preview.Side;
                // Example: Note "Half rate" with ReplacesPrevious becomes "Half rate. Replaces the
                // earlier journal".
                row.Note = preview.ReplacesPrevious
                    ? string.IsNullOrWhiteSpace(preview.Note) ? "Replaces the earlier journal" : $"{preview.Note}. Replaces the earlier journal"
                    : preview.Note;
            }
        }
        ShowTotals(true);
    }

    /// <summary>
    /// Saves every row's rate one after another and copies each into the cached catalog. It applies
    /// the same single-account 100% share default as ShowPossibleRows.
    /// </summary>
    private async System.Threading.Tasks.Task SaveShownRatesAsync()
    {
        var figure = Mode == "Depreciation" ? "Depreciation" : Mode == "Net profit" ? "Share" : "Interest";
        if (figure == "Share" && _rows.Count == 1 && _rows[0].Rate == 0M)
        {
            _rows[0].Rate = 100M;
        }
        foreach (var row in _rows)
        {
            await _service.SaveAccountFigureAsync(row.PartyId, figure, row.Rate);
            var account = _accounts.FirstOrDefault(item => item.PartyId == row.PartyId);
            if (account is not null)
            {
                if (figure == "Interest")
                {
                    account.InterestRate = row.Rate;
                }
                else if (figure == "Depreciation")
                {
                    account.DepreciationRate = row.Rate;
                }
                else
                {
                    account.CapitalSharePercent = row.Rate;
                }
            }
        }
    }

    /// <summary>
    /// The steps run in order: commit the pending edit, check dates, permission and the 100% share
    /// rule, then ask for confirmation. After that it recalculates from scratch instead of reusing
    /// the last preview, so what is posted matches the current rates and dates.
    /// </summary>
    private async void Post_Click(object sender, RoutedEventArgs e)
    {
        ResultGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!TryDates(out var from, out var to))
        {
            return;
        }
        // A true result ends the handler. The permission check passes with either the create or
        // the edit right.
        if (UserAuthorization.TryDeny("post these journals", UserAuthorization.CanCreateTransactions || UserAuthorization.CanEditTransactions))
        {
            return;
        }
        if (Mode == "Net profit" && Math.Abs(_rows.Sum(row => row.Rate) - 100M) > 0.01M)
        {
            StatusText.Text = "Profit shares need to add up to 100% before posting.";
            return;
        }
        if (MessageBox.Show(Application.Current.MainWindow, "Post these journals? If this account was posted before, that journal is replaced.", "Interest, Depreciation and Profit", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Disabled while posting so the handler cannot be started again. The finally block turns
        // it back on.
        PostButton.IsEnabled = false;
        try
        {
            if (Mode == "Interest")
            {
                await SaveShownRatesAsync();
                var ids = _rows.Select(row => row.PartyId).ToList();
                var previews = await _service.CalculateInterestAsync(from, to, ids);
                _interest = [.. previews];
                if (_interest.Count == 0)
                {
                    // An empty preview list ends in the catch below, which shows the message in
                    // the status and a dialog.
                    throw new InvalidOperationException("There is no interest to post for these accounts.");
                }
                // Previews are posted one at a time. An exception stops the loop at that preview.
                foreach (var preview in _interest)
                {
                    await _service.PostInterestAsync(from, to, preview);
                }
                ApplyAmounts(_interest);
                StatusText.Text = $"Posted {_interest.Count} interest journals.";
            }
            else if (Mode == "Depreciation")
            {
                await SaveShownRatesAsync();
                var ids = _rows.Select(row => row.PartyId).ToList();
                var previews = await _service.CalculateDepreciationAsync(from, to, ids);
                _depreciation = [.. previews];
                if (_depreciation.Count == 0)
                {
                    throw new InvalidOperationException("There is no depreciation to post.");
                }
                foreach (var preview in _depreciation)
                {
                    await _service.PostDepreciationAsync(from, to, preview);
                }
                ApplyAmounts(_depreciation);
                StatusText.Text = $"Posted {_depreciation.Count} depreciation journals.";
            }
            else
            {
                await SaveShownRatesAsync();
                var ids = _rows.Select(row => row.PartyId).ToList();
                // The profit path posts without updating the grid amounts.
                _profit = await _service.CalculateProfitAsync(from, to, ids);
                await _service.PostProfitAsync(from, to, _profit);
                StatusText.Text = "Posted the profit share journal.";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.InnerException?.Message ?? ex.Message;
            MessageBox.Show(Application.Current.MainWindow, ex.InnerException?.Message ?? ex.Message, "Interest, Depreciation and Profit", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            PostButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rewrites the box in normalized form only when it parses, so invalid text stays for the user
    /// to fix.
    /// </summary>
    private void Date_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box && DateEntryService.TryParse(box.Text, out _, out var normalized))
        {
            box.Text = normalized;
        }
    }

    /// <summary>
    /// Fails when either date does not parse or To is before From. A one-day range is allowed. On
    /// success both boxes get the normalized text.
    /// </summary>
    private bool TryDates(out DateTime from, out DateTime to)
    {
        var fromParsed = DateEntryService.TryParse(FromDateText.Text, out from, out var fromText);
        var toParsed = DateEntryService.TryParse(ToDateText.Text, out to, out var toText);
        if (!fromParsed || !toParsed || to < from)
        {
            StatusText.Text = "Enter From and To as dd/mm/yyyy.";
            return false;
        }
        FromDateText.Text = fromText;
        ToDateText.Text = toText;
        return true;
    }

    /// <summary>
    /// Grid row that raises change notices, so the amounts and notes set in code show without
    /// resetting ItemsSource.
    /// </summary>
    private sealed class ResultRow : INotifyPropertyChanged
    {
        public int PartyId { get; init; }
        public string Account { get; init; } = string.Empty;
        private decimal _rate;
        public decimal Rate { get => _rate; set => Set(ref _rate, value); }
        private decimal _onDebit;
        public decimal OnDebit { get => _onDebit; set => Set(ref _onDebit, value); }
        private decimal _onCredit;
        public decimal OnCredit { get => _onCredit; set => Set(ref _onCredit, value); }
        private decimal _amount;
        public decimal Amount { get => _amount; set => Set(ref _amount, value); }
        private string _side = string.Empty;
        public string Side { get => _side; set => Set(ref _side, value); }
        private string _note = string.Empty;
        public string Note { get => _note; set => Set(ref _note, value); }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Skips the notice when the value is unchanged. CallerMemberName supplies the property
        /// name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
