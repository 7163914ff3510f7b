using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Controls;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Views.Reports;

/// <summary>
/// Wraps Report Options (page 1) → Report View (page 2) inside one window.
/// Closes the parent MDIChildWindow once user finishes.
/// </summary>
public partial class ReportShellView : UserControl
{
    private readonly string _reportKey;
    private ReportOptionsView? _optionsView;
    private ModernReportView? _reportView;
    private ReportRunOptions? _lastOptions;   // preserved across back/forward

    public ReportShellView(string reportKey)
        : this(reportKey, presetOptions: null, runImmediately: false) { }

    /// <summary>
    /// Open the report. If <paramref name="runImmediately"/> is true AND
    /// <paramref name="presetOptions"/> is supplied, the shell skips page 1
    /// and goes straight to the report view with those options.
    /// </summary>
    public ReportShellView(string reportKey, ReportRunOptions? presetOptions, bool runImmediately = false)
    {
        _reportKey   = reportKey;
        _lastOptions = presetOptions;
        InitializeComponent();

        // Skip the options page when options were supplied up front
        if (runImmediately && presetOptions != null)
        {
            // The report is built on Loaded, not in the constructor, so the control is in the tree
            // when it starts.
            Loaded += RunImmediatelyOnce;
        }
        else
        {
            ShowOptions();
        }
    }

    // Loaded may fire twice in some scenarios; we run only the first time.
    private void RunImmediatelyOnce(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes this run at most once even if Loaded is raised again.
        Loaded -= RunImmediatelyOnce;
        if (_lastOptions != null) OnRunRequested(this, _lastOptions);
    }

    // ── PAGE 1: Options ──
    private void ShowOptions()
    {
        // A new options view is created each time, seeded from the last run's options, so going
        // back shows the values that were used.
        _optionsView = new ReportOptionsView(_reportKey, _lastOptions);
        _optionsView.RunRequested   += OnRunRequested;
        _optionsView.CloseRequested += OnCloseRequested;
        PageHost.Content = _optionsView;

        // Focus the options page so its keyboard shortcuts work immediately.
        Loaded += FocusOptionsOnce;
    }

    /// <summary>
    /// Like RunImmediatelyOnce, this detaches itself so focus is set only on the first Loaded after
    /// it is added.
    /// </summary>
    private void FocusOptionsOnce(object sender, RoutedEventArgs e)
    {
        Loaded -= FocusOptionsOnce;
        Keyboard.Focus(_optionsView);
    }

    // ── PAGE 2: Report View ──
    private void OnRunRequested(object? sender, ReportRunOptions options)
    {
        // Saving the options here lets a later ShowOptions call pre-fill page 1 with the last
        // run's values.
        _lastOptions = options;  // remember so returning to the options page restores them
        _reportView = new ModernReportView(
            _reportKey,
            options,
            onClose:    CloseParentMdiWindow,
            onOptions: ShowOptions);  // returns to filter page

        PageHost.Content = _reportView;

        // Move keyboard focus to the report so its shortcuts work immediately.
        Keyboard.Focus(_reportView);
    }

    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        CloseParentMdiWindow();
    }

    // Forward keys to whichever page is active (report or options)
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The report page is asked first; only one page is hosted at a time, so at most one branch
        // acts.
        if (PageHost.Content is ModernReportView r && r.TryHandleShortcut(e))
        {
            e.Handled = true;
            return;
        }
        if (PageHost.Content is ReportOptionsView o && o.TryHandleShortcut(e))
        {
            e.Handled = true;
        }
    }

    // ── Walk visual tree up to find our MDI child window and close it ──
    private void CloseParentMdiWindow()
    {
        // Walks up from this control until it finds the MDI child window; if none is found,
        // nothing is closed.
        DependencyObject? p = this;
        while (p != null)
        {
            if (p is Windows.MDIChildWindow w) { w.Close(); return; }
            // The logical parent is preferred, and the visual parent is used when there is no
            // logical one, so the walk can continue through templated content.
            p = System.Windows.LogicalTreeHelper.GetParent(p) ?? System.Windows.Media.VisualTreeHelper.GetParent(p);
        }
    }
}
