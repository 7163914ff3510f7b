/*
 * Checks an Area before the shared master logic accepts it, returning the first error message
 * found, or null when it passes.
 */
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class AreaMasterViewModel : MasterViewModelBase<Area>
{
    public AreaMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(Area item)
    {
        if (string.IsNullOrWhiteSpace(item.Code))
            return "Code is required.";

        if (string.IsNullOrWhiteSpace(item.Name))
            return "Name is required.";

        // An id of 0 becomes null, so no record is excluded from the uniqueness check.
        int excludeId = GetEntityId(item);
        if (!await IsCodeUniqueAsync(item.Code, excludeId == 0 ? null : excludeId))
            return $"Code '{item.Code}' already exists.";

        return null;
    }
}
