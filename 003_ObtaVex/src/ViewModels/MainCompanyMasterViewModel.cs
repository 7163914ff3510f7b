/*
 * Validates a MainCompany for the shared master base class, returning the first failing message or
 * null when every check passes.
 */
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class MainCompanyMasterViewModel : MasterViewModelBase<MainCompany>
{
    public MainCompanyMasterViewModel(IMasterModule masterModule)
        : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(MainCompany item)
    {
        if (string.IsNullOrWhiteSpace(item.Code))
            return "Code is required.";

        if (string.IsNullOrWhiteSpace(item.Name))
            return "Name is required.";

        // An id of 0 passes null, so the code is checked against all records; any other id is
        // excluded so the item's own code is not counted as a clash.
        var excludeId = GetEntityId(item);
        if (!await IsCodeUniqueAsync(item.Code, excludeId != 0 ? excludeId : null))
            return $"Code '{item.Code}' already exists.";

        return null;
    }
}
