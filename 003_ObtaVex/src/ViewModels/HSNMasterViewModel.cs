/*
 * Runs the HSN master screen. Validation checks the trimmed code for length and digits, then
 * checks the code's uniqueness. It returns the first failing message, or null.
 */
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class HSNMasterViewModel : MasterViewModelBase<HSN>
{
    public HSNMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(HSN item)
    {
        if (string.IsNullOrWhiteSpace(item.Code))
            return "HSN Code is required.";

        var code = item.Code.Trim();
        // Only lengths of exactly 4, 6 or 8 pass, so a 5-digit code fails.
        if (code.Length != 4 && code.Length != 6 && code.Length != 8)
            return "HSN Code must be 4, 6, or 8 digits.";

        foreach (char c in code)
        {
            // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
            if (!char.IsDigit(c))
                return "HSN Code must contain only digits.";
        }

        int excludeId = GetEntityId(item);
        // The uniqueness check receives item.Code as entered, not the trimmed code.
        if (!await IsCodeUniqueAsync(item.Code, excludeId != 0 ? excludeId : null))
            return $"HSN Code '{item.Code}' already exists.";

        return null;
    }
}
