/*
 * Validates a MainFirm for the shared master base class, checking required fields, then tax
 * identifiers, then code uniqueness, and returning the first failure or null.
 */
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class MainFirmMasterViewModel : MasterViewModelBase<MainFirm>
{
    public MainFirmMasterViewModel(IMasterModule masterModule)
        : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(MainFirm item)
    {
        if (item is null)
            return "No item to validate.";

        if (string.IsNullOrWhiteSpace(item.Code))
            return "Code is required.";

        if (string.IsNullOrWhiteSpace(item.Name))
            return "Firm Name is required.";

        // GSTIN is checked only when entered; a blank value passes.
        if (!string.IsNullOrWhiteSpace(item.GSTNo) && !GstIdentityValidator.IsValidGstin(item.GSTNo))
            return "GSTIN is invalid. Check state code, PAN pattern, 'Z' at position 14 and checksum.";

        // Only the length of PAN is checked, so a blank value passes and a 9-character value
        // fails.
        if (!string.IsNullOrWhiteSpace(item.PAN) && item.PAN.Length != 10)
            return "PAN must be exactly 10 characters.";

        // An id of 0 checks against all codes; otherwise the item's own id is excluded.
        var excludeId = GetEntityId(item);
        if (!await IsCodeUniqueAsync(item.Code, excludeId != 0 ? excludeId : null))
            return $"Code '{item.Code}' already exists.";

        return null;
    }
}
