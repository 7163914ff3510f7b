/*
 * Keeps one process-wide copy of the sales invoice header settings, loaded lazily from a JSON file
 * in the project's Config folder. The first read of Settings loads the file under a lock. A
 * missing file is replaced by a newly written file with default values. Any read or write failure
 * falls back to defaults without raising an error.
 */
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services
{
    /// <summary>
    /// Service to manage Header Settings for Sales Invoice windows
    /// </summary>
    public class SalesInvoiceHeaderSettingsService
    {
        /// <summary>
        /// The shared cached instance. It stays null until the first load, and LoadSettings
        /// replaces it.
        /// </summary>
        private static SalesInvoiceHeaderSettings? _settings;
        private static readonly object _lock = new object();
        
        /// <summary>
        /// The path is recomputed on each use from the project root directory.
        /// </summary>
        private static string SettingsFile => Path.Combine(
            DatabaseService.GetProjectRootDirectory(), 
            "Config", 
            "SalesInvoiceHeaderSettings.json");

        /// <summary>
        /// Gets or loads header settings
        /// </summary>
        public static SalesInvoiceHeaderSettings Settings
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once settings exist, and
                // the inner check stops two threads that both waited from loading twice.
                if (_settings == null)
                {
                    lock (_lock)
                    {
                        if (_settings == null)
                        {
                            LoadSettings();
                        }
                    }
                }
                // LoadSettings assigns _settings on every path, including the catch, so the value
                // is non-null here.
                return _settings!;
            }
        }

        /// <summary>
        /// Load settings from JSON file
        /// </summary>
        public static void LoadSettings()
        {
            try
            {
                // When called directly, LoadSettings reloads from disk outside the lock and
                // replaces the cached instance.
                if (File.Exists(SettingsFile))
                {
                    string json = File.ReadAllText(SettingsFile);
                    // A file holding the JSON literal null deserializes to null, which falls back
                    // to defaults. Keys missing from the file keep the class defaults.
                    _settings = System.Text.Json.JsonSerializer.Deserialize<SalesInvoiceHeaderSettings>(json) 
                                ?? new SalesInvoiceHeaderSettings();
                }
                else
                {
                    _settings = new SalesInvoiceHeaderSettings();
                    // _settings is assigned before saving because SaveSettings returns early when
                    // it is null.
                    SaveSettings();
                }
            }
            catch
            {
                _settings = new SalesInvoiceHeaderSettings();
            }
        }

        /// <summary>
        /// Save settings to JSON file
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                // Before any load, there is nothing to write.
                if (_settings == null) return;

                // Creates the Config folder if it is missing. "Config" is a fallback for when the
                // path has no directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile) ?? "Config");

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = System.Text.Json.JsonSerializer.Serialize(_settings, options);
                File.WriteAllText(SettingsFile, json);
            }
            catch
            {
                // Silently fail - settings will use defaults
            }
        }
    }
}
