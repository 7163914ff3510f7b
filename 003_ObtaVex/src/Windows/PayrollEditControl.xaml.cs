/*
 * Edits one month's payroll run in a WPF screen. The constructor wires the controls, and Loaded
 * runs LoadScreen, which fills the month and pay-from lists and then either shows a stored run
 * through ShowDetail or starts a draft on the current month. Lines come from
 * PayrollService.BuildLines or from a stored run. They live in _rows, which the grid edits
 * directly, and each committed cell edit recomputes its row and the totals. Saving goes through
 * PayrollService.SaveDraft and then reloads the run. Posting saves first, and cancelling is
 * allowed only on a posted run. The fields _runId, _status, _locked and _suppressMonthChange carry
 * the run's state between these handlers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Services;
using ObtaVex.Models;

namespace ObtaVex.Windows;

/// <summary>Salary schedule. Loads every employee's pay in force for the month,
/// lets it be corrected, then posts one journal and one payment for the month.</summary>
public partial class PayrollEditControl : UserControl
{
    private readonly PayrollService _payroll;
    private readonly Action _onSaved;
    private readonly Action _onClose;
    /// <summary>
    /// Bound as the grid's ItemsSource, so grid edits land here directly; totals, saving, posting
    /// and previews all read from this collection.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PayrollLineRow> _rows = new();
    private IReadOnlyList<PayrollMonthChoice> _months = Array.Empty<PayrollMonthChoice>();
    /// <summary>
    /// Raised while code itself moves the month selection, so MonthCombo_SelectionChanged neither
    /// resets the pay date nor asks to clear lines.
    /// </summary>
    private bool _suppressMonthChange;
    /// <summary>
    /// True for any status other than Draft, which means Posted and Cancelled runs both lock.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Null until the run has been saved or loaded; ShowDetail sets it from the stored run.
    /// </summary>
    private int? _runId;
    private PayrollRunStatus _status;
    private string? _journalNo;
    private string? _paymentNo;
    /// <summary>
    /// Stays "Draft" until ShowDetail supplies the stored number; it is used in preview titles and
    /// in CurrentDetail.
    /// </summary>
    private string _payrollNo = "Draft";

    public PayrollEditControl(PayrollService payroll, int? payrollRunId, Action onSaved, Action onClose)
    {
        // The named controls only exist after InitializeComponent, so the handlers below must be
        // attached after it.
        InitializeComponent();
        TransactionFieldInputHelper.AttachDateField(PayDateText);
        NavigationService.AttachNavigationHandler(MonthCombo);
        NavigationService.AttachNavigationHandler(PayFromCombo);
        NavigationService.AttachNavigationHandler(PayDateText);
        NavigationService.AttachNavigationHandler(RemarkTextBox);
        _payroll = payroll;
        _runId = payrollRunId;
        _onSaved = onSaved;
        _onClose = onClose;
        LinesGrid.ItemsSource = _rows;
        // Lists are fetched when the control is loaded rather than in the constructor; this
        // handler runs on every Loaded event.
        Loaded += (_, _) => LoadScreen();
    }

    private void LoadScreen()
    {
        try
        {
            _months = _payroll.ListMonths();
            // Guards the assignments below so that any selection change they cause is not treated
            // as the user picking a month.
            _suppressMonthChange = true;
            MonthCombo.ItemsSource = _months;
            PayFromCombo.ItemsSource = _payroll.ListPayAccounts();
            _suppressMonthChange = false;

            // A run id passed in opens that stored run instead of a new draft.
            if (_runId is int runId)
            {
                ShowDetail(_payroll.Load(runId)
                    ?? throw new InvalidOperationException("This payroll could not be found."));
                return;
            }

            // A new payroll opens on the current month.
            var today = DateTime.Today;
            // If today's month is not among those offered, the last month offered is used; with no
            // months at all the selection stays null.
            MonthCombo.SelectedItem = _months.FirstOrDefault(m => m.Year == today.Year && m.Month == today.Month)
                ?? _months.LastOrDefault();
            // _runId is still null here, so ApplyLock leaves the month list enabled for the new
            // draft.
            ApplyLock(PayrollRunStatus.Draft);
            StatusText.Text = "Draft";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowDetail(PayrollRunDetail detail)
    {
        // Without this guard, selecting the run's month would trigger the prompt to clear lines
        // and would overwrite the stored pay date.
        _suppressMonthChange = true;
        _runId = detail.Id;
        _payrollNo = detail.PayrollNo;
        // Becomes null if the run's month is no longer among the offered months.
        MonthCombo.SelectedItem = _months.FirstOrDefault(m => m.Year == detail.PayYear && m.Month == detail.PayMonth);
        // Matched by PartyId against the loaded accounts; a party that is not listed leaves
        // nothing selected.
        PayFromCombo.SelectedItem = (PayFromCombo.ItemsSource as IEnumerable<PayrollPayAccount>)
            ?.FirstOrDefault(a => a.PartyId == detail.PayFromPartyId);
        RemarkTextBox.Text = detail.Remarks ?? string.Empty;
        ReplaceRows(detail.Lines);
        _journalNo = detail.JournalNo;
        _paymentNo = detail.PaymentNo;
        _suppressMonthChange = false;

        StatusText.Text = detail.Status switch
        {
            PayrollRunStatus.Posted    => $"Posted    Journal {detail.JournalNo}    Payment {detail.PaymentNo ?? "—"}",
            PayrollRunStatus.Cancelled => $"Cancelled    Journal {detail.JournalNo ?? "—"}    Payment {detail.PaymentNo ?? "—"}",
            _                          => $"Draft    {detail.PayrollNo}",
        };
        // Runs after _runId is set, so a saved draft gets its month list disabled.
        ApplyLock(detail.Status);
        // Set after the month selection so the stored pay date wins over the month-end default.
        SetPayDate(detail.PayDate);
        UpdateTotals();
    }

    /// <summary>A payroll that has posted is left exactly as it stood: the grid
    /// becomes read-only and saving is refused.</summary>
    private void ApplyLock(PayrollRunStatus status)
    {
        _status = status;
        _locked = status != PayrollRunStatus.Draft;
        LinesGrid.IsReadOnly = _locked;
        RemarkTextBox.IsReadOnly = _locked;
        // A draft that has been saved has its pay month fixed; a new one may still be chosen.
        MonthCombo.IsEnabled = !_locked && _runId is not > 0;
        PayFromCombo.IsEnabled = !_locked;
        LoadButton.IsEnabled = !_locked;
        PostButton.IsEnabled = !_locked;
        // Only a Posted run can be cancelled; Draft and Cancelled both leave this disabled.
        CancelPayrollButton.IsEnabled = status == PayrollRunStatus.Posted;
        EditToolbar.ShowSave = !_locked;
        PayDateText.IsReadOnly = _locked;
    }

    private void MonthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressMonthChange) return;
        // The pay date moves to the new month before the prompt; if the user refuses, it is
        // recomputed again after the old month is restored.
        UpdatePayDate();
        // Changing the month switches the whole set of employees that apply, so
        // rows already on screen are set aside, after asking.
        if (_rows.Count == 0) return;
        var answer = MessageBox.Show("Changing the month clears the lines you have not saved. Continue?",
                                     "Payroll", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            _suppressMonthChange = true;
            // RemovedItems holds the previous month; reselecting it under suppression keeps this
            // handler from running again.
            if (e.RemovedItems.Count > 0) MonthCombo.SelectedItem = e.RemovedItems[0];
            _suppressMonthChange = false;
            UpdatePayDate();
            return;
        }
        _rows.Clear();
        UpdateTotals();
    }

    /// <summary>Pay is due at the end of the salaried month, so choosing the month moves the
    /// pay date to the month's last day and the accountant only intervenes to override it.</summary>
    private void UpdatePayDate()
    {
        if (MonthCombo.SelectedItem is PayrollMonthChoice m)
            SetPayDate(PayrollCalculator.MonthEnd(m.Year, m.Month));
        else
            PayDateText.Text = string.Empty;
    }

    /// <summary>Writes a date into a pay-date box as dd/mm/yyyy.</summary>
    private static void SetPayDateOn(TextBox box, DateTime date)
    {
        box.Text = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }
    private void SetPayDate(DateTime date) => SetPayDateOn(PayDateText, date);

    /// <summary>The pay date must be a real, typed date; an empty or unparseable box is refused rather than defaulted, because pay an accountant did not choose cannot be posted on their behalf.</summary>
    private bool TryReadPayDate(out DateTime payDate)
    {
        if (DateEntryService.TryParse(PayDateText.Text, out var parsed, out var normalized))
        {
            // The box is rewritten in the normalised form returned by DateEntryService, so what is
            // saved is what the user sees.
            PayDateText.Text = normalized;
            payDate = parsed.Date;
            return true;
        }
        MessageBox.Show("Enter the pay date as dd/mm/yyyy.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
        PayDateText.Focus();
        payDate = default;
        return false;
    }
    private PayrollMonthChoice? SelectedMonth => MonthCombo.SelectedItem as PayrollMonthChoice;

    private void Attendance_Click(object sender, RoutedEventArgs e)
    {
        var month = SelectedMonth;
        if (month is null)
        {
            MessageBox.Show("Choose a month in the open financial year.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MainWindow.CreateChildEditWindow(
            "Attendance - " + month.Label,
            new AttendanceEditControl(_payroll, month.Year, month.Month, OnAttendanceSaved));
    }

    /// <summary>Pulls the freshly saved days back into the lines on screen, so work
    /// entered for the month being paid does not have to be retyped here.</summary>
    private void OnAttendanceSaved(int year, int month)
    {
        // Attendance never alters a locked run, and has nothing to update when no lines are
        // loaded.
        if (_locked || _rows.Count == 0) return;
        // The save only matters when it is for the month shown here; attendance for any other
        // month is ignored.
        if (SelectedMonth is not { } current || current.Year != year || current.Month != month) return;
        var answer = MessageBox.Show(
            "Update days present on this payroll from the attendance sheet? " +
            "Earned pay is recalculated. Advance recovered stays as entered.",
            "Attendance", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        try
        {
            // Rebuilt lines are keyed by employee; a duplicate EmployeeId makes ToDictionary
            // throw, and the catch below reports it.
            var fresh = _payroll.BuildLines(year, month).ToDictionary(l => l.EmployeeId);
            foreach (var row in _rows)
            {
                // Rows whose employee is missing from the rebuilt lines keep their values, and
                // employees not already on screen are not added.
                if (!fresh.TryGetValue(row.EmployeeId, out var line)) continue;
                row.DaysInMonth = line.DaysInMonth;
                row.ApplyDays(line.DaysPresent);
            }
            UpdateTotals();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Attendance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        var month = SelectedMonth;
        if (_locked || month is null)
        {
            MessageBox.Show("Choose a month in the open financial year.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Only one active run is kept per month, so if another exists the user is offered that
            // run instead of starting a second.
            var existing = _payroll.FindActiveRunId(month.Year, month.Month);
            // When the existing run is the one on screen, the code falls through and rebuilds its
            // lines.
            if (existing is int id && id != _runId)
            {
                var open = MessageBox.Show($"A payroll for {month.Label} already exists. Open it?", "Payroll",
                                           MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (open != MessageBoxResult.Yes) return;
                ShowDetail(_payroll.Load(id) ?? throw new InvalidOperationException("This payroll could not be found."));
                return;
            }
            if (_rows.Count > 0)
            {
                var answer = MessageBox.Show("Replace these lines with the employees and pay in force for this month?",
                                             "Payroll", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes) return;
            }
            var lines = _payroll.BuildLines(month.Year, month.Month);
            // An empty result leaves the current rows untouched instead of clearing them.
            if (lines.Count == 0)
            {
                MessageBox.Show("No employee has a salary that applies to this month. Add the employee and the monthly pay in Employee Master.",
                                "Payroll", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ReplaceRows(lines);
            UpdateTotals();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveDraft();

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, Key.F10))
        {
            SaveDraft();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && !LinesGrid.IsKeyboardFocusWithin)
        {
            CloseChild();
            e.Handled = true;
        }
    }

    private bool SaveDraft()
    {
        if (_locked)
        {
            MessageBox.Show("This payroll is already posted. Cancel it before changing it.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var month = SelectedMonth;
        if (month is null)
        {
            MessageBox.Show("Choose a payroll month.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (_rows.Count == 0)
        {
            MessageBox.Show("Load employees before saving.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (!TryReadPayDate(out var payDate))
            return false;
        try
        {
            try
            {
                // Commits any cell or row still being edited so typed values reach the
                // PayrollLineRow objects before ToDraft reads them; if a commit is refused, the
                // save goes on with what the rows hold.
                LinesGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                LinesGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            }
            catch (InvalidOperationException) { }

            // A null _runId asks the service for a new run; the returned id is used to reload it.
            var id = _payroll.SaveDraft(_runId, month.Year, month.Month, payDate,
                                        (PayFromCombo.SelectedItem as PayrollPayAccount)?.PartyId,
                                        RemarkTextBox.Text, _rows.Select(r => r.ToDraft()).ToList());
            _onSaved();
            // Reloading shows what the service stored, including its number, status and lines, and
            // through ShowDetail sets _runId for a new run.
            ShowDetail(_payroll.Load(id) ?? throw new InvalidOperationException("This payroll could not be found."));
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async void Post_Click(object sender, RoutedEventArgs e)
    {
        if (_locked) return;
        // Posting always saves first, so what is posted matches the screen; a failed or refused
        // save stops here.
        if (!SaveDraft()) return;
        if (_runId is not int id) return;
        // Example: rows with net pay 12000 and 8000 give 20000, quoted as 20000.00 in the prompt;
        // a zero total selects the no-payment wording.
        var net = _rows.Sum(r => r.NetPay);
        var account = (PayFromCombo.SelectedItem as PayrollPayAccount)?.Name ?? "the selected ledger";
        var confirm = net > 0
            ? $"Post this payroll? A journal will record the salary, and a payment of {net:0.00} will be made from {account}."
            : "Post this payroll? The journal records the salary. Net pay is zero, so no payment voucher is created.";
        if (MessageBox.Show(confirm, "Payroll", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;
        try
        {
            // Disabled while the post is awaited so a second click cannot start another post.
            PostButton.IsEnabled = false;
            var detail = await _payroll.PostAsync(id);
            _onSaved();
            ShowDetail(detail);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failure the button is enabled again only if the run is still unlocked.
            PostButton.IsEnabled = !_locked;
        }
    }

    private async void CancelPayroll_Click(object sender, RoutedEventArgs e)
    {
        // The IsEnabled check repeats the ApplyLock rule, so only a posted, saved run reaches the
        // prompt.
        if (_runId is not int id || !CancelPayrollButton.IsEnabled) return;
        if (MessageBox.Show("Cancel this payroll? The salary journal and the payment will be removed from the accounts.",
                            "Payroll", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await _payroll.CancelAsync(id);
            _onSaved();
            // Reloaded so the screen shows the Cancelled status and the document numbers the
            // service kept.
            ShowDetail(_payroll.Load(id) ?? throw new InvalidOperationException("This payroll could not be found."));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Payroll", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Register_Click(object sender, RoutedEventArgs e) =>
        ShowPreview("Salary register", PayrollDocumentBuilder.BuildRegister(_payroll.FirmName(), CurrentDetail()));

    private void Payslips_Click(object sender, RoutedEventArgs e) =>
        ShowPreview("Payslips", PayrollDocumentBuilder.BuildPayslips(_payroll.FirmName(), CurrentDetail()));

    private void ShowPreview(string title, FlowDocument document)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show("Load employees first.", "Payroll", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new PayrollPreviewWindow(title + " — " + _payrollNo, document)
        {
            Owner = Application.Current.MainWindow
        }.ShowDialog();
    }

    /// <summary>
    /// Builds a detail from the unsaved screen state for the previews; an unsaved run gets Id 0 and
    /// a missing month falls back to today's.
    /// </summary>
    private PayrollRunDetail CurrentDetail()
    {
        var month = SelectedMonth;
        return new PayrollRunDetail
        {
            Id = _runId ?? 0,
            PayrollNo = _payrollNo,
            PayYear = month?.Year ?? DateTime.Today.Year,
            PayMonth = month?.Month ?? DateTime.Today.Month,
            PayDate = DateEntryService.TryParse(PayDateText.Text, out var payWhen, out _)
                ? payWhen.Date
                : month is null ? DateTime.Today : PayrollCalculator.MonthEnd(month.Year, month.Month),
            Status = _status,
            PayFromName = (PayFromCombo.SelectedItem as PayrollPayAccount)?.Name,
            JournalNo = _journalNo,
            PaymentNo = _paymentNo,
            Remarks = RemarkTextBox.Text,
            Lines = _rows.Select(r => r.ToDraft()).ToList()
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The host window closes before the owner's close callback runs.
        CloseChild();
        _onClose();
    }

    // ---- lines --------------------------------------------------------------

    private void LinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits and non-row items are ignored.
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not PayrollLineRow row) return;
        // Columns are recognised by header text, so renaming a header in the XAML stops its
        // recalculation.
        var header = e.Column.Header?.ToString();
        // Defer until the committed value has reached the row.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // By now the committed value is on the row, and each case lets the row rework the
            // amounts that depend on the edited field.
            switch (header)
            {
                case "Days present":     row.ApplyDays(row.DaysPresent);          break;
                case "Earned":           row.ApplyEarned(row.Earned);             break;
                case "Advance recovered": row.ApplyAdvance(row.AdvanceRecovery);  break;
            }
            UpdateTotals();
        });
    }

    /// <summary>
    /// Totals are not refreshed here; callers follow with UpdateTotals or go through ShowDetail,
    /// which does.
    /// </summary>
    private void ReplaceRows(IEnumerable<PayrollLineDraft> lines)
    {
        _rows.Clear();
        foreach (var line in lines) _rows.Add(PayrollLineRow.From(line));
    }

    private void UpdateTotals()
    {
        // Example: two rows earning 15000 and 10000 with 2000 advance recovered give Earned
        // 25000.00, Advance 2000.00 and Net as the sum of each row's NetPay.
        TotalsText.Text = $"Employees {_rows.Count}    Earned {_rows.Sum(r => r.Earned):0.00}    Advance {_rows.Sum(r => r.AdvanceRecovery):0.00}    Net {_rows.Sum(r => r.NetPay):0.00}";
    }

    private void CloseChild()
    {
        // Walks up the visual tree to the nearest MDIChildWindow and closes it; if the control is
        // not hosted in one, nothing happens.
        for (DependencyObject? cur = this; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is MDIChildWindow window) { window.Close(); return; }
    }
}
