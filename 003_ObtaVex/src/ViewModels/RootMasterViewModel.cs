/*
 * Validates a Root for the shared master base. Blank code, blank name, then duplicate code are
 * checked in that order, and the first failure's message is returned; null means valid.
 */
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels
{
    public class RootMasterViewModel : MasterViewModelBase<Root>
    {
        public RootMasterViewModel(IMasterModule masterModule) : base(masterModule) { }

        protected override async Task<string> ValidateItemAsync(Root item)
        {
            if (string.IsNullOrWhiteSpace(item.Code)) return "Code is required.";
            if (string.IsNullOrWhiteSpace(item.Name)) return "Name is required.";
            // A nonzero id from GetEntityId is passed on as is, but an id of 0 becomes null, so an
            // item without an id is checked with no id given.
            if (!await IsCodeUniqueAsync(item.Code, GetEntityId(item) is not 0 and var id ? id : null))
                return $"Code '{item.Code}' already exists.";
            return null;
        }
    }
}
