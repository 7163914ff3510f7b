using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>Checks made before focus leaves a master lookup combo.</summary>
public static class MasterComboNavigationHelper
{
    /// <summary>
    /// True when an item is selected and, for an editable combo, the text still names that item;
    /// text typed after the pick that matches no item is not a valid selection.
    /// </summary>
    public static bool HasValidSelection(ComboBox combo)
    {
        if (combo?.SelectedItem is null)
            return false;

        if (!combo.IsEditable)
            return true;

        return string.Equals(
            (combo.Text ?? string.Empty).Trim(),
            MasterComboSelectionHelper.DisplayText(combo, combo.SelectedItem).Trim(),
            StringComparison.OrdinalIgnoreCase);
    }
}
