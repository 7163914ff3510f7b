/*
 * Keeps a stack of open MDI edit windows in which only the top one stays enabled. OnEditOpened
 * disables the previous top, pushes the new child and hooks its Closed event. OnEditClosed unwinds
 * the stack to the closed child, then re-enables and focuses the new top. If
 * MasterSelectionPanel.DeferFocusReclaim is set, it leaves the new top locked, and
 * ResumeParentWithoutFocus unlocks it later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    /// <summary>Tracks nested list/print MDI edits so the parent row list stays disabled while a child edit is open.</summary>
    public static class MdiNestedEditGuard
    {
        /// <summary>
        /// Static state shared across the whole application; the top entry is the edit that
        /// currently owns input.
        /// </summary>
        private static readonly Stack<ObtaVex.Windows.MDIChildWindow> Stack = new();

        public static void OnEditOpened(ObtaVex.Windows.MDIChildWindow child)
        {
            if (child == null)
                return;

            if (Stack.Count > 0)
            {
                var parent = Stack.Peek();
                if (!ReferenceEquals(parent, child))
                    parent.IsEnabled = false;
            }

            // Opening the current top again does not push a duplicate.
            if (Stack.Count == 0 || !ReferenceEquals(Stack.Peek(), child))
                Stack.Push(child);

            // Removing the handler before adding it keeps exactly one handler when the same child
            // is opened more than once.
            child.Closed -= OnEditClosed;
            child.Closed += OnEditClosed;
            FocusEdit(child);
        }

        private static void OnEditClosed(object? sender, EventArgs e)
        {
            if (sender is not ObtaVex.Windows.MDIChildWindow child)
                return;

            child.Closed -= OnEditClosed;

            // Pops down to and including the closed child, re-enabling anything that sat above it.
            // If the child was never on the stack, the whole stack is emptied.
            while (Stack.Count > 0)
            {
                var top = Stack.Pop();
                if (ReferenceEquals(top, child))
                    break;

                top.IsEnabled = true;
            }

            if (Stack.Count == 0)
                return;

            var parent = Stack.Peek();
            // While this flag is set, the parent stays disabled and gets no focus.
            if (MasterSelectionPanel.DeferFocusReclaim)
            {
                parent.IsEnabled = false;
                return;
            }

            parent.IsEnabled = true;
            FocusEdit(parent);
        }

        /// <summary>Unlocks the parent list without stealing focus.</summary>
        public static void ResumeParentWithoutFocus()
        {
            if (Stack.Count == 0)
                return;

            Stack.Peek().IsEnabled = true;
        }

        /// <summary>
        /// Unknown cases count as topmost: a null control, an empty stack, or a control outside any
        /// MDI child all return true.
        /// </summary>
        public static bool IsTopmostEdit(DependencyObject? editControl)
        {
            if (editControl == null)
                return true;

            if (Stack.Count == 0)
                return true;

            var owner = FindMdiHost(editControl);
            if (owner == null)
                return true;

            return ReferenceEquals(owner, Stack.Peek());
        }

        public static void FocusEdit(ObtaVex.Windows.MDIChildWindow? child)
        {
            if (child == null)
                return;

            void BringForward()
            {
                // Skips a child that has been removed from its MDI host.
                if (child.Parent == null)
                    return;

                if (Application.Current?.MainWindow is MainWindow main)
                {
                    main.Activate();
                    main.ActivateMdiChild(child, true);
                }

                EnsureContentAttached(child);

                // Focus is applied only once the content root is loaded and enabled. Early calls
                // do nothing, and the later queued calls take over.
                if (child.ChildContent is not FrameworkElement root || !root.IsLoaded)
                    return;

                if (!root.IsEnabled)
                    return;

                System.Windows.Input.Keyboard.Focus(root);
                MasterEntryFocusHelper.FocusInitial(root);
            }

            BringForward();
            // The same step is queued at four later dispatcher priorities. This reapplies focus
            // after loading, pending input and idle work that could otherwise move it.
            var dispatcher = child.Dispatcher;
            dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(BringForward));
            dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(BringForward));
            dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(BringForward));
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(BringForward));
        }

        private static void EnsureContentAttached(ObtaVex.Windows.MDIChildWindow child)
        {
            if (child.ChildContent == null)
                return;

            child.AttachChildContentIfNeeded();
        }

        private static ObtaVex.Windows.MDIChildWindow? FindMdiHost(DependencyObject? current)
        {
            while (current != null)
            {
                if (current is ObtaVex.Windows.MDIChildWindow child)
                    return child;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
