using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Shared party queries for the party help pickers and the party master list: which parties are
/// offered, the navigations loaded with them and the display order (by name).
/// </summary>
public static class PartyListQueryHelper
{
    /// <summary>Navigations the party help columns read.</summary>
    public static readonly string[] HelpIncludes = ["City", "Area", "LedgerAccountGroup"];

    /// <summary>Navigations the party master grid may show.</summary>
    public static readonly string[] MasterGridIncludes = ["State", "City", "Area", "Root", "LedgerAccountGroup", "Category", "Salesman"];

    /// <summary>
    /// Active parties, in display order. The party already selected stays in the list even when it
    /// is inactive, and <paramref name="showWithBalance"/> also keeps inactive parties that still
    /// carry a balance. <paramref name="sundryCreditorsOnly"/> limits the list to suppliers.
    /// </summary>
    public static IQueryable<Party> BuildHelpQuery(
        IQueryable<Party> query,
        bool activeOnly = true,
        int? selectedPartyId = null,
        bool sundryCreditorsOnly = false,
        bool showWithBalance = false)
    {
        if (activeOnly)
        {
            query = query.Where(p => p.IsActive
                || (selectedPartyId != null && p.Id == selectedPartyId)
                || (showWithBalance && p.ClosingBalance != 0m));
        }

        if (sundryCreditorsOnly)
        {
            query = query.Where(p => p.LedgerAccountGroup != null
                && p.LedgerAccountGroup.Code == PartyAccountHelper.SundryCreditorsCode);
        }

        return OrderForDisplay(query);
    }

    public static IQueryable<Party> OrderForDisplay(IQueryable<Party> query) =>
        query.OrderBy(p => p.Name).ThenBy(p => p.Code);

    /// <summary>
    /// Loads the party master list untracked, with only the navigations among
    /// <see cref="MasterGridIncludes"/> that the grid's columns name.
    /// </summary>
    public static List<Party> LoadMasterGrid(MasterDbContext context, IReadOnlyCollection<string> loadColumns)
    {
        IQueryable<Party> query = context.Parties.AsNoTracking();
        foreach (var include in MasterGridIncludes)
        {
            if (loadColumns.Any(column => string.Equals(column, include, StringComparison.OrdinalIgnoreCase)
                || column.StartsWith(include + ".", StringComparison.OrdinalIgnoreCase)))
                query = query.Include(include);
        }

        return OrderForDisplay(query).AsSplitQuery().ToList();
    }
}
