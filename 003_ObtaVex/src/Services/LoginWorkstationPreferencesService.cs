using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Re-fills the login username when a workstation reopens the app. This is a user-level
/// convenience that never touches the database, so it is safe before any login succeeds.
/// </summary>
public static class LoginWorkstationPreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Serializes reads and writes of the preferences file within this process.
    /// </summary>
    private static readonly object Gate = new();

    private static string SettingsPath =>
        Path.Combine(AppPaths.GetApplicationDataDirectory(), "login-workstation-preferences.json");

    public static string? GetLastUsername()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return null;

                var value = JsonSerializer
                    .Deserialize<LoginWorkstationPreferences>(File.ReadAllText(SettingsPath))
                    ?.LastUsername?.Trim();
                // Blank or whitespace-only stored values are treated as absent.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }
    }

    public static void SaveLastUsername(string? username)
    {
        var value = username?.Trim() ?? string.Empty;
        // Empty or whitespace usernames are ignored, so an earlier remembered name is not
        // overwritten.
        if (string.IsNullOrWhiteSpace(value))
            return;

        lock (Gate)
        {
            try
            {
                // Creates the data directory on first save. Calling it again when the directory
                // exists has no effect.
                Directory.CreateDirectory(AppPaths.GetApplicationDataDirectory());
                var preferences = new LoginWorkstationPreferences { LastUsername = value };
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(preferences, JsonOptions));
            }
            catch
            {
                // A remembered username is a convenience, never a reason to block login.
            }
        }
    }

    private sealed class LoginWorkstationPreferences
    {
        public string? LastUsername { get; set; }
    }
}
