/*
 * Runs the company division master screen using the shared base flow, and also loads the active
 * main companies after the divisions. Validation checks the fields in a fixed order and returns
 * the first failing message. Required code, required name and a chosen main company come first.
 * The code's uniqueness is checked last, so an incomplete entry never reaches the uniqueness
 * lookup.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class CompanyDivisionMasterViewModel : MasterViewModelBase<CompanyDivision>
{
    private ObservableCollection<MainCompany> _mainCompanies = new();

    public CompanyDivisionMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    public ObservableCollection<MainCompany> MainCompanies
    {
        get => _mainCompanies;
        set => SetProperty(ref _mainCompanies, value);
    }

    public override async Task LoadItemsAsync()
    {
        // Main companies are fetched only after the base load has completed.
        await base.LoadItemsAsync();
        var companies = await _masterModule.GetAllActiveAsync<MainCompany>();
        MainCompanies = new ObservableCollection<MainCompany>(companies);
    }

    protected override async Task<string?> ValidateItemAsync(ObtaVex.Models.CompanyDivision item)
    {
        if (string.IsNullOrWhiteSpace(item.Code))
            return "Code is required.";
        if (string.IsNullOrWhiteSpace(item.Name))
            return "Name is required.";
        // Any id of zero or below counts as no main company chosen.
        if (item.MainCompanyId <= 0)
            return "Main Company is required.";

        int excludeId = GetEntityId(item);
        // A division with id 0 sends null, so no id is excluded from the uniqueness check.
        if (!await IsCodeUniqueAsync(item.Code, excludeId != 0 ? excludeId : null))
            return $"Code '{item.Code}' already exists.";

        return null;
    }
}
