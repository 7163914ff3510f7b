/*
 * Decides whether a master record is locked, meaning it has a public bool IsActive set to false,
 * and applies that to master lists, pickers and grid rows. The list and picker behaviours are
 * re-read from ThemeService settings on every access, so a changed setting applies from the next
 * call.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObtaVex.ViewModels;

namespace ObtaVex.Services;

public static class MasterLockService
{
    public const string ActiveCheckboxLabel = "Active (uncheck to lock)";
    public const string ActiveCheckboxTooltip =
        "When unchecked, the record is locked: hidden or grey in lists per Firm settings. Open the master from the menu to unlock.";

    public static LockedMasterListBehavior MasterListBehavior =>
        new ThemeService().GetSettings().LockedMasterListBehavior;

    public static LockedPickerBehavior PickerBehavior =>
        new ThemeService().GetSettings().LockedPickerBehavior;

    /// <summary>
    /// Uses reflection: a null item, no public instance IsActive, or an IsActive that is not
    /// exactly bool (a bool? fails the check) all count as not locked.
    /// </summary>
    public static bool IsEntityLocked(object? item)
    {
        if (item == null) return false;
        var prop = item.GetType().GetProperty("IsActive", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (prop?.PropertyType != typeof(bool)) return false;
        var value = prop.GetValue(item);
        return value is bool b && !b;
    }

    /// <summary>
    /// The source is enumerated once into a list; with HideLocked the Where over that list stays
    /// lazy, so locked items are dropped only when the caller enumerates.
    /// </summary>
    public static IEnumerable<T> FilterForMasterList<T>(IEnumerable<T> source) where T : class
    {
        var list = source.ToList();
        if (MasterListBehavior != LockedMasterListBehavior.HideLocked)
            return list;
        return list.Where(i => !IsEntityLocked(i));
    }

    /// <summary>
    /// Always returns a fresh list; only HideLocked removes locked items, and every other behaviour
    /// keeps them.
    /// </summary>
    public static List<object> FilterForPicker(IEnumerable<object> source)
    {
        var list = source.ToList();
        return PickerBehavior switch
        {
            LockedPickerBehavior.HideLocked => list.Where(i => !IsEntityLocked(i)).ToList(),
            _ => list
        };
    }

    private static readonly Brush LockedRowBrush =
        new SolidColorBrush(Color.FromRgb(232, 232, 232));
    private static readonly Brush LockedRowForeground =
        new SolidColorBrush(Color.FromRgb(117, 117, 117));

    /// <summary>Apply or clear grey row tint when item is locked.</summary>
    public static void ApplyLockedRowStyle(DataGridRow row, object? item)
    {
        // Clearing first matters when a row is reused for another item: without it, a row that
        // once showed a locked item would keep the grey italic look.
        row.ClearValue(Control.BackgroundProperty);
        row.ClearValue(Control.ForegroundProperty);
        row.ClearValue(Control.FontStyleProperty);
        row.ClearValue(Control.FontWeightProperty);
        if (!IsEntityLocked(item))
            return;
        row.Background = LockedRowBrush;
        row.Foreground = LockedRowForeground;
        row.FontStyle = FontStyles.Italic;
    }

    /// <summary>Control picker selection respecting LockedPickerBehavior.</summary>
    public static bool CanSelectInPicker(object? item, out string message)
    {
        // The message stays empty whenever true is returned; only a locked item under
        // ShowGreyNotSelectable is refused.
        message = string.Empty;
        if (!IsEntityLocked(item)) return true;
        if (PickerBehavior == LockedPickerBehavior.ShowGreyNotSelectable)
        {
            message = "This record is locked (inactive). Open its master screen and check Active to unlock.";
            return false;
        }
        return true;
    }

    public static void ConfigureActiveCheckbox(CheckBox checkBox)
    {
        checkBox.Content = ActiveCheckboxLabel;
        checkBox.ToolTip = ActiveCheckboxTooltip;
    }

    /// <summary>Email fields: do not force caps; show the multiple-email tooltip.</summary>
    public static void ConfigureEmailTextBox(TextBox textBox)
    {
        InputService.SetPreserveCase(textBox, true);
        textBox.ToolTip = MultiEmailService.TooltipText;
    }
}
