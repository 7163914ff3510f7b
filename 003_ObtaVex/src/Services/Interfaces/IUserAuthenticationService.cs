using ObtaVex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObtaVex.Services.Interfaces
{
    /// <summary>
    /// User authentication result
    /// </summary>
    public class UserAuthenticationResult
    {
        /// <summary>
        /// Outcome of a login or session check. When Requires2FA is true, SessionToken is the value
        /// to pass to Verify2FACodeAsync.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public AppUser User { get; set; }
        public string SessionToken { get; set; }
        public bool RequiresPasswordChange { get; set; }
        public bool Requires2FA { get; set; }
        /// <summary>
        /// IsLocked goes with LockoutUntil. The time is null when no end is set.
        /// </summary>
        public bool IsLocked { get; set; }
        public System.DateTime? LockoutUntil { get; set; }
        /// <summary>
        /// Carries extra text alongside a successful result. Message holds the main outcome.
        /// </summary>
        public string WarningMessage { get; set; }
    }

    /// <summary>
    /// Interface for user authentication and password management
    /// </summary>
    public interface IUserAuthenticationService
    {
        /// <summary>
        /// Authenticate user with username and password
        /// </summary>
        Task<UserAuthenticationResult> AuthenticateAsync(string username, string password);

        /// <summary>
        /// Validate if a session token is still valid
        /// </summary>
        Task<UserAuthenticationResult> ValidateSessionAsync(string sessionToken);

        /// <summary>
        /// Verify 2FA code (supports both Google Authenticator and Email OTP)
        /// </summary>
        Task<UserAuthenticationResult> Verify2FACodeAsync(string sessionToken, string code);

        /// <summary>
        /// Create a new session for a user
        /// </summary>
        Task<string> CreateSessionAsync(int userId, string machineName, string machineId, string ipAddress);

        /// <summary>
        /// Update session activity timestamp
        /// </summary>
        Task UpdateSessionActivityAsync(string sessionToken);

        /// <summary>
        /// Logout a specific session
        /// </summary>
        Task LogoutSessionAsync(string sessionToken);

        /// <summary>
        /// Logout all sessions for a user
        /// </summary>
        Task LogoutAllSessionsAsync(int userId);

        /// <summary>
        /// Get all active sessions for a user
        /// </summary>
        Task<List<UserSession>> GetActiveSessionsAsync(int userId);

        /// <summary>
        /// Change user password
        /// </summary>
        Task<(bool Success, string Message)> ChangePasswordAsync(int userId, string oldPassword, string newPassword);

        /// <summary>
        /// Request password reset
        /// </summary>
        Task<(bool Success, string Message, string ResetToken)> RequestPasswordResetAsync(string email);

        /// <summary>
        /// Confirm password reset with token
        /// </summary>
        Task<(bool Success, string Message)> ResetPasswordAsync(string resetToken, string newPassword);
    }
}
