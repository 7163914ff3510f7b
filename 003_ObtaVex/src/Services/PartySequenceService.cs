/*
 * Keeps the order of active parties within an area, route or city, using a separate order field on
 * Party for each scope. Load reads untracked parties in effective order and turns them into
 * numbered display rows. Move loads tracked parties, renumbers the whole scope and swaps one party
 * with its neighbour. It saves the change and then reloads through Load. EnsureAppendOrder only
 * assigns end-of-list positions on a party, and saving is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed class PartySequenceService
{
    private readonly MasterDbContext _context;

    public PartySequenceService(MasterDbContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public IReadOnlyList<PartySequenceRow> LoadByArea(int areaId)
    {
        return Load(PartySequenceScope.Area, areaId);
    }

    public IReadOnlyList<PartySequenceRow> LoadByRoute(int rootId)
    {
        return Load(PartySequenceScope.Route, rootId);
    }

    public IReadOnlyList<PartySequenceRow> Load(PartySequenceScope scope, int scopeId)
    {
        // An id of zero or less returns an empty list without querying the database.
        if (scopeId <= 0)
        {
            return Array.Empty<PartySequenceRow>();
        }

        List<Party> parties;
        // Filtering runs in the database, but sorting happens in memory after the first ToList,
        // because GetOrder is a C# method that EF Core cannot translate to SQL. Parties with equal
        // order are sorted by name.
        parties = ApplyScope(
                _context.Parties
                    .AsNoTracking()
                    .Include(p => p.City)
                    .Where(p => p.IsActive),
                scope,
                scopeId)
            .ToList()
            .OrderBy(p => GetOrder(p, scope))
            .ThenBy(p => p.Name)
            .ToList();

        // DisplayOrder here is the effective order from GetOrder, so it may come from the general
        // DisplayOrder rather than the scoped field.
        List<PartySequenceRow> rows = parties.Select(p => new PartySequenceRow
        {
            PartyId = p.Id,
            Code = p.Code,
            Name = p.Name,
            CityName = p.City?.Name ?? string.Empty,
            DisplayOrder = GetOrder(p, scope)
        }).ToList();

        // Seq gets positions 1..n, and any row whose effective order is still zero or less takes
        // its position as its DisplayOrder.
        RenumberSeq(rows);
        return rows;
    }

    public IReadOnlyList<PartySequenceRow> Move(PartySequenceScope scope, int scopeId, int partyId, bool moveDown)
    {
        // These entities are tracked, so the SetOrder changes below are written by SaveChanges.
        List<Party> ordered = LoadTracked(scope, scopeId);
        // Fewer than two parties, an unknown partyId or a move past either end all return the
        // current list without saving anything.
        if (ordered.Count < 2)
        {
            return Load(scope, scopeId);
        }

        int index = ordered.FindIndex(p => p.Id == partyId);
        if (index < 0)
        {
            return Load(scope, scopeId);
        }

        // For example, index 2 moving down targets 3, while index 0 moving up targets -1 and is
        // rejected below.
        int targetIndex = moveDown ? index + 1 : index - 1;
        if (targetIndex < 0 || targetIndex >= ordered.Count)
        {
            return Load(scope, scopeId);
        }

        // Renumber the whole block first so legacy/manual gaps or duplicates
        // cannot leave a swapped pair stuck in place. The two edited rows then
        // receive deterministic values.
        for (int i = 0; i < ordered.Count; i++)
        {
            SetOrder(ordered[i], scope, i + 1);
        }

        Party current = ordered[index];
        Party target = ordered[targetIndex];
        int currentOrder = GetOrder(current, scope);
        int targetOrder = GetOrder(target, scope);

        // After renumbering, each party's order equals its index plus one. For example, moving
        // index 2 down gives current order 4 and target order 3. GetOrder now reads the scoped
        // field, because it is positive.
        SetOrder(current, scope, targetOrder);
        SetOrder(target, scope, currentOrder);
        _context.SaveChanges();

        return Load(scope, scopeId);
    }

    public void EnsureAppendOrder(
        Party party,
        int? previousAreaId = null,
        int? previousRootId = null,
        int? previousCityId = null)
    {
        if (party == null)
        {
            return;
        }

        // A change counts only when the new id is set and differs from the previous one, so
        // clearing an id is not a change. With the default null arguments, any id that is set
        // counts as changed.
        bool areaChanged = party.AreaId != null && party.AreaId != previousAreaId;
        bool routeChanged = party.RootId != null && party.RootId != previousRootId;
        bool cityChanged = party.CityId != null && party.CityId != previousCityId;

        // The area block can set DisplayOrder, so a new party with both an area and a route gets a
        // route order only when routeChanged is true.
        if (party.AreaId != null && (party.DisplayOrder <= 0 || areaChanged))
        {
            party.AreaDisplayOrder = NextOrderForArea(party.AreaId.Value, party.Id);
            party.DisplayOrder = party.AreaDisplayOrder;
        }

        if (party.RootId != null && (party.DisplayOrder <= 0 || routeChanged))
        {
            party.RouteDisplayOrder = NextOrderForRoute(party.RootId.Value, party.Id);
            if (party.AreaId == null)
            {
                party.DisplayOrder = party.RouteDisplayOrder;
            }
        }

        // City is triggered by its own CityDisplayOrder rather than DisplayOrder, and it never
        // updates DisplayOrder.
        if (party.CityId != null && (party.CityDisplayOrder <= 0 || cityChanged))
        {
            party.CityDisplayOrder = NextOrder(PartySequenceScope.City, party.CityId.Value, party.Id);
        }
    }

    public int NextOrderForArea(int areaId, int excludePartyId = 0)
    {
        return NextOrder(PartySequenceScope.Area, areaId, excludePartyId);
    }

    public int NextOrderForRoute(int rootId, int excludePartyId = 0)
    {
        return NextOrder(PartySequenceScope.Route, rootId, excludePartyId);
    }

    /// <summary>
    /// Counts every party in the scope, including inactive ones, but leaves out the party itself so
    /// it never pushes its own position. Existing orders 1, 2 and 5 give 6, and an empty scope
    /// gives 1.
    /// </summary>
    private int NextOrder(PartySequenceScope scope, int scopeId, int excludePartyId)
    {
        var query = ApplyScope(_context.Parties.AsNoTracking().AsQueryable(), scope, scopeId);
        if (excludePartyId > 0)
        {
            query = query.Where(p => p.Id != excludePartyId);
        }

        int max = scope switch
        {
            PartySequenceScope.Area => query.Select(p => (int?)p.AreaDisplayOrder).Max() ?? 0,
            PartySequenceScope.Route => query.Select(p => (int?)p.RouteDisplayOrder).Max() ?? 0,
            _ => query.Select(p => (int?)p.CityDisplayOrder).Max() ?? 0
        };

        return max + 1;
    }

    private List<Party> LoadTracked(PartySequenceScope scope, int scopeId)
    {
        // Unlike Load, there is no AsNoTracking and no City include.
        var query = ApplyScope(_context.Parties.Where(p => p.IsActive), scope, scopeId);
        return query
            .ToList()
            .OrderBy(p => GetOrder(p, scope))
            .ThenBy(p => p.Name)
            .ToList();
    }

    /// <summary>
    /// Any scope other than Area and Route filters by CityId.
    /// </summary>
    private static IQueryable<Party> ApplyScope(IQueryable<Party> query, PartySequenceScope scope, int scopeId)
    {
        return scope switch
        {
            PartySequenceScope.Area => query.Where(p => p.AreaId == scopeId),
            PartySequenceScope.Route => query.Where(p => p.RootId == scopeId),
            _ => query.Where(p => p.CityId == scopeId)
        };
    }

    private static int GetOrder(Party party, PartySequenceScope scope)
    {
        int scoped = scope switch
        {
            PartySequenceScope.Area => party.AreaDisplayOrder,
            PartySequenceScope.Route => party.RouteDisplayOrder,
            _ => party.CityDisplayOrder
        };

        // For example, an AreaDisplayOrder of 0 with a DisplayOrder of 7 sorts at 7.
        return scoped > 0 ? scoped : party.DisplayOrder;
    }

    /// <summary>
    /// Only the scoped field is written, and DisplayOrder stays unchanged.
    /// </summary>
    private static void SetOrder(Party party, PartySequenceScope scope, int order)
    {
        switch (scope)
        {
            case PartySequenceScope.Area:
                party.AreaDisplayOrder = order;
                break;
            case PartySequenceScope.Route:
                party.RouteDisplayOrder = order;
                break;
            default:
                party.CityDisplayOrder = order;
                break;
        }
    }

    private static void RenumberSeq(IList<PartySequenceRow> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            list[i].Seq = i + 1;
            list[i].DisplayOrder = list[i].DisplayOrder <= 0 ? i + 1 : list[i].DisplayOrder;
        }
    }
}
