/*
 * Holds the permission code strings for purchase bill import: view, create, edit, review,
 * transfer, reject, delete and mapping management. Each code begins with the same PURCHASE_IMPORT
 * prefix.
 */
namespace ObtaVex.Services;

public static class PurchaseImportPermissions
{
    public const string View = "PURCHASE_IMPORT_VIEW";

    public const string Create = "PURCHASE_IMPORT_CREATE";

    public const string Edit = "PURCHASE_IMPORT_EDIT";

    public const string Review = "PURCHASE_IMPORT_REVIEW";

    public const string Transfer = "PURCHASE_IMPORT_TRANSFER";

    public const string Reject = "PURCHASE_IMPORT_REJECT";

    public const string Delete = "PURCHASE_IMPORT_DELETE";

    public const string ManageMappings = "PURCHASE_IMPORT_MAPPING_MANAGE";
}
