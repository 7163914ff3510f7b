/*
 * Reads and changes users, roles, permission overrides, mobile territories and sessions in the
 * master database. Each method opens its own context from the database manager and disposes it
 * when the method ends, so no entity stays tracked between calls. Reads use AsNoTracking. Writes
 * load the tracked row, change it and save once. Creating, deactivating and password resets are
 * logged only after the save succeeds. ModifiedBy and CreatedBy come from the current session and
 * are null when nobody is signed in.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Maintains the master users, their roles, permission overrides, mobile territories and sessions.
/// Passwords are stored the way UserAuthenticationService checks them: PBKDF2 hash and salt as
/// Base64 text.
/// </summary>
public sealed class UserManagementService : IUserManagementService
{
    /// <summary>
    /// The only dependency; every method asks it for a fresh master context.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public UserManagementService(IDatabaseManager databaseManager)
    {
        // A null manager is rejected here, so later methods never check it.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Role is loaded with each user and the list is sorted by username.
    /// </summary>
    public async Task<List<AppUser>> GetAllUsersAsync()
    {
        using var context = _databaseManager.GetMasterContext();
        return await context.AppUsers.AsNoTracking()
            .Include(u => u.Role)
            .OrderBy(u => u.Username)
            .ToListAsync();
    }

    public async Task<AppUser> GetUserByIdAsync(int userId)
    {
        using var context = _databaseManager.GetMasterContext();
        // When no row has this id the result is null; the ! only silences the nullable warning, so
        // callers must still check.
        return (await context.AppUsers.AsNoTracking()
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Id == userId))!;
    }

    public async Task<AppUser> GetUserByUsernameAsync(string username)
    {
        using var context = _databaseManager.GetMasterContext();
        // A null name becomes empty and surrounding spaces are dropped, so " admin " looks up
        // "admin".
        var name = (username ?? string.Empty).Trim();
        return (await context.AppUsers.AsNoTracking()
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == name))!;
    }

    public async Task<AppUser> CreateUserAsync(string username, string password, string email, string fullName, int roleId)
    {
        // The password is hashed before the context opens; the hash and salt come back as bytes
        // and are stored as Base64 text.
        var (hash, salt) = UserAuthenticationService.HashPassword(password);
        var user = new AppUser
        {
            Username = username.Trim(),
            PasswordHash = Convert.ToBase64String(hash),
            PasswordSalt = Convert.ToBase64String(salt),
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            FullName = fullName.Trim(),
            RoleId = roleId,
            IsActive = true,
            CreatedBy = UserAuthorization.Session?.CurrentUser?.Id,
            CreatedDate = DateTime.Now
        };

        using var context = _databaseManager.GetMasterContext();
        context.AppUsers.Add(user);
        // The activity log reads user.Id only after this save, when a database-generated key has
        // been filled in.
        await context.SaveChangesAsync();
        UserActivityLogWriter.Write("UserCreated", description: $"Created user '{user.Username}'", entityType: "AppUser", entityId: user.Id);
        return user;
    }

    /// <summary>Saves the editable fields of the user; the password and lockout are kept.</summary>
    public async Task UpdateUserAsync(AppUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        using var context = _databaseManager.GetMasterContext();
        // Only the fields copied below reach the database; the username, password hash, failed
        // attempts and LockedUntil of the passed object are ignored.
        var stored = await context.AppUsers.FirstOrDefaultAsync(u => u.Id == user.Id)
            ?? throw new InvalidOperationException($"User {user.Id} not found.");

        stored.FullName = user.FullName;
        stored.Email = user.Email;
        stored.RoleId = user.RoleId;
        stored.IsActive = user.IsActive;
        stored.IsMobileUser = user.IsMobileUser;
        stored.MobileAllowAllParties = user.MobileAllowAllParties;
        stored.MobileShowRate = user.MobileShowRate;
        stored.MobileShowMrp = user.MobileShowMrp;
        stored.MobileEnableBatchSelection = user.MobileEnableBatchSelection;
        stored.ModifiedBy = UserAuthorization.Session?.CurrentUser?.Id;
        stored.ModifiedDate = DateTime.Now;
        await context.SaveChangesAsync();
    }

    /// <summary>Soft delete: the user is deactivated and signed out everywhere.</summary>
    public async Task DeleteUserAsync(int userId)
    {
        using var context = _databaseManager.GetMasterContext();
        // A missing user throws rather than being ignored silently.
        var user = await context.AppUsers.FirstOrDefaultAsync(u => u.Id == userId)
            ?? throw new InvalidOperationException($"User {userId} not found.");
        user.IsActive = false;
        user.ModifiedBy = UserAuthorization.Session?.CurrentUser?.Id;
        user.ModifiedDate = DateTime.Now;
        // Every active session of the user is closed. The single SaveChangesAsync below writes the
        // deactivation and the sign-outs together.
        foreach (var session in await context.UserSessions.Where(s => s.UserId == userId && s.IsActive).ToListAsync())
        {
            session.IsActive = false;
            session.LogoutTime = DateTime.Now;
        }
        await context.SaveChangesAsync();
        UserActivityLogWriter.Write("UserDeleted", description: $"Deactivated user '{user.Username}'", entityType: "AppUser", entityId: user.Id);
    }

    public async Task ResetUserPasswordAsync(int userId, string newPassword)
    {
        using var context = _databaseManager.GetMasterContext();
        var user = await context.AppUsers.FirstOrDefaultAsync(u => u.Id == userId)
            ?? throw new InvalidOperationException($"User {userId} not found.");
        // Besides the new hash and salt, the failed attempts and the lock are cleared, so a reset
        // also unlocks the account.
        var (hash, salt) = UserAuthenticationService.HashPassword(newPassword);
        user.PasswordHash = Convert.ToBase64String(hash);
        user.PasswordSalt = Convert.ToBase64String(salt);
        user.FailedLoginAttempts = 0;
        user.LockedUntil = null;
        user.ModifiedBy = UserAuthorization.Session?.CurrentUser?.Id;
        user.ModifiedDate = DateTime.Now;
        await context.SaveChangesAsync();
        UserActivityLogWriter.Write("PasswordReset", description: $"Password reset for '{user.Username}'", entityType: "AppUser", entityId: user.Id);
    }

    public async Task LockUserAccountAsync(int userId, int lockoutMinutes = 15)
    {
        // The lock is measured from the local clock: a lock at 10:00 with the default 15 minutes
        // lasts until 10:15. Zero or a negative value gives a time that is not in the future.
        await UpdateUserFieldsAsync(userId, user => user.LockedUntil = DateTime.Now.AddMinutes(lockoutMinutes));
    }

    public async Task UnlockUserAccountAsync(int userId)
    {
        await UpdateUserFieldsAsync(userId, user => user.LockedUntil = null);
    }

    public async Task ResetFailedLoginAttemptsAsync(int userId)
    {
        await UpdateUserFieldsAsync(userId, user => user.FailedLoginAttempts = 0);
    }

    public async Task<List<MobileUserTerritory>> GetMobileTerritoriesAsync(int userId)
    {
        using var context = _databaseManager.GetMasterContext();
        // Sorted by territory type, then by local id.
        return await context.MobileUserTerritories.AsNoTracking()
            .Where(t => t.UserId == userId)
            .OrderBy(t => t.TerritoryType)
            .ThenBy(t => t.LocalTerritoryId)
            .ToListAsync();
    }

    /// <summary>Replaces the user's territories; repeated (type, territory) pairs are saved once.</summary>
    public async Task SetMobileTerritoriesAsync(int userId, IEnumerable<MobileUserTerritory> territories)
    {
        using var context = _databaseManager.GetMasterContext();
        // Existing rows are removed and the new ones added in the same save, so the stored set is
        // replaced rather than merged.
        var existing = await context.MobileUserTerritories.Where(t => t.UserId == userId).ToListAsync();
        context.MobileUserTerritories.RemoveRange(existing);
        // Null input counts as empty, which removes every territory. Two entries with the same
        // type and local id 5 produce a single row. Only the type and local id are copied from
        // each entry.
        foreach (var territory in (territories ?? []).DistinctBy(t => (t.TerritoryType, t.LocalTerritoryId)))
        {
            context.MobileUserTerritories.Add(new MobileUserTerritory
            {
                UserId = userId,
                TerritoryType = territory.TerritoryType,
                LocalTerritoryId = territory.LocalTerritoryId
            });
        }
        await context.SaveChangesAsync();
    }

    public async Task<List<UserRole>> GetAllRolesAsync()
    {
        using var context = _databaseManager.GetMasterContext();
        // Sorted by SortOrder, with the role name breaking ties.
        return await context.UserRoles.AsNoTracking()
            .OrderBy(r => r.SortOrder)
            .ThenBy(r => r.RoleName)
            .ToListAsync();
    }

    public async Task<List<UserPermission>> GetUserPermissionsAsync(int userId)
    {
        using var context = _databaseManager.GetMasterContext();
        return await context.UserPermissions.AsNoTracking()
            .Where(p => p.UserId == userId)
            .OrderBy(p => p.PermissionCode)
            .ToListAsync();
    }

    public async Task SetUserPermissionAsync(int userId, string permissionCode, bool allowed)
    {
        using var context = _databaseManager.GetMasterContext();
        // The permission is found by user and code as given, so the method updates an existing
        // override or inserts a new one; CreatedDate is set only on insert.
        var permission = await context.UserPermissions
            .FirstOrDefaultAsync(p => p.UserId == userId && p.PermissionCode == permissionCode);
        if (permission == null)
        {
            context.UserPermissions.Add(new UserPermission
            {
                UserId = userId,
                PermissionCode = permissionCode,
                Allowed = allowed,
                CreatedDate = DateTime.Now
            });
        }
        else
        {
            permission.Allowed = allowed;
        }
        await context.SaveChangesAsync();
    }

    public async Task ClearAllPermissionsAsync(int userId)
    {
        using var context = _databaseManager.GetMasterContext();
        // Every override of the user is removed in one save.
        context.UserPermissions.RemoveRange(await context.UserPermissions.Where(p => p.UserId == userId).ToListAsync());
        await context.SaveChangesAsync();
    }

    public async Task<List<UserSession>> GetActiveSessionsAsync(int? userId = null)
    {
        using var context = _databaseManager.GetMasterContext();
        // A null userId returns the active sessions of every user, newest login first, with the
        // user loaded.
        return await context.UserSessions.AsNoTracking()
            .Include(s => s.User)
            .Where(s => s.IsActive && (userId == null || s.UserId == userId.Value))
            .OrderByDescending(s => s.LoginTime)
            .ToListAsync();
    }

    public async Task LogoutUserSessionAsync(string sessionToken)
    {
        using var context = _databaseManager.GetMasterContext();
        var session = await context.UserSessions.FirstOrDefaultAsync(s => s.SessionToken == sessionToken);
        // An unknown token is ignored without an error.
        if (session == null)
            return;
        session.IsActive = false;
        session.LogoutTime = DateTime.Now;
        await context.SaveChangesAsync();
    }

    public async Task LogoutAllUserSessionsAsync(int userId)
    {
        using var context = _databaseManager.GetMasterContext();
        // Closes sessions the same way as DeleteUserAsync, but leaves the user active.
        foreach (var session in await context.UserSessions.Where(s => s.UserId == userId && s.IsActive).ToListAsync())
        {
            session.IsActive = false;
            session.LogoutTime = DateTime.Now;
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The shared path for lock, unlock and attempt reset. It throws when the user is missing,
    /// applies the change and stamps ModifiedDate but not ModifiedBy before saving.
    /// </summary>
    private async Task UpdateUserFieldsAsync(int userId, Action<AppUser> change)
    {
        using var context = _databaseManager.GetMasterContext();
        var user = await context.AppUsers.FirstOrDefaultAsync(u => u.Id == userId)
            ?? throw new InvalidOperationException($"User {userId} not found.");
        change(user);
        user.ModifiedDate = DateTime.Now;
        await context.SaveChangesAsync();
    }
}
