/*
 * Lists payroll runs in the shared master-list grid and routes the list commands to
 * PayrollService. New and Edit open a PayrollEditControl whose save callback reloads the list;
 * Delete is limited to drafts; Print and Preview both build a salary register document and show it
 * in PayrollPreviewWindow. The window reloads itself when the active financial year changes and
 * drops that subscription when it closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class PayrollWindow : MasterListWindowBase
{
    private readonly IDatabaseManager _databaseManager;
    private readonly PayrollService _payroll;
    private ObservableCollection<PayrollListRow> _rows = [];

    protected override string ListStorageKey => "Payroll";

    protected override string DataGridControlName => nameof(PayrollDataGridControl);

    protected override string EntityDisplayName => "Payroll";

    protected override Type ListItemType => typeof(PayrollListRow);

    protected override bool SupportsListDateFilter => false;

    protected override bool SupportsAccountPostingViewCore => false;

    public PayrollWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _payroll = App.Services.GetRequiredService<PayrollService>();
        // Paired with the unsubscribe in OnClosed, so the manager's event no longer keeps a closed
        // window alive or reloads it.
        _databaseManager.ActiveYearChanged += OnActiveYearChanged;
    }

    protected override void OnClosed(EventArgs e)
    {
        _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
        base.OnClosed(e);
    }

    private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
    {
        // Dispatcher.Invoke runs the reload on this window's UI thread whichever thread raises the
        // event.
        Dispatcher.Invoke(LoadListData);
    }

    protected override async Task LoadListDataAsync()
    {
        // The second callback replaces the bound collection with a fresh one built from the query
        // result rather than editing the old one.
        await RunListQueryAsync(
            _ => _payroll.ListRows(),
            rows =>
            {
                _rows = new ObservableCollection<PayrollListRow>(rows);
                BindGrid(_rows);
                UpdateListStatusWithDateFilter(_rows.Count, "payroll(s)");
            });
    }

    protected override void ExecuteRefresh() => LoadListData();

    protected override void ExecuteNew()
    {
        OpenEntryWindow("New Payroll", CreateEditor(null));
    }

    protected override void ExecuteEdit()
    {
        var row = GetSelectedItem<PayrollListRow>();
        if (row is null)
        {
            MessageBox.Show("Select a payroll to open.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        OpenEntryWindow($"Payroll {row.PayrollNo}", CreateEditor(row.Id));
    }

    protected override void ExecuteDelete()
    {
        var row = GetSelectedItem<PayrollListRow>();
        if (row is null)
        {
            MessageBox.Show("Select a draft payroll to delete.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The ordinal comparison means only the exact status text Draft can be deleted; Posted
        // runs are told to cancel instead, and any other status is told it is kept for history.
        if (!string.Equals(row.Status, "Draft", StringComparison.Ordinal))
        {
            var advice = row.Status == "Posted"
                ? "Open the payroll and use Cancel payroll. That reverses the journal and the payment."
                : "A cancelled payroll is kept so the month's history stays visible.";
            MessageBox.Show(advice, "Payroll", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"Delete draft {row.PayrollNo}?", "Payroll",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Any failure from the service is shown as its message and the list is left as it was; on
        // success the list is reloaded so the deleted row disappears.
        try
        {
            _payroll.DeleteDraft(row.Id);
            LoadListData();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void ExecutePrint() => ShowRegister();

    protected override void ExecutePreview() => ShowRegister();

    private void ShowRegister()
    {
        var row = GetSelectedItem<PayrollListRow>();
        if (row is null)
        {
            MessageBox.Show("Select a payroll to print.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Loads the full run by the selected row's id; a null result is reported instead of
        // building a register from nothing.
        var run = _payroll.Load(row.Id);
        if (run is null)
        {
            MessageBox.Show("That payroll could not be found.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var firm = _payroll.FirmName();
        var document = PayrollDocumentBuilder.BuildRegister(firm, run);
        var preview = new PayrollPreviewWindow($"Salary register — {run.PayrollNo}", document)
        {
            Owner = Application.Current.MainWindow
        };
        _ = preview.ShowDialog();
    }

    /// <summary>
    /// A null id opens the editor for a new payroll. The first callback runs after a save and
    /// refreshes the list and status; the second only returns focus to the list search.
    /// </summary>
    private PayrollEditControl CreateEditor(int? payrollRunId)
    {
        return new PayrollEditControl(_payroll, payrollRunId,
            () =>
            {
                LoadListData();
                UpdateListStatus("Payroll saved");
                FocusListSearch();
            },
            () => FocusListSearch());
    }
}
