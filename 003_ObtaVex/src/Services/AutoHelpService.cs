/*
 * Attaches keyboard-driven lookup help to editable ComboBoxes and to TextBoxes. Help opens on F1,
 * on Enter without a valid combo selection, or after a pause in typing. Per-control state sits in
 * ConditionalWeakTables keyed by the control, so the tables do not keep controls alive. After help
 * closes or a master record is reported selected, typing-triggered help is suppressed for two
 * seconds, so text written by the selection does not reopen it. RequestOpenHelp and
 * TryOpenHelpForFocusedElement let other code run a combo's registered help. The Notify methods
 * extend the suppression window from outside.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObtaVex.Services
{
    public static class AutoHelpService
    {
        /// <summary>
        /// Holds the wrapped help action for each combo. It is the only entry looked up by
        /// RequestOpenHelp and TryOpenHelpForFocusedElement.
        /// </summary>
        private static readonly ConditionalWeakTable<ComboBox, Action> RegisteredHelp = new();
        /// <summary>
        /// Marks combos already set up, so a second AttachAutoHelp call on the same combo adds no
        /// duplicate handlers.
        /// </summary>
        private static readonly ConditionalWeakTable<ComboBox, object?> AttachedCombos = new();
        private static readonly ConditionalWeakTable<ComboBox, ComboHelpState> ComboStates = new();
        private static readonly ConditionalWeakTable<TextBox, object?> AttachedTextBoxes = new();
        private static readonly ConditionalWeakTable<TextBox, TextHelpState> TextBoxStates = new();

        private sealed class ComboHelpState
        {
            /// <summary>
            /// While UtcNow is before this instant, text changes do not schedule help.
            /// </summary>
            public DateTime SuppressTypingHelpUntilUtc;
            /// <summary>
            /// Reentrancy guard: OpenHelp returns at once while this is true.
            /// </summary>
            public bool IsHelpWindowOpen;
        }

        private sealed class TextHelpState
        {
            public DateTime SuppressTypingHelpUntilUtc;
            public bool IsHelpWindowOpen;
        }

        /// <summary>
        /// Makes the combo editable and wires F1, Enter and typing on its template TextBox to
        /// helpAction. That TextBox exists only after the template is applied, which is why
        /// attaching it is retried on Loaded, on GotFocus and after a short delay. Null arguments
        /// or a repeated call do nothing.
        /// </summary>
        public static void AttachAutoHelp(ComboBox comboBox, Action helpAction, Func<int?>? getSelectedId = null)
        {
            if (comboBox == null || helpAction == null)
                return;

            if (AttachedCombos.TryGetValue(comboBox, out _))
                return;

            AttachedCombos.Add(comboBox, comboBox);
            var state = new ComboHelpState();
            ComboStates.Add(comboBox, state);

            comboBox.IsEditable = true;
            comboBox.IsTextSearchEnabled = true;
            comboBox.IsTabStop = true;

            // This wrapper is what external callers run. Unlike OpenHelp it neither sets
            // IsHelpWindowOpen nor catches exceptions, so an exception from helpAction reaches the
            // caller. It still starts the two-second suppression.
            RegisteredHelp.Add(comboBox, () =>
            {
                try
                {
                    helpAction();
                }
                finally
                {
                    state.SuppressTypingHelpUntilUtc = DateTime.UtcNow.AddSeconds(2);
                }
            });

            // Shared by the closures below; lastText lets TextChanged skip events whose text did
            // not actually change.
            DispatcherTimer? helpTimer = null;
            var lastText = string.Empty;
            var textBoxAttached = false;

            // Runs helpAction at most once at a time and swallows its exceptions. Afterwards it
            // suppresses typing help for two seconds. If the combo still has no valid selection,
            // it queues focus back to the combo so the user can keep typing.
            void OpenHelp()
            {
                if (state.IsHelpWindowOpen)
                    return;

                state.IsHelpWindowOpen = true;
                try
                {
                    var selectedId = getSelectedId?.Invoke();
                    if (selectedId == null)
                    {
                        _ = comboBox.SelectedValue;
                    }

                    helpAction();
                }
                catch (Exception)
                {
                }
                finally
                {
                    state.IsHelpWindowOpen = false;
                    state.SuppressTypingHelpUntilUtc = DateTime.UtcNow.AddSeconds(2);

                    if (!MasterComboNavigationHelper.HasValidSelection(comboBox))
                    {
                        RestoreComboFocus(comboBox);
                    }
                }
            }

            void AttachInnerTextBox()
            {
                // Depth-first search for the first TextBox in the combo's visual tree; null until
                // the editable template is applied.
                var textBox = FindVisualChild<TextBox>(comboBox);
                if (textBox == null || textBoxAttached)
                    return;

                textBoxAttached = true;
                lastText = textBox.Text ?? string.Empty;

                textBox.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.F1)
                    {
                        e.Handled = true;
                        OpenHelp();
                        return;
                    }

                    // Enter is intercepted only while the dropdown is closed, leaving dropdown
                    // selection to the ComboBox. Without a valid selection Enter opens help
                    // instead of moving on; otherwise the text is synced to the selection before
                    // navigation.
                    if (e.Key == Key.Enter && !comboBox.IsDropDownOpen)
                    {
                        if (!MasterComboNavigationHelper.HasValidSelection(comboBox))
                        {
                            e.Handled = true;
                            OpenHelp();
                            return;
                        }

                        MasterComboSelectionHelper.SyncEditableText(comboBox);
                        KeyboardService.HandleNavigationKey(e, comboBox);
                        return;
                    }

                    // Tab, Shift+Tab, Left and Up are passed to KeyboardService with the TextBox
                    // as the source. Other modifier combinations with Tab are left alone.
                    if ((e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None) ||
                        (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift) ||
                        e.Key == Key.Left ||
                        e.Key == Key.Up)
                    {
                        KeyboardService.HandleNavigationKey(e, textBox);
                    }
                };

                textBox.GotFocus += (_, _) =>
                {
                    lastText = textBox.Text ?? string.Empty;
                };

                textBox.TextChanged += (_, _) =>
                {
                    if (!textBox.IsFocused)
                        return;

                    // Skips changes made during the two seconds after help or a selection, such as
                    // the combo writing the chosen item's text.
                    if (DateTime.UtcNow < state.SuppressTypingHelpUntilUtc)
                        return;

                    var text = textBox.Text ?? string.Empty;
                    if (text == lastText || string.IsNullOrWhiteSpace(text))
                        return;

                    lastText = text;
                    // Debounce: each change stops the previous timer and starts a new 500 ms one,
                    // so typing "a" then "ab" within 500 ms opens help once, 500 ms after "ab".
                    helpTimer?.Stop();
                    helpTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(500)
                    };

                    helpTimer.Tick += (_, _) =>
                    {
                        helpTimer.Stop();
                        helpTimer = null;

                        // Conditions are checked again at tick time because focus, text or
                        // suppression may have changed during the delay.
                        if (!state.IsHelpWindowOpen &&
                            DateTime.UtcNow >= state.SuppressTypingHelpUntilUtc &&
                            textBox.IsFocused &&
                            !string.IsNullOrWhiteSpace(textBox.Text))
                        {
                            OpenHelp();
                        }
                    };

                    helpTimer.Start();
                };
            }

            // F1 on the combo itself, not only on its inner TextBox, also opens help.
            comboBox.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F1)
                {
                    e.Handled = true;
                    OpenHelp();
                }
            };

            // If the template is not ready yet, one retry runs 50 ms later. Later Loaded or
            // GotFocus events try again.
            void TryAttachInnerTextBox()
            {
                AttachInnerTextBox();

                if (!textBoxAttached)
                {
                    var retryTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(50)
                    };

                    retryTimer.Tick += (_, _) =>
                    {
                        retryTimer.Stop();
                        AttachInnerTextBox();
                    };

                    retryTimer.Start();
                }
            }

            comboBox.Loaded += (_, _) => TryAttachInnerTextBox();

            // A combo that is already loaded will not raise Loaded again, so attachment is
            // attempted immediately.
            if (comboBox.IsLoaded)
            {
                TryAttachInnerTextBox();
            }

            comboBox.GotFocus += (_, _) =>
            {
                lastText = comboBox.Text ?? string.Empty;
                TryAttachInnerTextBox();
            };

            // LostFocus bubbles, so this also runs when the inner TextBox loses focus. It cancels
            // pending typing help and clears the open flag.
            comboBox.LostFocus += (_, _) =>
            {
                helpTimer?.Stop();
                state.IsHelpWindowOpen = false;
            };
        }

        /// <summary>
        /// TextBox variant of AttachAutoHelp. openHelpOnFocus, openHelpOnTyping and canOpenHelp are
        /// optional gates checked on every attempt. A null canOpenHelp or openHelpOnTyping allows
        /// help; a null openHelpOnFocus disables help on focus. Help is skipped whenever
        /// getSelectedId returns a value above zero. Null arguments or a repeated call do nothing.
        /// </summary>
        public static void AttachTextBoxAutoHelp(TextBox textBox, Action helpAction, Func<int?>? getSelectedId = null, Func<bool>? openHelpOnFocus = null, Func<bool>? canOpenHelp = null, Func<bool>? openHelpOnTyping = null)
        {
            if (textBox == null || helpAction == null)
                return;

            if (AttachedTextBoxes.TryGetValue(textBox, out _))
                return;

            AttachedTextBoxes.Add(textBox, textBox);
            var state = new TextHelpState();
            TextBoxStates.Add(textBox, state);

            DispatcherTimer? helpTimer = null;
            var lastText = textBox.Text ?? string.Empty;

            void OpenHelp()
            {
                if (state.IsHelpWindowOpen)
                    return;

                if (canOpenHelp != null && !canOpenHelp())
                    return;

                state.IsHelpWindowOpen = true;
                try
                {
                    helpAction();
                }
                catch (Exception)
                {
                }
                finally
                {
                    state.IsHelpWindowOpen = false;
                    state.SuppressTypingHelpUntilUtc = DateTime.UtcNow.AddSeconds(2);
                    // Resetting lastText after help keeps text written by helpAction from counting
                    // as a new user change.
                    lastText = textBox.Text ?? string.Empty;
                }
            }

            textBox.GotFocus += (_, _) =>
            {
                lastText = textBox.Text ?? string.Empty;

                if (openHelpOnFocus == null || !openHelpOnFocus())
                    return;

                if (DateTime.UtcNow < state.SuppressTypingHelpUntilUtc)
                    return;

                var selectedId = getSelectedId?.Invoke();
                if (selectedId != null && selectedId.Value > 0)
                    return;

                if (canOpenHelp != null && !canOpenHelp())
                    return;

                // Opening is deferred to Input priority, and every gate is checked again inside.
                // Focus, selection or suppression can change before the queued call runs, for
                // example when focus passes straight through this box.
                textBox.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() =>
                    {
                        if (!textBox.IsFocused || state.IsHelpWindowOpen)
                            return;
                        if (DateTime.UtcNow < state.SuppressTypingHelpUntilUtc)
                            return;

                        var sid = getSelectedId?.Invoke();
                        if (sid != null && sid.Value > 0)
                            return;

                        if (canOpenHelp != null && !canOpenHelp())
                            return;

                        if (openHelpOnFocus == null || !openHelpOnFocus())
                            return;

                        OpenHelp();
                    }));
            };

            textBox.TextChanged += (_, _) =>
            {
                if (!textBox.IsFocused)
                    return;

                if (openHelpOnTyping != null && !openHelpOnTyping())
                    return;

                if (DateTime.UtcNow < state.SuppressTypingHelpUntilUtc)
                    return;

                if (canOpenHelp != null && !canOpenHelp())
                    return;

                var text = textBox.Text ?? string.Empty;
                if (text == lastText || string.IsNullOrWhiteSpace(text))
                    return;

                lastText = text;
                helpTimer?.Stop();
                // Same debounce as the combo variant but with 400 ms.
                helpTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };

                helpTimer.Tick += (_, _) =>
                {
                    helpTimer.Stop();
                    helpTimer = null;

                    if (!state.IsHelpWindowOpen &&
                        DateTime.UtcNow >= state.SuppressTypingHelpUntilUtc &&
                        textBox.IsFocused &&
                        !string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        if (openHelpOnTyping != null && !openHelpOnTyping())
                            return;

                        if (canOpenHelp != null && !canOpenHelp())
                            return;

                        // A positive id means a record is already chosen, so typing help stays
                        // closed.
                        var selectedId = getSelectedId?.Invoke();
                        if (selectedId != null && selectedId.Value > 0)
                            return;

                        OpenHelp();
                    }
                };

                helpTimer.Start();
            };

            // Only the pending timer is cancelled; unlike the combo variant, the open flag is left
            // to OpenHelp's finally block.
            textBox.LostFocus += (_, _) =>
            {
                helpTimer?.Stop();
            };
        }

        /// <summary>
        /// Runs the registered wrapper directly, bypassing the reentrancy guard. Unregistered
        /// combos are ignored.
        /// </summary>
        public static void RequestOpenHelp(ComboBox comboBox)
        {
            if (comboBox == null)
                return;

            if (RegisteredHelp.TryGetValue(comboBox, out var help))
            {
                help();
            }
        }

        /// <summary>
        /// Called after a record is chosen so the text the selection writes does not trigger typing
        /// help for two seconds. Combos that were never attached are ignored.
        /// </summary>
        public static void NotifyMasterSelected(ComboBox comboBox)
        {
            if (comboBox == null) return;
            if (ComboStates.TryGetValue(comboBox, out var state))
            {
                state.SuppressTypingHelpUntilUtc = DateTime.UtcNow.AddSeconds(2);
            }
        }

        public static void NotifyTextBoxMasterSelected(TextBox textBox)
        {
            if (textBox == null) return;
            if (TextBoxStates.TryGetValue(textBox, out var state))
            {
                state.SuppressTypingHelpUntilUtc = DateTime.UtcNow.AddSeconds(2);
            }
        }

        /// <summary>
        /// Queues the same restore step four times at different dispatcher priorities. Focus is
        /// then set again after work queued at higher priority has run, and once more when the
        /// dispatcher is idle. Each run does nothing if the combo is unloaded, disabled or not
        /// visible.
        /// </summary>
        private static void RestoreComboFocus(ComboBox comboBox)
        {
            if (comboBox == null) return;

            var dispatcher = comboBox.Dispatcher;

            void Restore()
            {
                if (!comboBox.IsLoaded || !comboBox.IsEnabled || comboBox.Visibility != Visibility.Visible)
                    return;

                var window = Window.GetWindow(comboBox);
                // Activating the owning window first lets keyboard focus land in it.
                if (window != null && window.IsLoaded)
                {
                    window.Activate();
                    window.Focus();
                }

                comboBox.Focus();
                Keyboard.Focus(comboBox);

                var inner = FindVisualChild<TextBox>(comboBox);
                if (inner != null)
                {
                    inner.Focus();
                    Keyboard.Focus(inner);
                    // Selecting existing text means the next keystroke replaces it rather than
                    // appending.
                    if (!string.IsNullOrEmpty(inner.Text))
                        inner.SelectAll();
                }
            }

            dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(Restore));
            dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Restore));
            dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(Restore));
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Restore));
        }

        /// <summary>
        /// Walks up from the focused element, typically the combo's inner TextBox, to the nearest
        /// ComboBox. Returns false if there is none or it has no registered help; only that nearest
        /// combo is checked.
        /// </summary>
        public static bool TryOpenHelpForFocusedElement(DependencyObject? focused)
        {
            var combo = FindAncestor<ComboBox>(focused);
            if (combo == null)
                return false;

            if (!RegisteredHelp.TryGetValue(combo, out var help))
                return false;

            help();
            return true;
        }

        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Pre-order depth-first search returning the first T found; null when the parent is null
        /// or nothing matches.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;

                T? result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
