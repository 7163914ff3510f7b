/*
 * Keeps two separate record-action passwords, one for edit and one for delete, in the settings
 * service. Each is stored as a Base64 PBKDF2-SHA256 hash with its own random salt and an enabled
 * flag. IsEnabled, IsFeatureFlagOn, HasPasswordConfigured and Verify all call EnsureDefaults
 * first. It copies any legacy combined hash into empty slots, then fills any slot still empty with
 * the default password and turns it on. A locked static flag caches that seeding for the process.
 * SetPassword, SetEnabled and ClearPassword write straight to settings and set the initialized
 * marker, which stops seeding in later runs.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// Unified/separate record action: edit vs delete. Legacy combined password from older builds is migrated on first use.
    /// </summary>
    public static class EditDeletePasswordService
    {
        public const string DefaultPassword = "123";

        /// <summary>True after first defaults seed (edit/delete enabled flags); UI must not overwrite them to false on first show.</summary>
        public const string InitializedKey = "RecordActionPassword.Initialized";

        private const string LegacyEnabledKey = "EditDeletePassword.Enabled";
        private const string LegacyHashKey = "EditDeletePassword.Hash";
        private const string LegacySaltKey = "EditDeletePassword.Salt";
        private const string LegacyInitializedKey = "EditDeletePassword.Initialized";

        /// <summary>
        /// Verify derives the same length from the stored salt with the same iteration count, so
        /// changing this, SaltSize's pairing or Iterations makes every stored hash fail to match.
        /// </summary>
        private const int PasswordHashSize = 32;
        private const int SaltSize = 32;
        private const int Iterations = 100000;
        private const int MinPasswordLength = 3;

        /// <summary>
        /// Read outside the lock as a fast path and read again inside it, so only one thread seeds;
        /// set only after seeding finishes or the marker is found.
        /// </summary>
        private static bool _defaultsEnsured;
        private static readonly object EnsureLock = new();

        /// <summary>
        /// Resolved again on every access; when it is null the setters do nothing through ?. and
        /// the reads fall back to their defaults.
        /// </summary>
        private static ISettingsService? Settings =>
            AppServiceProvider.Current?.GetService<ISettingsService>();

        /// <summary>
        /// Any kind other than Edit maps to the delete keys.
        /// </summary>
        private static string EnabledKey(RecordActionPasswordKind kind) => kind switch
        {
            RecordActionPasswordKind.Edit => "EditPassword.Enabled",
            _ => "DeletePassword.Enabled",
        };

        private static string HashKey(RecordActionPasswordKind kind) => kind switch
        {
            RecordActionPasswordKind.Edit => "EditPassword.Hash",
            _ => "DeletePassword.Hash",
        };

        private static string SaltKey(RecordActionPasswordKind kind) => kind switch
        {
            RecordActionPasswordKind.Edit => "EditPassword.Salt",
            _ => "DeletePassword.Salt",
        };

        /// <summary>
        /// First run: Edit password, Delete password, and both enabled with default <see cref="DefaultPassword"/> when none configured.
        /// Migrates legacy <c>EditDeletePassword.*</c> into edit and delete slots if present.
        /// </summary>
        public static void EnsureDefaults()
        {
            if (_defaultsEnsured)
                return;

            lock (EnsureLock)
            {
                if (_defaultsEnsured)
                    return;

                var s = Settings;
                if (s == null)
                {
                    // Avoid caching a failed run (e.g. DI not ready); try again on next access.
                    return;
                }

                // The marker is compared as text "true", ignoring case; every setter also writes
                // it, so once a user changes anything the defaults are never seeded again.
                if (string.Equals(s.GetSetting(InitializedKey, string.Empty), "true", StringComparison.OrdinalIgnoreCase))
                {
                    _defaultsEnsured = true;
                    return;
                }

                // Migration runs first so that legacy values fill the empty slots;
                // EnsureKindDefault then sees those slots as configured and leaves them alone.
                TryMigrateLegacyCombinedPassword(s);

                EnsureKindDefault(RecordActionPasswordKind.Edit);
                EnsureKindDefault(RecordActionPasswordKind.Delete);

                s.SetSetting(InitializedKey, "true");
                s.SetSetting(LegacyInitializedKey, "true");
                _defaultsEnsured = true;
            }
        }

        private static void EnsureKindDefault(RecordActionPasswordKind kind)
        {
            // If edit was migrated and delete was empty, only delete gets the default password and
            // an enabled flag of true.
            if (HasPasswordConfiguredCore(kind))
                return;
            SetPassword(kind, DefaultPassword);
            SetEnabled(kind, true);
        }

        private static void TryMigrateLegacyCombinedPassword(ISettingsService settings)
        {
            var hash = settings.GetSetting(LegacyHashKey, string.Empty);
            var salt = settings.GetSetting(LegacySaltKey, string.Empty);
            if (string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(salt))
                return;

            // A missing or unparsable legacy flag counts as off; migrated slots copy this value,
            // while defaulted slots are always enabled.
            var legacyFlagOn = bool.TryParse(settings.GetSetting(LegacyEnabledKey, bool.FalseString), out var en) && en;

            foreach (var kind in new[] { RecordActionPasswordKind.Edit, RecordActionPasswordKind.Delete })
            {
                // A kind that already has its own hash and salt keeps them.
                if (HasPasswordConfiguredCore(kind))
                    continue;

                settings.SetSetting(HashKey(kind), hash);
                settings.SetSetting(SaltKey(kind), salt);
                settings.SetSetting(EnabledKey(kind), legacyFlagOn ? "true" : "false");
            }
        }

        public static bool IsEnabled(RecordActionPasswordKind kind)
        {
            EnsureDefaults();
            // Both conditions are needed: a flag of "true" whose hash was cleared still reports
            // disabled.
            return bool.TryParse(Settings?.GetSetting(EnabledKey(kind), bool.FalseString), out var e) && e
                && HasPasswordConfiguredCore(kind);
        }

        /// <summary>Toggle value only (for UI sync). No password checks — those would clear the checkbox while typing.</summary>
        public static bool IsFeatureFlagOn(RecordActionPasswordKind kind)
        {
            EnsureDefaults();
            return bool.TryParse(Settings?.GetSetting(EnabledKey(kind), bool.FalseString), out var e) && e;
        }

        public static bool HasPasswordConfigured(RecordActionPasswordKind kind)
        {
            EnsureDefaults();
            return HasPasswordConfiguredCore(kind);
        }

        public static void SetEnabled(RecordActionPasswordKind kind, bool enabled)
        {
            Settings?.SetSetting(EnabledKey(kind), enabled ? "true" : "false");
            // Writing the marker here stops a later EnsureDefaults from reseeding over the user's
            // choice.
            Settings?.SetSetting(InitializedKey, "true");
        }

        public static void SetPassword(RecordActionPasswordKind kind, string password)
        {
            // A whitespace-only value is rejected whatever its length; the length check counts
            // every character. Nothing is written when this throws.
            if (string.IsNullOrWhiteSpace(password) || password.Length < MinPasswordLength)
                throw new InvalidOperationException($"Password must be at least {MinPasswordLength} characters.");

            // A fresh salt is made on each call, so setting the same password twice stores
            // different hashes.
            var (hash, salt) = HashPassword(password);
            Settings?.SetSetting(HashKey(kind), hash);
            Settings?.SetSetting(SaltKey(kind), salt);
            Settings?.SetSetting(InitializedKey, "true");
        }

        public static void ClearPassword(RecordActionPasswordKind kind)
        {
            Settings?.SetSetting(HashKey(kind), string.Empty);
            Settings?.SetSetting(SaltKey(kind), string.Empty);
            // Clearing also turns the flag off, which keeps IsFeatureFlagOn in line with
            // IsEnabled.
            Settings?.SetSetting(EnabledKey(kind), "false");
            Settings?.SetSetting(InitializedKey, "true");
        }

        public static bool Verify(RecordActionPasswordKind kind, string? password)
        {
            EnsureDefaults();

            // Returns false for a null or empty password, or when no hash is stored, before doing
            // any key derivation.
            if (string.IsNullOrEmpty(password) || !HasPasswordConfiguredCore(kind))
                return false;

            try
            {
                // Settings was non-null inside HasPasswordConfiguredCore just above, which is why
                // it is dereferenced here without a check.
                var storedHash = Convert.FromBase64String(Settings!.GetSetting(HashKey(kind), string.Empty));
                var storedSalt = Convert.FromBase64String(Settings!.GetSetting(SaltKey(kind), string.Empty));
                using var rfc2898 = new Rfc2898DeriveBytes(password, storedSalt, Iterations, HashAlgorithmName.SHA256);
                var hashToCompare = rfc2898.GetBytes(PasswordHashSize);
                // This takes the same time whatever the contents, and it returns false when the
                // two lengths differ.
                return CryptographicOperations.FixedTimeEquals(hashToCompare, storedHash);
            }
            catch
            {
                // Bad Base64 or a failed derivation counts as a mismatch rather than an error.
                return false;
            }
        }

        private static bool HasPasswordConfiguredCore(RecordActionPasswordKind kind)
        {
            var hash = Settings?.GetSetting(HashKey(kind), string.Empty);
            var salt = Settings?.GetSetting(SaltKey(kind), string.Empty);
            // A value that is only whitespace counts as absent, and both hash and salt must be
            // present.
            return !string.IsNullOrWhiteSpace(hash) && !string.IsNullOrWhiteSpace(salt);
        }

        private static (string hash, string salt) HashPassword(string password)
        {
            var salt = new byte[SaltSize];
            // Fills the salt from the cryptographic random number generator.
            RandomNumberGenerator.Fill(salt);
            using var rfc2898 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
            var hash = rfc2898.GetBytes(PasswordHashSize);
            return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
        }
    }
}
