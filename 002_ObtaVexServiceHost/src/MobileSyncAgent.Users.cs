/*
 * Builds one user push for the mobile sync server from the master database, posts it and returns
 * the server's result. Mobile-flagged staff users go first, each carrying the party ids that its
 * territory grants resolve to against an in-memory list of active parties. Customer logins are
 * then appended for active parties that have the portal enabled, a PIN hash and salt, and a mobile
 * number. A customer is skipped when its ten-digit username matches a staff username.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.MobileContracts;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ServiceHost;

public sealed partial class MobileSyncAgent
{
    /// <summary>Pushes mobile staff users and customer-portal logins to the mobile sync server.</summary>
    public async Task<SyncPushResult> PushUsersAsync(IDatabaseManager db, HttpClient http)
    {
        // The context lives until the method returns, and every query here is read-only through
        // AsNoTracking.
        using var ms = db.GetMasterContext();
        var users = await ms.AppUsers.AsNoTracking()
            .Include(x => x.Role)
            .Where(x => x.IsMobileUser)
            .OrderBy(x => x.Username)
            .ToListAsync();

        // Only this id list is sent into the query, so it can filter MobileUserTerritories by user
        // id on the database side.
        var userIds = users.Select(x => x.Id).ToList();
        var assignments = await ms.MobileUserTerritories.AsNoTracking()
            .Where(x => userIds.Contains(x.UserId))
            .ToListAsync();
        // An area, route or city grant reaches the phone as the active parties in it.
        var territoryParties = await ms.Parties.AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new { p.Id, p.AreaId, p.RootId, p.CityId })
            .ToListAsync();
        // A grant kind not listed here is taken as a direct party grant, so its LocalTerritoryId
        // is used as the party id itself. For example, a Route grant with id 7 yields every active
        // party whose RootId is 7.
        IEnumerable<int> PartiesOf(MobileUserTerritory t) => t.TerritoryType switch
        {
            MobileTerritoryKind.Area => territoryParties.Where(p => p.AreaId == t.LocalTerritoryId).Select(p => p.Id),
            MobileTerritoryKind.Route => territoryParties.Where(p => p.RootId == t.LocalTerritoryId).Select(p => p.Id),
            MobileTerritoryKind.City => territoryParties.Where(p => p.CityId == t.LocalTerritoryId).Select(p => p.Id),
            _ => [t.LocalTerritoryId]
        };

        // Distinct removes a party reached by two grants, such as an area grant and a city grant
        // that both cover it.
        var request = new MobileUserPushRequest
        {
            ClientCode = _settings.ClientCode,
            PushedAtUtc = DateTime.UtcNow,
            Users = users.Select(x => new MobileUserSyncDto
            {
                LocalUserId = x.Id,
                Username = x.Username,
                DisplayName = x.FullName,
                PasswordHash = x.PasswordHash,
                PasswordSalt = x.PasswordSalt,
                Role = x.Role.RoleName,
                IsActive = x.IsActive,
                ShowRate = x.MobileShowRate,
                ShowMrp = x.MobileShowMrp,
                AssignedPartyIds = assignments.Where(t => t.UserId == x.Id).SelectMany(PartiesOf).Distinct().ToList()
            }).ToList()
        };

        // Client portal: parties with CustomerAppEnabled + PIN get a login.
        // Username = 10-digit Mobile (last 10 digits). Skips numbers already taken by staff.
        var portalParties = await ms.Parties.AsNoTracking()
            .Where(p => p.IsActive && p.CustomerAppEnabled
                     && p.CustomerAppPinHash != null && p.CustomerAppPinSalt != null
                     && p.Mobile != null)
            .Select(p => new { p.Id, p.Name, p.Mobile, p.CustomerAppPinHash, p.CustomerAppPinSalt })
            .ToListAsync();

        // A mobile number shared by two or more parties gives no login to any of them. A party
        // whose last-ten-digits form is not ten characters long is also dropped.
        var portals = portalParties
            .Select(p => new
            {
                Party = p,
                Mobile = LastTenDigits(p.Mobile)
            })
            .Where(x => x.Mobile.Length == 10)
            .GroupBy(x => x.Mobile, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .Select(g => g.First());

        // The comparison is ordinal, so only an exact match with a staff username blocks a
        // customer login.
        var seen = new HashSet<string>(request.Users.Select(x => x.Username), StringComparer.Ordinal);
        foreach (var p in portals)
        {
            if (seen.Contains(p.Mobile)) continue;
            // A customer entry sets LocalPartyId instead of LocalUserId and sends the party's PIN
            // hash and salt as its password fields.
            request.Users.Add(new MobileUserSyncDto
            {
                LocalPartyId = p.Party.Id,
                Username = p.Mobile,
                DisplayName = p.Party.Name,
                PasswordHash = p.Party.CustomerAppPinHash ?? "",
                PasswordSalt = p.Party.CustomerAppPinSalt ?? "",
                Role = "Customer",
                IsActive = true,
                ShowRate = true,
                ShowMrp  = true
            });
        }

        var response = await http.PostAsJsonAsync("api/sync/users", request, JsonOptions);
        // A non-success status throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        // A null deserialized body is reported as a success.
        return await response.Content.ReadFromJsonAsync<SyncPushResult>(JsonOptions) ?? new SyncPushResult { Success = true };
    }
}
