/*
 * Moves keyboard focus along an ordered list of query-panel fields, wrapping around and skipping
 * elements that are hidden, disabled or refuse focus.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Views.Reports
{
    // Report query-panel field chain: steps focus through visible, enabled inputs.
    internal static class ReportOptionsFieldNavigator
    {
        public static void FocusFirst(IReadOnlyList<UIElement> order)
        {
            foreach (var element in order)
                if (TryFocus(element))
                    return;
        }

        /// <summary>
        /// With four elements and focus inside index 2, it tries 3, 0, 1, then 2. The current field
        /// comes last, so it is refocused when it is the only one that can take focus. With no
        /// focused field in the list, it starts from 0.
        /// </summary>
        public static void MoveNext(IReadOnlyList<UIElement> order)
        {
            if (order.Count == 0)
                return;

            var current = FindCurrentIndex(order);
            for (var step = 1; step <= order.Count; step++)
            {
                var next = order[(current + step) % order.Count];
                if (TryFocus(next))
                    return;
            }
        }

        /// <summary>
        /// An element matches when focus is on it or on one of its visual descendants, such as the
        /// text box inside a date picker.
        /// </summary>
        private static int FindCurrentIndex(IReadOnlyList<UIElement> order)
        {
            if (Keyboard.FocusedElement is not DependencyObject focused)
                return -1;

            for (var i = 0; i < order.Count; i++)
            {
                if (ReferenceEquals(order[i], focused) || IsAncestorOf(order[i], focused))
                    return i;
            }

            return -1;
        }

        private static bool IsAncestorOf(DependencyObject ancestor, DependencyObject node)
        {
            for (DependencyObject? current = node; current != null; current = VisualTreeHelper.GetParent(current))
                if (ReferenceEquals(current, ancestor))
                    return true;
            return false;
        }

        /// <summary>
        /// Composite fields are judged by IsKeyboardFocusWithin, since focus lands on a part inside
        /// them; other elements use the result of Focus.
        /// </summary>
        private static bool TryFocus(UIElement element)
        {
            if (element.Visibility != Visibility.Visible || !element.IsEnabled)
                return false;

            if (element is ReportMultiPickField pick)
            {
                pick.FocusInput();
                return pick.IsKeyboardFocusWithin;
            }

            if (element is DatePicker datePicker)
            {
                datePicker.Focus();
                return datePicker.IsKeyboardFocusWithin;
            }

            return element.Focus();
        }
    }
}
