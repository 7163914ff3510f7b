using System.Threading.Tasks;

namespace ObtaVex.Services.Interfaces
{
    /// <summary>
    /// 2FA verification (Google Authenticator + Email OTP only).
    /// </summary>
    public interface ITwoFactorAuthService
    {
        /// <summary>
        /// Generate secret for Google Authenticator and enable 2FA
        /// </summary>
        Task<(bool Success, string Message)> Enable2FAAsync(int userId);

        /// <summary>
        /// Disable 2FA for user
        /// </summary>
        Task<(bool Success, string Message)> Disable2FAAsync(int userId);

        /// <summary>
        /// Enable Email OTP method
        /// </summary>
        Task<(bool Success, string Message)> EnableEmail2FAAsync(int userId);

        /// <summary>
        /// Disable Email OTP (does not disable Google 2FA)
        /// </summary>
        Task<(bool Success, string Message)> DisableEmail2FAAsync(int userId);

        /// <summary>
        /// Generate and send email OTP to user
        /// </summary>
        Task<(bool Success, string Message)> GenerateAndSendOTPAsync(int userId);

        /// <summary>
        /// Verify code (either Google Authenticator or Email OTP)
        /// </summary>
        Task<bool> VerifyOTPAsync(int userId, string code);

        /// <summary>
        /// Verify session token and code (for login flow)
        /// </summary>
        Task<bool> VerifyOTPAsync(string sessionToken, string code);

        /// <summary>
        /// Cleanup expired OTP records
        /// </summary>
        Task CleanupExpiredOTPsAsync();

        /// <summary>Supervisor emergency: remove 2FA and OTPs without requiring the user's device.</summary>
        Task ForceDisable2FAAsync(int userId);
    }
}
