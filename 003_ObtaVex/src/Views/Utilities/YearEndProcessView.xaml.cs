/*
 * Drives the year-end close screen. On load it picks the active financial year (or the first
 * listed) and derives the following year from it. A pre-check pass fills a checklist and decides
 * whether Start is enabled. Start runs the service's year-end routine off the UI thread and then
 * renders the step list and a summary, and a final button makes the new year active. The handlers
 * share _activeYear, the derived new-year numbers and the pre-check result, so loading must
 * succeed before pre-checks, and pre-checks before Start.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities;

public partial class YearEndProcessView : UserControl
{
    /// <summary>
    /// Both services stay null if resolving them throws; LoadActiveYear then reports the missing
    /// manager and leaves _activeYear null, which stops the later handlers early.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    private readonly IYearEndService _yearEndService;
    /// <summary>
    /// Null until LoadActiveYear finds a year; pre-checks and Start return immediately while it is
    /// null.
    /// </summary>
    private FinancialYearInfo? _activeYear;
    /// <summary>
    /// The new year starts where the active one ends: an active year from S to E gives a new year
    /// from E to E+1.
    /// </summary>
    private int _newYearStart;
    private int _newYearEnd;
    /// <summary>
    /// Filled on a worker thread during pre-checks and bound to the list only afterwards; cleared
    /// at the start of each pass.
    /// </summary>
    private List<PreCheckItem> _preChecks = new();
    private List<ProcessStepItem> _processSteps = new();
    /// <summary>
    /// Reset to true at the start of each pass. Only checks that add a ✗ row clear it; ⚠ rows leave
    /// it set.
    /// </summary>
    private bool _preChecksPassed;

    public YearEndProcessView()
    {
        InitializeComponent();
        try
        {
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _yearEndService = App.Services.GetRequiredService<IYearEndService>();
        }
        catch (Exception) { }

        // Built before Loaded so the step list shows every step as Pending from the start.
        InitializeProcessSteps();
        Loaded += YearEndProcessView_Loaded;
    }

    private void YearEndProcessView_Loaded(object sender, RoutedEventArgs e)
    {
        LoadActiveYear();
    }

    private void LoadActiveYear()
    {
        if (_databaseManager == null)
        {
            CurrentYearText.Text = "Database manager not available";
            return;
        }

        try
        {
            var years = _databaseManager.GetAvailableYears();
            // Prefers the year flagged active, otherwise the first year returned; an empty list
            // leaves null.
            _activeYear = years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();

            if (_activeYear != null)
            {
                CurrentYearText.Text = $"{_activeYear.StartYear}-{_activeYear.EndYear}";
                _newYearStart = _activeYear.EndYear;
                _newYearEnd = _activeYear.EndYear + 1;
                NewYearText.Text = $"{_newYearStart}-{_newYearEnd}";
                NewYearRangeText.Text = $"(Apr {_newYearStart} – Mar {_newYearEnd})";
            }
            else
            {
                CurrentYearText.Text = "No active year found";
                NewYearText.Text = "—";
                // Without a year, pre-checks are disabled, so Start, which only a passing
                // pre-check enables, cannot be reached.
                RunPreChecksButton.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            // On an error _activeYear may stay null, which blocks pre-checks and Start.
            CurrentYearText.Text = "Error: " + ex.Message;
        }
    }

    private void InitializeProcessSteps()
    {
        _processSteps = new List<ProcessStepItem>
        {
            new("Create new year database", ProcessStepStatus.Pending),
            new("Register financial year in master", ProcessStepStatus.Pending),
            new("Carry forward stock (closing → opening)", ProcessStepStatus.Pending),
            new("Carry forward ledger balances", ProcessStepStatus.Pending),
            new("Carry forward unsettled bills", ProcessStepStatus.Pending),
            new("Copy document series", ProcessStepStatus.Pending),
            new("Mark old year read-only", ProcessStepStatus.Pending),
        };
        // The list instance itself is bound; it raises no change events, so later changes must
        // rebind, as UpdateStepStatus does.
        ProcessStepsList.ItemsSource = _processSteps;
    }

    // ═══════════════════════════════════════════════════════════════
    //  PRE-CHECKS
    // ═══════════════════════════════════════════════════════════════

    private async void RunPreChecks_Click(object sender, RoutedEventArgs e)
    {
        if (_activeYear == null) return;

        RunPreChecksButton.IsEnabled = false;
        RunPreChecksButton.Content = "Checking...";
        _preChecks.Clear();
        // Assume a pass, then let each blocking failure turn it off.
        _preChecksPassed = true;

        // All checks run on a thread-pool thread and only append to _preChecks; no control is
        // touched inside this lambda.
        await Task.Run(() =>
        {
            // Check 1: Disk space
            try
            {
                // Uses the drive of the "Data" folder resolved against the current directory,
                // falling back to "C" if no root is found. The threshold is 1 GiB (1024³ bytes):
                // 536,870,912 free bytes gives 0.5 and fails. If the check itself throws, only a
                // warning row is added.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath("Data")) ?? "C");
                var freeGb = drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);
                if (freeGb >= 1.0)
                    _preChecks.Add(new PreCheckItem("✓", "Disk space available", $"({freeGb:F1} GB free)"));
                else
                {
                    _preChecks.Add(new PreCheckItem("✗", "Insufficient disk space", $"({freeGb:F1} GB free, need 1 GB)"));
                    _preChecksPassed = false;
                }
            }
            catch { _preChecks.Add(new PreCheckItem("⚠", "Could not check disk space", "")); }

            // Check 2: New financial year not yet registered in master
            try
            {
                using var master = _databaseManager.GetMasterContext();
                // An already-registered new year blocks the close. If this query throws, only a
                // warning is added and the pass is not failed.
                var existingYear = master.FinancialYears.Any(fy => fy.StartYear == _newYearStart && fy.EndYear == _newYearEnd);
                if (existingYear)
                {
                    _preChecks.Add(new PreCheckItem("✗", "New financial year already exists", $"{_newYearStart}-{_newYearEnd}"));
                    _preChecksPassed = false;
                }
                else
                    _preChecks.Add(new PreCheckItem("✓", "New financial year not registered yet", ""));
            }
            catch (Exception ex) { _preChecks.Add(new PreCheckItem("⚠", "Could not verify new year DB", ex.Message)); }

            // Check 3: Active year DB accessible
            try
            {
                // Unlike checks 1 and 2, both a null context and an exception here fail the pass.
                var activeCtx = _databaseManager.GetActiveYearContext();
                if (activeCtx != null)
                    _preChecks.Add(new PreCheckItem("✓", "Active year database accessible", ""));
                else
                {
                    _preChecks.Add(new PreCheckItem("✗", "Cannot access active year database", ""));
                    _preChecksPassed = false;
                }
            }
            catch (Exception ex)
            {
                _preChecks.Add(new PreCheckItem("✗", "Active year database error", ex.Message));
                _preChecksPassed = false;
            }

            // Check 4: Entry balance
            try
            {
                // The service's check: an imbalance is its only warning, which does not block the close.
                var warnings = _yearEndService.RunPreChecks(_activeYear.StartYear, _activeYear.EndYear).GetAwaiter().GetResult();
                // The async check is waited on synchronously, which is acceptable here because
                // this runs on a worker thread. Only the first warning text is shown.
                _preChecks.Add(warnings.Count == 0
                    ? new PreCheckItem("✓", "All entries balanced (debits = credits)", "")
                    : new PreCheckItem("⚠", "Entries not balanced", warnings[0]));
            }
            catch (Exception ex) { _preChecks.Add(new PreCheckItem("⚠", "Could not verify entry balance", ex.Message)); }
        });

        Dispatcher.Invoke(() =>
        {
            // Setting the source to null and back makes the list re-read the same List instance.
            PreCheckList.ItemsSource = null;
            PreCheckList.ItemsSource = _preChecks;
            RunPreChecksButton.IsEnabled = true;
            RunPreChecksButton.Content = "Run Pre-Checks";
            // Start is enabled only when no check failed.
            StartButton.IsEnabled = _preChecksPassed;
        });
    }

    // ═══════════════════════════════════════════════════════════════
    //  START YEAR-END PROCESS
    // ═══════════════════════════════════════════════════════════════

    private async void StartProcess_Click(object sender, RoutedEventArgs e)
    {
        if (_activeYear == null || _yearEndService == null) return;

        var closingYear = $"{_activeYear.StartYear}-{_activeYear.EndYear}";
        var newYear = $"{_newYearStart}-{_newYearEnd}";

        var result = MessageBox.Show(
            $"This will close {closingYear} and create {newYear}.\n\n" +
            "This operation cannot be undone. Continue?",
            "Confirm Year-End Process",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Anything other than Yes cancels with nothing changed.
        if (result != MessageBoxResult.Yes) return;

        StartButton.IsEnabled = false;
        RunPreChecksButton.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        ResultPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;

        ProgressBar.IsIndeterminate = true;
        // Only the first step is marked running, and the bar is indeterminate, because the service
        // runs as one call and reports no per-step progress.
        UpdateStepStatus(0, ProcessStepStatus.Running);
        ProgressDetail.Text = "Creating new year database...";

        try
        {
            var processResult = await Task.Run(() =>
                _yearEndService.PerformYearEnd(_activeYear.StartYear, _activeYear.EndYear)
            );

            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 100;

            if (processResult.Success)
            {
                // On success every step is marked completed at once.
                for (int i = 0; i < _processSteps.Count; i++)
                    UpdateStepStatus(i, ProcessStepStatus.Completed);

                ProgressTitle.Text = "Year-End Process Complete";
                ProgressDetail.Text = "";
                ResultPanel.Visibility = Visibility.Visible;
                ResultTitle.Text = "✓ Year-End Process Completed Successfully";
                ResultDetails.Text =
                    $"New Year Database: {processResult.NewYearDatabase}\n" +
                    $"Stock Batches Carried Forward: {processResult.StockBatchesCarriedForward}\n" +
                    $"Ledger Balances Carried Forward: {processResult.LedgerBalancesCarriedForward}\n" +
                    $"Open Bills Carried Forward: {processResult.OpenBillsCarriedForward}";

                // Service warnings are appended below the counts, each prefixed with ⚠.
                if (processResult.Warnings.Count > 0)
                {
                    ResultDetails.Text += "\n\nWarnings:\n" +
                        string.Join("\n", processResult.Warnings.Select(w => "⚠ " + w));
                }

                // The switch button appears only after a successful run.
                SwitchYearButton.Visibility = Visibility.Visible;
            }
            else
            {
                ProgressTitle.Text = "Year-End Process Failed";
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorText.Text = processResult.ErrorMessage ?? "An unknown error occurred.";

                // Only steps still marked running are set to failed; here that is the first step,
                // and the rest stay Pending.
                for (int i = 0; i < _processSteps.Count; i++)
                {
                    if (_processSteps[i].Status == ProcessStepStatus.Running)
                        UpdateStepStatus(i, ProcessStepStatus.Failed);
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception the step list is left as is, so the first step keeps its running
            // icon.
            ProgressBar.IsIndeterminate = false;
            ProgressTitle.Text = "Year-End Process Failed";
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = "Error: " + ex.Message;
        }
        finally
        {
            // Pre-checks are re-enabled whatever the outcome, but Start stays disabled until
            // another passing pre-check.
            RunPreChecksButton.IsEnabled = true;
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  SWITCH TO NEW YEAR
    // ═══════════════════════════════════════════════════════════════

    private async void SwitchToNewYear_Click(object sender, RoutedEventArgs e)
    {
        if (_databaseManager == null) return;

        try
        {
            // Uses the new-year numbers derived at load time, not values returned by the year-end
            // run.
            await _databaseManager.SwitchActiveYear(_newYearStart, _newYearEnd);
            MessageBox.Show(
                $"Switched to Financial Year {_newYearStart}-{_newYearEnd}.\n\n" +
                "Please refresh open windows.",
                "Year Switched",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            // Disabled after a successful switch, so this screen will not attempt the same switch
            // twice.
            SwitchYearButton.IsEnabled = false;
            SwitchYearButton.Content = "Switched ✓";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not switch year: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  HELPERS
    // ═══════════════════════════════════════════════════════════════

    private void UpdateStepStatus(int index, ProcessStepStatus status)
    {
        // Out-of-range indexes are ignored silently.
        if (index < 0 || index >= _processSteps.Count) return;
        Dispatcher.Invoke(() =>
        {
            // The item is replaced with a new instance because ProcessStepItem raises no
            // property-change events. Rebinding then makes the list show the new icon and colour.
            _processSteps[index] = new ProcessStepItem(_processSteps[index].Description, status);
            ProcessStepsList.ItemsSource = null;
            ProcessStepsList.ItemsSource = _processSteps;
        });
    }
}

/// <summary>
/// One row of the pre-check list: a symbol, a description and an optional detail such as free space
/// or an error message.
/// </summary>
public class PreCheckItem
{
    public string StatusIcon { get; set; }
    public string Description { get; set; }
    public string Detail { get; set; }
    public PreCheckItem(string icon, string description, string detail)
    {
        StatusIcon = icon;
        Description = description;
        Detail = detail;
    }
}

public class ProcessStepItem
{
    public string Description { get; set; }
    public ProcessStepStatus Status { get; set; }
    /// <summary>
    /// Derived from Status on every read. Unknown status values show the Pending symbol.
    /// </summary>
    public string StatusIcon => Status switch
    {
        ProcessStepStatus.Pending => "○",
        ProcessStepStatus.Running => "⟳",
        ProcessStepStatus.Completed => "✓",
        ProcessStepStatus.Failed => "✗",
        _ => "○"
    };
    /// <summary>
    /// Hex colour strings per status. The fallback colour differs from the Pending one, unlike the
    /// icon fallback.
    /// </summary>
    public string ForegroundColor => Status switch
    {
        ProcessStepStatus.Pending => "#95A5A6",
        ProcessStepStatus.Running => "#3498DB",
        ProcessStepStatus.Completed => "#27AE60",
        ProcessStepStatus.Failed => "#E74C3C",
        _ => "#495057"
    };
    public ProcessStepItem(string description, ProcessStepStatus status)
    {
        Description = description;
        Status = status;
    }
}
