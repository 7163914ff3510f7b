/*
 * Checks a tax record before the shared master base saves it. The code and name must be non-blank,
 * the rate must lie between 0 and 100 inclusive, and the code must be unique.
 */
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels
{
    public class TaxMasterViewModel : MasterViewModelBase<ObtaVex.Models.Tax>
    {
        public TaxMasterViewModel(IMasterModule masterModule) : base(masterModule)
        {
        }

        protected override async Task<string?> ValidateItemAsync(ObtaVex.Models.Tax item)
        {
            if (string.IsNullOrWhiteSpace(item.Code))
                return "Code is required.";

            if (string.IsNullOrWhiteSpace(item.Name))
                return "Name is required.";

            if (item.Rate < 0 || item.Rate > 100)
                return "Tax Rate must be between 0 and 100.";

            // An id of 0 is passed as null, so a new record's uniqueness check gets no id, while a
            // saved record passes its own id along with the code.
            var id = GetEntityId(item);
            var isUnique = await IsCodeUniqueAsync(item.Code, id == 0 ? null : id);

            if (!isUnique)
                return $"Code '{item.Code}' already exists.";

            return null;
        }
    }
}
