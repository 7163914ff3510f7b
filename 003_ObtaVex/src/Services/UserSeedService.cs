using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// First-run sign-in accounts. On a database with no users yet it adds the built-in accounts the
/// login window names (admin, Vip, man, 001) under the standard roles that UserAuthSchemaUpgrader
/// seeds. A database that already has any user is left as it is, so deleted or renamed accounts
/// never come back.
/// </summary>
public static class UserSeedService
{
    // Role ids are the fixed ids seeded by UserAuthSchemaUpgrader: 1 Admin, 2 Manager, 5 Operator.
    private static readonly (string Username, string Password, string FullName, int RoleId)[] BuiltInUsers =
    [
        ("admin", "admin123", "Administrator", 1),
        ("Vip", "Vips321", "Vip", 1),
        ("man", "man123", "Manager", 2),
        ("001", "001", "Operator", 5)
    ];

    public static bool AnyUsersExist(MasterDbContext db) => db.AppUsers.AsNoTracking().Any();

    public static void EnsureBuiltInUsers(MasterDbContext db)
    {
        if (AnyUsersExist(db))
            return;

        var roleIds = db.UserRoles.AsNoTracking().Select(r => r.Id).ToHashSet();
        foreach (var seed in BuiltInUsers)
        {
            if (!roleIds.Contains(seed.RoleId))
                continue;

            var (hash, salt) = UserAuthenticationService.HashPassword(seed.Password);
            db.AppUsers.Add(new AppUser
            {
                Username = seed.Username,
                PasswordHash = Convert.ToBase64String(hash),
                PasswordSalt = Convert.ToBase64String(salt),
                FullName = seed.FullName,
                RoleId = seed.RoleId,
                IsActive = true,
                CreatedDate = DateTime.Now
            });
        }

        db.SaveChanges();
    }
}
