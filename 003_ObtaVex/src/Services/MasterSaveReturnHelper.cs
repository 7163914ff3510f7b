/*
 * After a save, closes the edit window, runs the caller's return-to-parent callback, shows a save
 * confirmation owned by the help window and then pulls keyboard focus back to it. When a loaded
 * nested editor host exists, only the closing happens at once, and the callback, toast and focus
 * reclaim are posted to the dispatcher at ApplicationIdle. Otherwise all of it runs at once.
 * MasterSelectionPanel.DeferFocusReclaim is set at the start and cleared, together with
 * MdiNestedEditGuard.ResumeParentWithoutFocus, only after the toast step of whichever path ran.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Shared return-to-help behaviour after saving from a F5 form launched by F3.
/// </summary>
public static class MasterSaveReturnHelper
{
    /// <summary>
    /// Closes the edit window, returns to help, then shows the save confirmation.
    /// Nested F5 hosts close before the help reclaim so no save toast sits on the help list.
    /// </summary>
    public static void AfterSuccessfulSave(
        string successMessage,
        Action closeEditWindow,
        Action returnToParent,
        Action<int>? returnToParentWithId = null,
        int savedId = 0)
    {
        // Set before any window closes. The finally below clears it on the direct path, and the
        // scheduled callback clears it on the nested path.
        MasterSelectionPanel.DeferFocusReclaim = true;
        Window? helpOwner = null;
        var messageDeferred = false;
        try
        {
            var nestedHost = FindOpenNestedEditorHost();
            if (nestedHost != null)
            {
                // The owner is read before the host is closed. If the host has no owner, the
                // general help-window search is used.
                helpOwner = nestedHost.Owner ?? FindHelpWindow();
                CloseNestedEditorHost(nestedHost);
                try
                {
                    closeEditWindow();
                }
                catch
                {
                    // Dialog teardown may race with window close.
                }

                // The return callback runs inside the deferred work, after the nested host has
                // unwound, not here.
                ScheduleNestedHelpSaveToast(successMessage, helpOwner, () =>
                {
                    if (savedId > 0 && returnToParentWithId != null)
                        returnToParentWithId(savedId);
                    else
                        returnToParent?.Invoke();
                });
                // Hands clearing of the flag to the scheduled callback, so the finally skips it
                // and the early return skips the focus reclaim below.
                messageDeferred = true;
                return;
            }

            closeEditWindow();

            // A positive id with an id callback wins: savedId 42 calls returnToParentWithId(42).
            // savedId 0 falls back to returnToParent, and if that is null nothing runs.
            if (savedId > 0 && returnToParentWithId != null)
                returnToParentWithId(savedId);
            else
                returnToParent?.Invoke();

            // The lookup runs after the return callback, so it sees the windows as they are after
            // returning.
            helpOwner = FindHelpWindow();
            if (helpOwner?.Content is MasterSelectionPanel panel)
            {
                panel.PrepareHostForSaveMessage();
            }
            else if (helpOwner != null)
            {
                MasterSelectionPanel.EnsureHelpHostVisible(helpOwner, activate: true);
            }

            FormShortcutService.EnsureMainWindowRestored();
            FormShortcutService.ShowSaveSuccess(successMessage, owner: helpOwner);
        }
        finally
        {
            // On the direct path the flag is cleared even if a callback above throws, and the
            // exception still propagates.
            if (!messageDeferred)
            {
                MasterSelectionPanel.DeferFocusReclaim = false;
                MdiNestedEditGuard.ResumeParentWithoutFocus();
            }
        }

        if (messageDeferred)
            return;

        FormShortcutService.EnsureMainWindowRestored();

        ReclaimHelpFocusAfterSave(helpOwner);
    }

    /// <summary>
    /// Dialog host closes first; the save toast runs after the nested window has fully unwound.
    /// </summary>
    private static void ScheduleNestedHelpSaveToast(
        string successMessage,
        Window? helpOwner,
        Action? afterDialogUnwound = null)
    {
        // Prefers the application dispatcher, then the owner's, then the current thread's.
        var appDis = System.Windows.Application.Current?.Dispatcher;
        var dis = appDis ?? (helpOwner?.Dispatcher ?? Dispatcher.CurrentDispatcher);
        // ApplicationIdle runs after pending input, layout and render work, so the host's close is
        // processed before the toast.
        dis.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            try
            {
                try
                {
                    // A failing return callback is shown as a warning box instead of thrown, so
                    // the toast, focus and flag reset still run.
                    afterDialogUnwound?.Invoke();
                }
                catch (Exception callbackEx)
                {
                    MessageBox.Show(
                        callbackEx.Message,
                        "Save",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // If no owner was captured, the help window is looked up again after the callback
                // ran.
                helpOwner ??= FindHelpWindow();
                if (helpOwner?.Content is MasterSelectionPanel panel)
                {
                    panel.PrepareHostForSaveMessage();
                }
                else if (helpOwner != null)
                {
                    MasterSelectionPanel.EnsureHelpHostVisible(helpOwner, activate: true);
                }

                FormShortcutService.EnsureMainWindowRestored();
                FormShortcutService.ShowSaveSuccess(successMessage, owner: helpOwner);
                FormShortcutService.EnsureMainWindowRestored();

                ReclaimHelpFocusAfterSave(helpOwner);
            }
            finally
            {
                // Always runs, so the flag is not left set if the toast or focus step throws.
                MasterSelectionPanel.DeferFocusReclaim = false;
                MdiNestedEditGuard.ResumeParentWithoutFocus();
            }
        });
    }

    private static void CloseNestedEditorHost(NestedMdiEditorHostWindow nestedHost)
    {
        try
        {
            // Each teardown step has its own try, so a failure while detaching content does not
            // stop the close attempt.
            nestedHost.Content = null;
        }
        catch
        {
            // Clearing embedded content is best-effort during dialog teardown.
        }

        try
        {
            if (nestedHost.IsLoaded)
                nestedHost.Close();
        }
        catch
        {
            // Dialog may already be tearing down after save.
        }
    }

    private static NestedMdiEditorHostWindow? FindOpenNestedEditorHost()
    {
        var windows = System.Windows.Application.Current?.Windows
            .OfType<NestedMdiEditorHostWindow>()
            .Where(w => w.IsLoaded)
            .ToList();
        if (windows == null || windows.Count == 0)
            return null;

        // Prefers the active host. Otherwise the deepest owner chain wins: a host owned by a host
        // owned by the main window (depth 2) beats depth 1, and ties keep Windows order.
        return windows.FirstOrDefault(w => w.IsActive) ?? windows
            .OrderByDescending(OwnerDepth)
            .First();
    }

    private static int OwnerDepth(Window window)
    {
        var depth = 0;
        // A window with no owner has depth 0, and the walk stops at 20 owners.
        for (var owner = window.Owner; owner != null && depth < 20; depth++, owner = owner.Owner)
        {
            // walk owner chain
        }

        return depth;
    }

    /// <summary>
    /// Keeps keyboard focus on the help grid after a save-driven return.
    /// </summary>
    internal static void ReclaimHelpFocusAfterSave(Window? helpOwner)
    {
        helpOwner ??= FindHelpWindow();
        if (helpOwner is not { } window)
            return;

        // Runs now and again at Input, Loaded, ContextIdle and ApplicationIdle priority, so later
        // layout or input work that moves focus is overridden.
        ReclaimNow();

        var dis = window.Dispatcher;
        dis.BeginInvoke(DispatcherPriority.Input, ReclaimNow);
        dis.BeginInvoke(DispatcherPriority.Loaded, ReclaimNow);
        dis.BeginInvoke(DispatcherPriority.ContextIdle, ReclaimNow);
        dis.BeginInvoke(DispatcherPriority.ApplicationIdle, ReclaimNow);

        return;

        void ReclaimNow()
        {
            // The window may have closed between queued callbacks.
            if (!window.IsLoaded)
                return;

            try
            {
                // A panel host delegates focusing to the panel. Any other host is made visible,
                // activated and focused directly.
                if (window.Content is MasterSelectionPanel panel)
                    panel.FocusAfterNestedSave();
                else
                {
                    MasterSelectionPanel.EnsureHelpHostVisible(window, true);
                    window.Activate();
                    window.Focus();
                }
            }
            catch (InvalidOperationException)
            {
                // Host closed between dispatcher callbacks.
            }
        }
    }

    internal static void ReclaimHelpFocus(Window? helpOwner) =>
        ReclaimHelpFocusAfterSave(helpOwner);

    private static Window? FindHelpWindow()
    {
        // First choice is a loaded, visible, active window whose content is the help panel.
        var activeHelp = System.Windows.Application.Current?.Windows
            .Cast<Window>()
            .Where(window => window.IsLoaded
                             && window.Content is MasterSelectionPanel)
            .Where(window => window.IsVisible)
            .FirstOrDefault(window => window.IsActive);
        if (activeHelp != null)
            return activeHelp;

        // Second choice is the window holding the last active panel, if it is still loaded and
        // still shows a panel. Visibility is not required here.
        var lastOpened = MasterSelectionPanel.LastActiveHelpPanel;
        if (lastOpened != null)
        {
            var owner = Window.GetWindow(lastOpened);
            if (owner is { IsLoaded: true } && owner.Content is MasterSelectionPanel)
                return owner;
        }

        // Fallback among loaded panel windows prefers Left above -10000 (true sorts first), then
        // visible, then active. It is null when no such window exists.
        return System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .Where(w => w.IsLoaded && w.Content is MasterSelectionPanel)
            .OrderByDescending(w => w.Left > -10_000)
            .ThenByDescending(w => w.IsVisible)
            .ThenByDescending(w => w.IsActive)
            .FirstOrDefault();
    }

}
