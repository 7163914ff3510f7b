/*
 * Authenticates users against the master database and tracks their login sessions. Passwords are
 * checked with PBKDF2-SHA256 over a per-user salt. AuthenticateAsync also counts wrong passwords
 * and locks the account for a fixed time after three. CreateSessionAsync issues a GUID token that
 * ValidateSessionAsync and LogoutSessionAsync look sessions up by. Each method opens and disposes
 * its own master context, so no tracked entities are shared between calls, and failed logins and
 * logouts are also written to the activity log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public class UserAuthenticationService : IUserAuthenticationService
    {
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// HashPassword and VerifyPassword both use PasswordHashSize and Iterations, so changing
        /// either makes every stored hash stop matching.
        /// </summary>
        private const int PasswordHashSize = 32; // 256 bits
        private const int SaltSize = 32; // 256 bits
        private const int Iterations = 100000; // PBKDF2 iterations
        /// <summary>
        /// The 3rd consecutive wrong password locks the account for <see cref="LockoutMinutes"/>
        /// minutes. A signed-in admin can unlock/reset from Utilities → User Management
        /// instead of waiting it out.
        /// </summary>
        private const int MaxFailedLoginAttempts = 3;
        private const int LockoutMinutes = 15;

        public UserAuthenticationService(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        /// <summary>
        /// Draws a fresh random 32-byte salt on each call, so hashing the same password twice gives
        /// different pairs. AuthenticateAsync decodes both from Base64 strings, so they must be
        /// stored in that form.
        /// </summary>
        internal static (byte[] Hash, byte[] Salt) HashPassword(string password)
        {
            using var rng = RandomNumberGenerator.Create();
            var salt = new byte[SaltSize];
            rng.GetBytes(salt);

            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
            var hash = pbkdf2.GetBytes(PasswordHashSize);
            return (hash, salt);
        }

        private static bool VerifyPassword(string password, byte[] storedHash, byte[] storedSalt)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, storedSalt, Iterations, HashAlgorithmName.SHA256);
            var hash = pbkdf2.GetBytes(PasswordHashSize);
            return hash.SequenceEqual(storedHash);
        }

        public async Task<UserAuthenticationResult> AuthenticateAsync(string username, string password)
        {
            try
            {
                // The user entity stays tracked by this context, so the counter and lockout
                // changes below are persisted by its SaveChangesAsync calls.
                using var context = _databaseManager.GetMasterContext();

                var user = await context.AppUsers
                    .Include(u => u.Role)
                    .FirstOrDefaultAsync(u => u.Username == username);

                // An unknown user gets the same message as a wrong password, and since there is no
                // counter to update nothing is saved.
                if (user == null)
                {
                    UserActivityLogWriter.Write("LoginFailed", description: $"Failed login for '{username}'", username: username);
                    return new UserAuthenticationResult
                    {
                        Success = false,
                        Message = "Invalid username or password."
                    };
                }

                // Block login while the lockout is still running
                if (user.LockedUntil.HasValue && user.LockedUntil.Value > DateTime.Now)
                {
                    // Rounds the remaining time up to whole minutes: 10 seconds left reports 1,
                    // and 4 minutes 10 seconds reports 5.
                    int minutesLeft = Math.Max(1, (int)Math.Ceiling((user.LockedUntil.Value - DateTime.Now).TotalMinutes));
                    return new UserAuthenticationResult
                    {
                        Success = false,
                        Message = $"Account is locked for {minutesLeft} more minute(s) after {MaxFailedLoginAttempts} wrong passwords. An administrator can unlock it from Utilities → User Management."
                    };
                }

                // Clear expired lockout
                if (user.LockedUntil.HasValue)
                {
                    // Checks run in the order lockout, disabled, password. An expired lockout is
                    // cleared here only in memory and is saved by a later SaveChangesAsync. A
                    // disabled account returns before any save, so its stored lockout fields keep
                    // their old values.
                    user.LockedUntil = null;
                    user.FailedLoginAttempts = 0;
                }

                if (!user.IsActive)
                {
                    return new UserAuthenticationResult
                    {
                        Success = false,
                        Message = "Account is disabled. Contact administrator."
                    };
                }

                // Convert stored Base64 strings back to byte arrays
                var salt = Convert.FromBase64String(user.PasswordSalt);
                // A stored value that isn't valid Base64 throws FormatException, which the outer
                // catch turns into a failed result.
                var hash = Convert.FromBase64String(user.PasswordHash);

                if (!VerifyPassword(password, hash, salt))
                {
                    // Starting from 0, the first wrong password makes the counter 1 and reports 2
                    // attempts left, and the second makes it 2 and reports 1 left. The third
                    // reaches 3, sets LockedUntil 15 minutes ahead and resets the counter to 0, so
                    // counting starts fresh once the lock expires.
                    user.FailedLoginAttempts++;
                    if (user.FailedLoginAttempts >= MaxFailedLoginAttempts)
                    {
                        user.LockedUntil = DateTime.Now.AddMinutes(LockoutMinutes);
                        user.FailedLoginAttempts = 0;
                        await context.SaveChangesAsync();
                        // The entry is written after the lockout is saved, through the writer's
                        // own context, and that writer swallows its own failures.
                        UserActivityLogWriter.Write("LoginFailed", description: $"Account locked for {LockoutMinutes} minutes after {MaxFailedLoginAttempts} wrong passwords", userId: user.Id, username: user.Username);
                        return new UserAuthenticationResult
                        {
                            Success = false,
                            Message = $"Account locked for {LockoutMinutes} minutes after {MaxFailedLoginAttempts} wrong passwords. An administrator can unlock it, or set a new password, from Utilities → User Management."
                        };
                    }

                    await context.SaveChangesAsync();
                    int attemptsLeft = MaxFailedLoginAttempts - user.FailedLoginAttempts;
                    UserActivityLogWriter.Write("LoginFailed", description: "Failed login (wrong password)", userId: user.Id, username: user.Username);
                    return new UserAuthenticationResult
                    {
                        Success = false,
                        Message = attemptsLeft == 1
                            ? $"Invalid username or password. 1 attempt left. One more wrong password locks the account for {LockoutMinutes} minutes."
                            : $"Invalid username or password. {attemptsLeft} attempts left. {MaxFailedLoginAttempts} wrong passwords lock the account for {LockoutMinutes} minutes."
                    };
                }

                // A correct password clears the counter and the lock and stamps LastLogin in one
                // save. The returned user carries the Role loaded by the Include above.
                user.FailedLoginAttempts = 0;
                user.LockedUntil = null;
                user.LastLogin = DateTime.Now;
                await context.SaveChangesAsync();

                return new UserAuthenticationResult
                {
                    Success = true,
                    User = user
                };
            }
            catch (Exception ex)
            {
                // Any exception, including database and Base64 errors, becomes a failed result
                // carrying the exception message.
                return new UserAuthenticationResult
                {
                    Success = false,
                    Message = $"Authentication failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Unlike AuthenticateAsync and ValidateSessionAsync, this method and the logout and
        /// listing methods let database exceptions reach the caller.
        /// </summary>
        public async Task<string> CreateSessionAsync(int userId, string machineName, string machineId, string ipAddress)
        {
            using var context = _databaseManager.GetMasterContext();

            // Invalidate any existing interactive sessions on the same machine.
            // This prevents false "already logged in" blocks from stale sessions (e.g.
            // after hard reset without clean logout).
            string mid = string.IsNullOrWhiteSpace(machineId) ? GetMachineId() : machineId.Trim();

            // Only active Interactive sessions with the same machine id are closed; sessions from
            // other machines or of other types stay active. Closing them and adding the new
            // session share one SaveChangesAsync.
            var existing = await context.UserSessions
                .Where(s => s.IsActive && s.MachineId == mid && s.SessionType == "Interactive")
                .ToListAsync();

            foreach (var old in existing)
            {
                old.IsActive    = false;
                old.LogoutTime  = DateTime.Now;
            }

            // A null machine name falls back to this machine's name and a null address to the
            // fixed default, while an empty string is kept as given.
            var session = new UserSession
            {
                UserId       = userId,
                SessionToken = Guid.NewGuid().ToString(),
                MachineName  = machineName ?? Environment.MachineName,
                MachineId    = mid,
                IPAddress    = ipAddress ?? "0.0.0.0",
                LoginTime    = DateTime.Now,
                LastActivity = DateTime.Now,
                IsActive     = true,
                SessionType  = "Interactive"
            };

            context.UserSessions.Add(session);
            await context.SaveChangesAsync();

            return session.SessionToken;
        }

        public async Task<UserAuthenticationResult> ValidateSessionAsync(string sessionToken)
        {
            try
            {
                using var context = _databaseManager.GetMasterContext();

                // Only active sessions match, so a token closed by logout or by a later login on
                // the same machine fails here. Each successful check refreshes LastActivity.
                var session = await context.UserSessions
                    .Include(s => s.User)
                        .ThenInclude(u => u.Role)
                    .FirstOrDefaultAsync(s => s.SessionToken == sessionToken && s.IsActive);

                if (session == null)
                {
                    return new UserAuthenticationResult
                    {
                        Success = false,
                        Message = "Session expired or invalid."
                    };
                }

                session.LastActivity = DateTime.Now;
                await context.SaveChangesAsync();

                return new UserAuthenticationResult
                {
                    Success = true,
                    User = session.User
                };
            }
            catch (Exception ex)
            {
                return new UserAuthenticationResult
                {
                    Success = false,
                    Message = $"Session validation failed: {ex.Message}"
                };
            }
        }

        public async Task LogoutSessionAsync(string sessionToken)
        {
            using var context = _databaseManager.GetMasterContext();

            var session = await context.UserSessions
                .Include(s => s.User)
                .FirstOrDefaultAsync(s => s.SessionToken == sessionToken);
            // An unknown token does nothing. A known token is closed even if it is already
            // inactive, and the User include supplies the name for the log entry.
            if (session != null)
            {
                session.IsActive = false;
                session.LogoutTime = DateTime.Now;
                await context.SaveChangesAsync();
                UserActivityLogWriter.Write("Logout", description: "Logged out", userId: session.UserId, username: session.User?.Username);
            }
        }

        public async Task LogoutAllSessionsAsync(int userId)
        {
            using var context = _databaseManager.GetMasterContext();

            // Closes every active session of the user regardless of machine or session type, and
            // writes no activity entry.
            var sessions = await context.UserSessions
                .Where(s => s.UserId == userId && s.IsActive)
                .ToListAsync();

            foreach (var session in sessions)
            {
                session.IsActive = false;
                session.LogoutTime = DateTime.Now;
            }

            await context.SaveChangesAsync();
        }

        public async Task<List<UserSession>> GetActiveSessionsAsync(int userId)
        {
            using var context = _databaseManager.GetMasterContext();

            // Newest login first. The sessions are returned after the context is disposed, so they
            // are untracked and their User navigation isn't included.
            return await context.UserSessions
                .Where(s => s.UserId == userId && s.IsActive)
                .OrderByDescending(s => s.LoginTime)
                .ToListAsync();
        }

        private string GetMachineId()
        {
            // Combines machine name, OS user name and OS version, hashes them with SHA-256 and
            // keeps the first 16 of the 64 hex characters. The id therefore stays the same for one
            // user on one machine while the OS version string is unchanged.
            var machineInfo = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
            var bytes = Encoding.UTF8.GetBytes(machineInfo);
            var hash = SHA256.HashData(bytes);
            return Convert.ToHexString(hash)[..16]; // First 16 chars
        }

        #region Not Yet Implemented

        public Task<UserAuthenticationResult> Verify2FACodeAsync(string sessionToken, string code)
        {
            throw new NotImplementedException("Two-factor authentication not yet implemented.");
        }

        public Task UpdateSessionActivityAsync(string sessionToken)
        {
            throw new NotImplementedException("Session activity update not yet implemented.");
        }

        public Task<(bool Success, string Message)> ChangePasswordAsync(int userId, string oldPassword, string newPassword)
        {
            throw new NotImplementedException("Password change not yet implemented.");
        }

        public Task<(bool Success, string Message, string? ResetToken)> RequestPasswordResetAsync(string email)
        {
            throw new NotImplementedException("Password reset request not yet implemented.");
        }

        public Task<(bool Success, string Message)> ResetPasswordAsync(string resetToken, string newPassword)
        {
            throw new NotImplementedException("Password reset not yet implemented.");
        }

        #endregion
    }
}
