using System;
using System.Windows;
using System.Windows.Input;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>ESC closes an edit only when it is the topmost nested edit; otherwise focus moves to the topmost edit.</summary>
public static class MasterEditEscGuard
{
    public static bool TryHandleEscape(DependencyObject? editControl, KeyEventArgs e, Action closeThisEdit)
    {
        if (e.Handled || e.Key != Key.Escape || editControl == null)
            return false;

        // A lower edit never closes itself; it swallows Escape so outer handlers don't act on it.
        if (!MdiNestedEditGuard.IsTopmostEdit(editControl))
        {
            e.Handled = true;
            // With no main window or open child, focus stays where it is.
            if (Application.Current?.MainWindow is MainWindow { } main &&
                main.GetTopMdiChild() is { } mdi)
                MdiNestedEditGuard.FocusEdit(mdi);
            return true;
        }

        closeThisEdit();
        e.Handled = true;
        return true;
    }
}
