/*
 * Hides locked masters from pickers, or shows them greyed and not selectable.
 */
namespace ObtaVex.Services;

public enum LockedPickerBehavior
{
    HideLocked,
    ShowGreyNotSelectable
}
