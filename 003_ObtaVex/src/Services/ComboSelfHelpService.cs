/*
 * Turns a WPF ComboBox into an editable field fed from a history list, and offers the same values
 * in a separate pick window. Attach wires focus, typing and key events so the history is re-read,
 * cleaned and shown in the dropdown. Each Attach call keeps its own timer and attach flag in
 * closures. Pressing F8 calls ShowPickList, which lists the cleaned values in a selection window
 * built over a database context and writes the chosen value into the combo's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObtaVex.Data;
using ObtaVex.Windows;
using ColumnDefinition = ObtaVex.Windows.ColumnDefinition;

namespace ObtaVex.Services;

public static class ComboSelfHelpService
{
    public static void Attach(
        ComboBox comboBox,
        Func<IReadOnlyList<string>> getHistory,
        string pickTitle)
    {
        // Null inputs return without wiring anything, leaving the combo unchanged.
        if (comboBox is null || getHistory is null)
            return;

        comboBox.IsEditable = true;
        comboBox.IsTextSearchEnabled = true;
        comboBox.StaysOpenOnEdit = true;

        DispatcherTimer? typeTimer = null;
        bool textBoxAttached = false;

        void RefreshContent()
        {
            // Example: history ["b", "A", "a", " "] becomes ["A", "b"]; the blank is dropped, "a"
            // counts as a duplicate of the earlier "A", and sorting ignores case.
            var items = getHistory()
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToList();
            comboBox.ItemsSource = items;
        }

        void TryAttachTextBox()
        {
            var textBox = FindVisualChild<TextBox>(comboBox);
            // The editable TextBox exists only once the template is applied, so an early call
            // finds none and a later one retries. The flag stops a second TextChanged handler
            // being added.
            if (textBox is null || textBoxAttached)
                return;

            textBoxAttached = true;
            textBox.TextChanged += (_, _) =>
            {
                // Text changes made while the box lacks focus, such as ones set from code, are
                // ignored.
                if (!textBox.IsFocused)
                    return;

                RefreshContent();

                // Each change replaces the timer, so the dropdown opens only after 200 ms without
                // further typing.
                typeTimer?.Stop();
                typeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                typeTimer.Tick += (_, _) =>
                {
                    typeTimer.Stop();
                    if (textBox.IsFocused && comboBox.Items.Count > 0)
                        comboBox.IsDropDownOpen = true;
                };
                typeTimer.Start();
            };
        }

        comboBox.Loaded += (_, _) => TryAttachTextBox();
        // If the combo is already loaded, the Loaded event has passed, so attach now.
        if (comboBox.IsLoaded)
            TryAttachTextBox();

        comboBox.GotFocus += (_, _) =>
        {
            RefreshContent();
            TryAttachTextBox();
            if (comboBox.Items.Count > 0)
                comboBox.IsDropDownOpen = true;
        };

        comboBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F8)
            {
                // Marking F8 handled keeps the key from reaching the combo itself.
                e.Handled = true;
                ShowPickList(comboBox, getHistory, pickTitle);
            }
            else if (e.Key == Key.Down && !comboBox.IsDropDownOpen)
            {
                // Down opens a closed, non-empty list; on an empty list the key stays unhandled
                // and normal handling applies.
                RefreshContent();
                if (comboBox.Items.Count > 0)
                {
                    comboBox.IsDropDownOpen = true;
                    e.Handled = true;
                }
            }
        };
    }

    public static void ShowPickList(
        ComboBox comboBox,
        Func<IReadOnlyList<string>> getHistory,
        string pickTitle)
    {
        if (comboBox is null || getHistory is null)
            return;

        var distinct = getHistory()
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing to pick, no window or database context is created.
        if (distinct.Count == 0)
            return;

        var theme = new ThemeService();
        // The context is disposed when this method returns, after ShowSelectionWindow has
        // returned.
        using var db = MasterDbContextFactory.Create();
        var selection = new MasterSelectionService(db, theme);

        var columns = new List<ColumnDefinition>
        {
            new() { Header = "Value", PropertyName = "Value", PropertyType = typeof(string), Width = new DataGridLength(1, DataGridLengthUnitType.Star) }
        };

        // Wrapping each string gives the grid's single column a Value property to bind.
        var items = distinct.Select(v => new StringPickItem(v)).Cast<object>().ToList();

        // The current text, trimmed, seeds the search; blank text passes null.
        var picked = selection.ShowSelectionWindow(
            pickTitle,
            items,
            columns,
            initialSearchText: string.IsNullOrWhiteSpace(comboBox.Text) ? null : comboBox.Text.Trim()) as StringPickItem;

        // A cancelled pick, or any result that is not a StringPickItem, leaves the text unchanged.
        if (picked is not null)
            comboBox.Text = picked.Value;
    }

    /// <summary>
    /// Depth-first search returning the first match in child order; the parent itself is not
    /// tested.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
            return null;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                return match;

            var nested = FindVisualChild<T>(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    private sealed class StringPickItem
    {
        public StringPickItem(string value) => Value = value;
        public string Value { get; }
    }
}
