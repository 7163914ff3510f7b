/*
 * Runs the financial year master screen. Validation checks, in order, the required fields, the
 * date order, a single active year, no overlapping date ranges and a unique name. All comparisons
 * use the list returned by GetAllActiveAsync, and the item being edited is skipped by its id. New
 * items default to the April-to-March year that contains today.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public class FinancialYearMasterViewModel : MasterViewModelBase<FinancialYear>
{
    public FinancialYearMasterViewModel(IMasterModule masterModule) : base(masterModule)
    {
    }

    protected override async Task<string?> ValidateItemAsync(FinancialYear item)
    {
        if (item == null)
            return "No item to validate.";

        if (string.IsNullOrWhiteSpace(item.Name))
            return "Name is required (format: YYYY-YYYY).";

        if (item.StartDate == default)
            return "Start Date is required.";

        if (item.EndDate == default)
            return "End Date is required.";

        // An end date equal to the start date is rejected, and so is any earlier end date.
        if (item.EndDate <= item.StartDate)
            return "End Date must be after Start Date.";

        int currentId = GetEntityId(item);

        // Years outside this active list are never compared, so an inactive year can share dates
        // or a name with the item.
        var activeYears = await _masterModule.GetAllActiveAsync<FinancialYear>();

        // Only one can be active at a time
        if (item.IsActive)
        {
            // This applies only when the item itself is marked active; an inactive item skips this
            // rule.
            var anotherActive = activeYears.FirstOrDefault(fy => GetEntityId(fy) != currentId && fy.IsActive);
            if (anotherActive != null)
                return $"Only one Financial Year can be active at a time. '{anotherActive.Name}' is currently active. Deactivate it first.";
        }

        // Date range must not overlap with existing FYs
        foreach (var fy in activeYears)
        {
            if (GetEntityId(fy) == currentId)
                continue;

            // The comparisons are strict, so ranges that only touch do not overlap. For example,
            // an existing year running 1 Apr 2024 to 31 Mar 2025 and a new year starting 1 Apr
            // 2025 fail the first test, so they pass.
            if (item.StartDate < fy.EndDate && item.EndDate > fy.StartDate)
                return $"Date range overlaps with Financial Year '{fy.Name}' ({fy.StartDate:dd/MM/yyyy} - {fy.EndDate:dd/MM/yyyy}).";
        }

        // Unique name check
        if (!activeYears.All(fy => GetEntityId(fy) == currentId || fy.Name != item.Name))
            return $"Financial Year name '{item.Name}' already exists.";

        return null;
    }

    protected override FinancialYear CreateNewItem()
    {
        var now = DateTime.Today;
        // April and later months belong to the year that starts this calendar year. For example,
        // on 15 Feb 2025 the month is below 4, so startYear is 2024.
        int startYear = now.Month >= 4 ? now.Year : now.Year - 1;

        return new FinancialYear
        {
            StartYear = startYear,
            EndYear = startYear + 1,
            Name = $"{startYear}-{startYear + 1}",
            StartDate = new DateTime(startYear, 4, 1),
            EndDate = new DateTime(startYear + 1, 3, 31),
            DatabaseFileName = $"pharma_{startYear}_{(startYear + 1) % 100:D2}.db"
        };
    }
}
