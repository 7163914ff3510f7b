/*
 * Runs the item group master screen using the shared base flow. Validation requires a code and a
 * name, then checks that the code is unique. It returns the first failing message, or null.
 */
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class ItemGroupMasterViewModel : MasterViewModelBase<ItemGroup>
{
    public ItemGroupMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(ItemGroup item)
    {
        if (string.IsNullOrWhiteSpace(item.Code))
            return "Code is required.";
        if (string.IsNullOrWhiteSpace(item.Name))
            return "Name is required.";

        int excludeId = GetEntityId(item);
        // An id of 0 is sent as null, so no id is excluded from the check.
        if (!await IsCodeUniqueAsync(item.Code, excludeId != 0 ? excludeId : null))
            return $"Code '{item.Code}' already exists.";

        return null;
    }
}
