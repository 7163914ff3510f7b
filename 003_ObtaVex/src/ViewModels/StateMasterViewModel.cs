/*
 * Validates State records before the shared master base class saves them; loading, saving and the
 * uniqueness lookup are inherited. Checks run in a fixed order and the first failure message is
 * returned, with null meaning valid.
 */
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// ViewModel for State master CRUD operations.
    /// </summary>
    public class StateMasterViewModel : MasterViewModelBase<State>
    {
        public StateMasterViewModel(IMasterModule masterModule)
            : base(masterModule)
        {
        }

        protected override async Task<string?> ValidateItemAsync(State item)
        {
            if (string.IsNullOrWhiteSpace(item.Code))
            {
                return "Code is required.";
            }

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                return "Name is required.";
            }

            // A zero id is passed as null instead of 0, so an unsaved record is checked against
            // all codes, while a saved record passes its own id to the lookup.
            var entityId = GetEntityId(item);
            if (!await IsCodeUniqueAsync(item.Code, entityId != 0 ? entityId : null))
            {
                return $"Code '{item.Code}' already exists.";
            }

            return null;
        }
    }
}
