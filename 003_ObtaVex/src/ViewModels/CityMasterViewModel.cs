/*
 * Runs the city master screen using the shared base loading and validation flow, and also loads
 * the active states after the cities are loaded. Validation returns the first failing message, or
 * null when the city passes every check.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class CityMasterViewModel : MasterViewModelBase<City>
{
    private ObservableCollection<State> _states = new();

    public CityMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    public ObservableCollection<State> States
    {
        get => _states;
        set => SetProperty(ref _states, value);
    }

    public override async Task LoadItemsAsync()
    {
        // The base load completes before the states are requested, so States is filled only after
        // the items are loaded.
        await base.LoadItemsAsync();
        var states = await _masterModule.GetAllActiveAsync<State>();
        // Assigning a new collection through the setter raises a change notification, so a bound
        // state picker sees the new list.
        States = new ObservableCollection<State>(states);
    }

    protected override async Task<string?> ValidateItemAsync(City item)
    {
        if (string.IsNullOrWhiteSpace(item.Code))
            return "Code is required.";
        if (string.IsNullOrWhiteSpace(item.Name))
            return "Name is required.";

        int excludeId = GetEntityId(item);
        // An id of 0 is passed as null rather than as an id to exclude from the code check.
        if (!await IsCodeUniqueAsync(item.Code, excludeId != 0 ? excludeId : null))
            return $"Code '{item.Code}' already exists.";

        return null;
    }
}
