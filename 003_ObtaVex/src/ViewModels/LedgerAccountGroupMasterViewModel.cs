/*
 * Validates ledger account groups for the shared master screen: code and name must be non-blank,
 * then the code is checked for uniqueness through the base class, excluding the item's own id when
 * editing an existing record.
 */
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;
using System.Threading.Tasks;

namespace ObtaVex.ViewModels
{
    public class LedgerAccountGroupMasterViewModel : MasterViewModelBase<LedgerAccountGroup>
    {
        public LedgerAccountGroupMasterViewModel(IMasterModule masterModule) : base(masterModule)
        {
        }

        protected override async Task<string?> ValidateItemAsync(LedgerAccountGroup item)
        {
            if (string.IsNullOrWhiteSpace(item.Code))
                return "Code is required.";
            
            if (string.IsNullOrWhiteSpace(item.Name))
                return "Name is required.";

            // Check code uniqueness
            var id = GetEntityId(item);
            // An id of zero is treated as a new item, so null is passed and every existing code
            // counts.
            if (!await IsCodeUniqueAsync(item.Code, id == 0 ? null : id))
                return $"Code '{item.Code}' already exists.";

            return null;
        }
    }
}
