using ObtaVex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObtaVex.Services.Interfaces
{
    /// <summary>
    /// Interface for user management operations
    /// </summary>
    public interface IUserManagementService
    {
        /// <summary>
        /// Get all users
        /// </summary>
        Task<List<AppUser>> GetAllUsersAsync();

        /// <summary>
        /// Get user by ID
        /// </summary>
        Task<AppUser> GetUserByIdAsync(int userId);

        /// <summary>
        /// Get user by username
        /// </summary>
        Task<AppUser> GetUserByUsernameAsync(string username);

        /// <summary>
        /// Create a new user
        /// </summary>
        Task<AppUser> CreateUserAsync(string username, string password, string email, string fullName, int roleId);

        /// <summary>
        /// Update user information
        /// </summary>
        Task UpdateUserAsync(AppUser user);

        /// <summary>
        /// Delete a user (soft delete)
        /// </summary>
        Task DeleteUserAsync(int userId);

        /// <summary>
        /// Reset user password (admin function)
        /// </summary>
        Task ResetUserPasswordAsync(int userId, string newPassword);

        /// <summary>
        /// Lock user account
        /// </summary>
        Task LockUserAccountAsync(int userId, int lockoutMinutes = 15);

        /// <summary>
        /// Unlock user account
        /// </summary>
        Task UnlockUserAccountAsync(int userId);

        /// <summary>
        /// Reset failed login attempts
        /// </summary>
        Task ResetFailedLoginAttemptsAsync(int userId);

        /// <summary>
        /// Get mobile territories mapped to a user.
        /// </summary>
        Task<List<MobileUserTerritory>> GetMobileTerritoriesAsync(int userId);

        /// <summary>
        /// Replace the full mobile territory mapping for a user.
        /// </summary>
        Task SetMobileTerritoriesAsync(int userId, IEnumerable<MobileUserTerritory> territories);
        /// <summary>
        /// Get all roles
        /// </summary>
        Task<List<UserRole>> GetAllRolesAsync();

        /// <summary>Get stored permission overrides for a user (row = non-default choice).</summary>
        Task<List<UserPermission>> GetUserPermissionsAsync(int userId);

        /// <summary>Save one grid checkbox. True = View (read-only), False = no access.</summary>
        Task SetUserPermissionAsync(int userId, string permissionCode, bool allowed);

        /// <summary>Remove all overrides so user follows role privileges only.</summary>
        Task ClearAllPermissionsAsync(int userId);

        /// <summary>
        /// Get active sessions for a user or all users
        /// </summary>
        Task<List<UserSession>> GetActiveSessionsAsync(int? userId = null);

        /// <summary>
        /// Logout a specific user session
        /// </summary>
        Task LogoutUserSessionAsync(string sessionToken);

        /// <summary>
        /// Logout all sessions for a user
        /// </summary>
        Task LogoutAllUserSessionsAsync(int userId);
    }
}
