using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// Outstanding Bills/Debtors/Creditors with a selected account group must include
/// every party posted under that group OR any descendant group.
/// </summary>
public static class OutstandingAccountGroupScope
{
    public static async Task<int[]?> ResolveAsync(
        MasterDbContext master,
        int groupId,
        CancellationToken token = default)
    {
        // All groups load once and the tree is walked in memory, repeating passes until no group
        // is added.
        var allGroups = await master.LedgerAccountGroups
            .AsNoTracking()
            .Select(g => new { g.Id, g.ParentGroupId })
            .ToListAsync(token);

        var include = new HashSet<int> { groupId };
        bool expanded;
        do
        {
            expanded = false;
            foreach (var g in allGroups)
            {
                // Add returns false for ids already present, which stops the loop even if parent
                // links form a cycle.
                if (g.ParentGroupId is int parent && include.Contains(parent) && include.Add(g.Id))
                {
                    expanded = true;
                }
            }
        } while (expanded);

        // Always includes the selected id itself, even if no such group exists; the result is
        // never null.
        return include.OrderBy(id => id).ToArray();
    }
}
