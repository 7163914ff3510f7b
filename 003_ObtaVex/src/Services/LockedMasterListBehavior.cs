/*
 * Shows locked masters greyed but editable in lists, or hides them.
 */
namespace ObtaVex.Services;

public enum LockedMasterListBehavior
{
    ShowGreyAllowEdit,
    HideLocked
}
