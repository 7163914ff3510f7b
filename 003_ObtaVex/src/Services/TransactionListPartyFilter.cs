/*
 * Turns the Party filter selections saved in grid view preferences into master-database party Ids
 * and applies them to list queries. Selected names are read under either property key, mapped to
 * Ids by trimmed, case-insensitive name match, and then used to restrict a query by Id, or by the
 * date range when no Id resolves. Preferences are reloaded from storage on each call, so results
 * follow the latest saved selection.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Resolves the grid Party filter (from header multi-select storage) to party Ids for SQL queries.
/// </summary>
public static class TransactionListPartyFilter
{
    public const string PartyPropertyName = "Party";
    public const string PartyNamePropertyName = "PartyName";

    public static bool IsPartyFilterProperty(string propertyName) =>
        !string.IsNullOrWhiteSpace(propertyName) &&
        (string.Equals(propertyName, PartyPropertyName, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(propertyName, PartyNamePropertyName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Selected party display names (header checkboxes).</summary>
    public static List<string> GetSelectedPartyNames(string storageKey)
    {
        var prefs = GridViewPreferencesService.Load(storageKey);
        var names = new List<string>();

        // Both keys are read because a selection may be stored under either one; their lists are
        // merged before cleaning.
        foreach (var key in new[] { PartyPropertyName, PartyNamePropertyName })
        {
            if (prefs.SelectedValues != null && prefs.SelectedValues.TryGetValue(key, out var list) && list != null)
                names.AddRange(list);
        }

        // Blanks are dropped and the rest are trimmed and de-duplicated ignoring case, keeping the
        // first spelling: ["Alpha ", "alpha"] plus ["Beta"] gives ["Alpha", "Beta"].
        return names
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool HasActivePartyFilter(string storageKey) =>
        GetSelectedPartyNames(storageKey).Count > 0;

    /// <summary>Map selected party display names to master Party.Id values for indexed WHERE PartyId IN (...).</summary>
    public static List<int> ResolvePartyIds(IEnumerable<string> partyNames, MasterDbContext master)
    {
        var nameSet = partyNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (nameSet.Count == 0)
            return new List<int>();

        // Only Id and Name are fetched and then matched in memory, where each stored name is
        // trimmed and checked against the case-insensitive set: "north depot" matches a party
        // named " North Depot ".
        var rows = master.Parties.AsNoTracking()
            .Select(p => new { p.Id, p.Name })
            .AsEnumerable();

        return rows
            .Where(p => !string.IsNullOrWhiteSpace(p.Name) && nameSet.Contains(p.Name.Trim()))
            .Select(p => p.Id)
            .Distinct()
            .ToList();
    }

    public static List<int> ResolvePartyIds(string storageKey, MasterDbContext master) =>
        ResolvePartyIds(GetSelectedPartyNames(storageKey), master);

    public static List<string> LoadAllActivePartyNames(MasterDbContext master) =>
        master.Parties.AsNoTracking()
            .Where(p => p.IsActive && p.Name != null && p.Name != string.Empty)
            .OrderBy(p => p.Name)
            .Select(p => p.Name!)
            .ToList();

    /// <summary>
    /// With selected parties: PartyId IN (selected) only; otherwise the date range.
    /// </summary>
    public static IQueryable<T> ApplyPartyIdsOrDateRange<T>(
        IQueryable<T> query,
        System.Linq.Expressions.Expression<Func<T, int>> partyIdSelector,
        System.Linq.Expressions.Expression<Func<T, DateTime>> dateSelector,
        IReadOnlyList<int> partyIds,
        DateTime from,
        DateTime to)
    {
        // An empty Id list falls through to the date range, so selected names that match no party
        // act like no selection.
        if (partyIds.Count > 0)
        {
            var idList = partyIds.ToList();
            var param = partyIdSelector.Parameters[0];
            // Builds Enumerable.Contains(idList, selectorBody) on the selector's own parameter,
            // giving a WHERE PartyId IN (...) filter; for Ids [3, 9] only rows with party Id 3 or
            // 9 pass, and no date condition is added.
            var body = System.Linq.Expressions.Expression.Call(
                typeof(Enumerable),
                nameof(Enumerable.Contains),
                new[] { typeof(int) },
                System.Linq.Expressions.Expression.Constant(idList),
                partyIdSelector.Body);
            var predicate = System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(body, param);
            return query.Where(predicate);
        }

        return TransactionListDateFilterService.ApplyDateRange(query, dateSelector, from, to);
    }
}
