/*
 * Drives the party master screen on top of the shared master base class. Loading items also
 * refills seven lookup collections of active records, and three enum arrays feed the pickers. New
 * parties start with default balance, bill and rate types. Validation checks the required code and
 * name, an optional GSTIN and code uniqueness. The save override trims fields, turns blank
 * optional fields into null, builds a combined address and stamps a created or modified time
 * before calling the base save.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

/// <summary>
/// ViewModel for Party Master with lookup data
/// </summary>
public partial class PartyMasterViewModel : MasterViewModelBase<Party>
{
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Gets the available balance types.
    /// </summary>
    public Array BalanceTypes => Enum.GetValues(typeof(BalanceType));

    /// <summary>
    /// Gets the available bill types.
    /// </summary>
    public Array BillTypes => Enum.GetValues(typeof(BillType));

    /// <summary>
    /// Gets the available rate types.
    /// </summary>
    public Array RateTypes => Enum.GetValues(typeof(RateType));
    
    /// <summary>
    /// Each lookup collection is replaced with a new instance rather than edited in place, so the
    /// generated property setter raises the change notification that bound lists need to refresh.
    /// </summary>
    [ObservableProperty]
        private ObservableCollection<State> _states = new();

    [ObservableProperty]
    private ObservableCollection<City> _cities = new();

    [ObservableProperty]
    private ObservableCollection<Area> _areas = new();

    [ObservableProperty]
    private ObservableCollection<Root> _roots = new();

    [ObservableProperty]
    private ObservableCollection<Category> _categories = new();

    [ObservableProperty]
    private ObservableCollection<Salesman> _salesmen = new();

    [ObservableProperty]
    private ObservableCollection<LedgerAccountGroup> _ledgerAccountGroups = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="PartyMasterViewModel"/> class.
    /// </summary>
    public PartyMasterViewModel(IMasterModule masterModule, IDatabaseManager databaseManager)
        : base(masterModule)
    {
        // Throws at construction when no database manager is supplied, so a null one never gets
        // stored.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Asynchronously loads items.
    /// </summary>
    public override async Task LoadItemsAsync()
    {
        // Base items load first, then the lookups, one after another, so lookup failures cannot
        // block the main list.
        await base.LoadItemsAsync();
        await LoadLookupDataAsync();
    }

    private async Task LoadLookupDataAsync()
    {
        // If any fetch throws, the remaining ones are skipped: collections assigned before the
        // failure hold new data and later ones keep their old contents.
        try
        {
            var states = await _masterModule.GetAllActiveAsync<State>();
            States = new ObservableCollection<State>(states);

            var cities = await _masterModule.GetAllActiveAsync<City>();
            Cities = new ObservableCollection<City>(cities);

            var areas = await _masterModule.GetAllActiveAsync<Area>();
            Areas = new ObservableCollection<Area>(areas);

            var roots = await _masterModule.GetAllActiveAsync<Root>();
            Roots = new ObservableCollection<Root>(roots);

            var categories = await _masterModule.GetAllActiveAsync<Category>();
            Categories = new ObservableCollection<Category>(categories);

            var salesmen = await _masterModule.GetAllActiveAsync<Salesman>();
            Salesmen = new ObservableCollection<Salesman>(salesmen);

            var groups = await _masterModule.GetAllActiveAsync<LedgerAccountGroup>();
            LedgerAccountGroups = new ObservableCollection<LedgerAccountGroup>(groups);
        }
        catch (Exception ex)
        {
            // The error is surfaced through ErrorMessage instead of rethrown, so LoadItemsAsync
            // still completes normally.
            ErrorMessage = $"Error loading lookup data: {ex.Message}";
        }
    }

    /// <summary>
    /// Creates a new party with default values.
    /// </summary>
    protected override Party CreateNewItem()
    {
        // CreatedDate set here is provisional: OnSaveAsync overwrites it when the party is saved
        // with Id 0.
        return new Party
        {
            BalanceType = BalanceType.BillToBill,
            DefaultBillType = BillType.Credit,
            DefaultRateType = RateType.SaleRate1,
            IsActive = true,
            CreatedDate = DateTime.Now
        };
    }

    /// <summary>
    /// Validates the party and returns an error message, or null if it is valid.
    /// </summary>
    protected override async Task<string?> ValidateItemAsync(Party item)
    {
        // Checks run in order and the first failing rule's message is returned, so a blank code
        // hides any name or GSTIN problem.
        if (item == null)
            return "No item to validate.";

        if (string.IsNullOrWhiteSpace(item.Code))
            return "Party Code is required.";

        if (string.IsNullOrWhiteSpace(item.Name))
            return "Party Name is required.";

        // A blank GSTIN is allowed and skips the format check entirely.
        if (!string.IsNullOrWhiteSpace(item.GSTIN) &&
            !GstIdentityValidator.IsValidGstin(item.GSTIN))
        {
            return "GSTIN is invalid. Check state code, PAN pattern, 'Z' at position 14 and checksum.";
        }

        var partyId = GetEntityId(item);
        var trimmed = item.Code.Trim();
        // Id 0 marks an unsaved party, so null means no record is excluded; an existing party, for
        // example with Id 7, passes 7 so its own code does not count as a duplicate. The code is
        // trimmed so " P01 " is compared as "P01", matching what OnSaveAsync stores.
        if (!await IsCodeUniqueAsync(trimmed, partyId == 0 ? null : partyId))
            return $"Party Code '{item.Code.Trim()}' already exists.";

        return null;
    }

    /// <summary>
    /// Returns the entity's primary key.
    /// </summary>
    protected override int GetEntityId(Party entity) => entity.Id;

    /// <summary>
    /// Normalizes the party's fields and saves it.
    /// </summary>
    protected override async Task OnSaveAsync(Party entity)
    {
        // Code and Name become an empty string rather than null, and PrintName falls back to the
        // already trimmed Name when it is left blank.
        entity.Code = entity.Code?.Trim() ?? string.Empty;
        entity.Name = entity.Name?.Trim() ?? string.Empty;
        entity.PrintName = string.IsNullOrWhiteSpace(entity.PrintName) ? entity.Name : entity.PrintName.Trim();
        // GSTIN and PAN are uppercased so the same number typed in either case is stored
        // identically.
        entity.GSTIN = string.IsNullOrWhiteSpace(entity.GSTIN) ? null : entity.GSTIN.Trim().ToUpperInvariant();
        entity.DrugLicenseNumber = string.IsNullOrWhiteSpace(entity.DrugLicenseNumber) ? null : entity.DrugLicenseNumber.Trim();
        entity.PanNumber = string.IsNullOrWhiteSpace(entity.PanNumber) ? null : entity.PanNumber.Trim().ToUpperInvariant();
        entity.AadhaarNumber = string.IsNullOrWhiteSpace(entity.AadhaarNumber) ? null : entity.AadhaarNumber.Trim();
        entity.Phone = string.IsNullOrWhiteSpace(entity.Phone) ? null : entity.Phone.Trim();
        entity.Email = string.IsNullOrWhiteSpace(entity.Email) ? null : entity.Email.Trim();
        entity.PinCode = string.IsNullOrWhiteSpace(entity.PinCode) ? null : entity.PinCode.Trim();
        entity.AddressLine1 = string.IsNullOrWhiteSpace(entity.AddressLine1) ? null : entity.AddressLine1.Trim();
        entity.AddressLine2 = string.IsNullOrWhiteSpace(entity.AddressLine2) ? null : entity.AddressLine2.Trim();
        entity.AddressLine3 = string.IsNullOrWhiteSpace(entity.AddressLine3) ? null : entity.AddressLine3.Trim();

        // Only non-blank lines are joined, so lines "12 Main St", null and "Near Park" give two
        // lines with no empty gap, and three blank lines give an empty Address.
        var addressParts = new[] { entity.AddressLine1, entity.AddressLine2, entity.AddressLine3 };
        entity.Address = string.Join(Environment.NewLine, Array.FindAll(addressParts, part => !string.IsNullOrWhiteSpace(part)));

        // A new party (Id 0) gets its creation time reset at save, while an existing one keeps
        // CreatedDate and only gets ModifiedDate updated.
        if (GetEntityId(entity) == 0)
        {
            entity.CreatedDate = DateTime.Now;
        }
        else
        {
            entity.ModifiedDate = DateTime.Now;
        }

        // The base save receives the entity only after every field above has been normalized.
        await base.OnSaveAsync(entity);
    }
}
