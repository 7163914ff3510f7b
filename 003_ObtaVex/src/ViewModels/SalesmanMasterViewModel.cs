/*
 * Adds salesman validation on top of the shared master base, which supplies the CRUD. A salesman
 * needs a non-blank code and name, and no other record may hold that code.
 */
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// ViewModel for Salesman master entry with full CRUD support.
    /// </summary>
    public class SalesmanMasterViewModel : MasterViewModelBase<Salesman>
    {
        public SalesmanMasterViewModel(IMasterModule masterModule)
            : base(masterModule)
        {
        }

        protected override async Task<string?> ValidateItemAsync(Salesman item)
        {
            if (string.IsNullOrWhiteSpace(item.Code))
                return "Code is required.";
            if (string.IsNullOrWhiteSpace(item.Name))
                return "Name is required.";

            var excludeId = GetEntityId(item);
            // An id of 0 marks an unsaved salesman, so null excludes nothing. A saved one excludes
            // itself, so resaving its own code passes.
            if (!await IsCodeUniqueAsync(item.Code, excludeId == 0 ? null : excludeId))
                return $"Code '{item.Code}' already exists.";

            return null;
        }
    }
}
