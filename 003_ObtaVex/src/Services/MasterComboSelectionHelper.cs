using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Keeps editable master lookup combos consistent: the shown text follows the selected item, and
/// selections survive a reload of the lists.
/// </summary>
public static class MasterComboSelectionHelper
{
    /// <summary>Sets the editable text to the selected item's display text.</summary>
    public static void SyncEditableText(ComboBox combo)
    {
        if (combo is null || !combo.IsEditable || combo.SelectedItem is null)
            return;

        var text = DisplayText(combo, combo.SelectedItem);
        if (!string.Equals(combo.Text, text, StringComparison.Ordinal))
            combo.Text = text;
    }

    /// <summary>The selected value of each combo, to put back after their lists are reloaded.</summary>
    public static IReadOnlyList<(ComboBox Combo, object? Value)> CaptureSelections(params ComboBox[] combos)
        => combos.Where(combo => combo is not null).Select(combo => (combo, combo.SelectedValue)).ToList();

    public static void RestoreSelections(IReadOnlyList<(ComboBox Combo, object? Value)> selections)
    {
        foreach (var (combo, value) in selections)
        {
            combo.SelectedValue = value;
            SyncEditableText(combo);
        }
    }

    /// <summary>The text typed in the combo, trimmed.</summary>
    public static string GetSearchText(ComboBox combo)
        => (combo?.Text ?? string.Empty).Trim();

    /// <summary>
    /// Text to filter the help window with: what the user typed, or empty when the text is just the
    /// selected item's name, so the window opens on the full list positioned at that item.
    /// </summary>
    public static string ResolveHelpSearchText(ComboBox combo)
    {
        var text = GetSearchText(combo);
        if (text.Length > 0 && combo.SelectedItem is not null &&
            string.Equals(text, DisplayText(combo, combo.SelectedItem).Trim(), StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return text;
    }

    /// <summary>The item's text as the combo shows it: its DisplayMemberPath property, else ToString.</summary>
    internal static string DisplayText(ComboBox combo, object item)
    {
        var path = combo.DisplayMemberPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            object? value = item;
            foreach (var part in path.Split('.'))
            {
                value = value?.GetType().GetProperty(part)?.GetValue(value);
            }

            return value?.ToString() ?? string.Empty;
        }

        return item.ToString() ?? string.Empty;
    }
}
