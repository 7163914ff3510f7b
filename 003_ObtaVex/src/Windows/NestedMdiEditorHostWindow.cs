using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace ObtaVex.Windows;

/// <summary>
/// Hosts an MDI editor inside an owned window.
/// </summary>
internal sealed class NestedMdiEditorHostWindow : Window
{
    private bool _closingHost;

    public NestedMdiEditorHostWindow(Window owner, MDIChildWindow editor)
    {
        Owner = owner;
        Title = editor.Title;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.ThreeDBorderWindow;
        ResizeMode = ResizeMode.NoResize;
        // Take 94% of the work area, clamped to 820..1280 wide and 620..900 high; a 1000-wide work
        // area gives 940.
        Width = Math.Max(820, Math.Min(SystemParameters.WorkArea.Width * 0.94, 1280));
        Height = Math.Max(620, Math.Min(SystemParameters.WorkArea.Height * 0.94, 900));
        // NaN clears any fixed size the editor carried, so it stretches to fill this host.
        editor.Width = double.NaN;
        editor.Height = double.NaN;
        editor.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.VerticalAlignment = VerticalAlignment.Stretch;
        Content = editor;
        editor.Closed += (_, _) => CloseAfterEditor();
    }

    private void CloseAfterEditor()
    {
        // Runs once, and only after load; the flag stops a second Closed or the host's own Close
        // from re-entering.
        if (!IsLoaded || _closingHost)
            return;
        _closingHost = true;
        // The editor is detached and the owner released first so that Close cannot fail on either;
        // each step swallows its own error so the rest still run.
        try { Content = null; }
        catch { }
        try { Owner = null; }
        catch { }
        try { Close(); }
        catch { }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Dropping the owner before closing applies to every close path, not only the one started
        // by the editor.
        try { Owner = null; }
        catch { }
        base.OnClosing(e);
    }

    /// <summary>
    /// Chooses the window that should own helper popups when an editor opens directly from a master screen.
    /// The active master wins; otherwise the last visible master window is used for the common one-child-at-a-time case.
    /// </summary>
    public static MasterSelectionWindow? FindActiveHelpOwner()
    {
        var masters = Application.Current?.Windows
            .OfType<MasterSelectionWindow>()
            .Where(window => window.IsLoaded && window.IsVisible)
            .ToList();

        if (masters is null || masters.Count == 0)
            return null;

        // Prefers the active master, then the last master that owns a visible window, then the
        // last visible master.
        return masters.FirstOrDefault(window => window.IsActive)
            ?? masters.LastOrDefault(window => Application.Current!.Windows.OfType<Window>()
                .Any(other => other.IsVisible && other.Owner == window))
            ?? masters[^1];
    }
}
