/*
 * Holds the application's display settings in one ThemeSettings instance, read from a JSON file
 * when the service is constructed and written back after each change. LoadSettings reads the file,
 * or writes a default set if the file is absent. EnsureReadableFontDefaults then raises font sizes
 * and grid row height to fixed minimums and replaces some font choices with the arialbd preset,
 * saving only when something changed. The Update methods and SetSettings change the shared
 * instance and then call SaveSettings, which swallows write errors. FontFamily is resolved through
 * ApplicationFontPresets on every read.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

public class ThemeService
{
    private const string SettingsFileName = "settings.json";
    /// <summary>
    /// The one mutable settings object: getters, updates and saves all use it, and GetSettings
    /// returns this same reference.
    /// </summary>
    private ThemeSettings _settings;

    private static string SettingsFile => AppPaths.GetThemeSettingsFile();

    public ThemeService()
    {
        _settings = new ThemeSettings();
        LoadSettings();
    }

    public string BackgroundColor => _settings.BackgroundColor;
    public string MenuBackgroundColor => _settings.MenuBackgroundColor;
    public string MenuForegroundColor => _settings.MenuForegroundColor;
    public string MenuHoverColor => _settings.MenuHoverColor;
    public string FontFamily => ApplicationFontPresets.ResolveFontFamily(_settings.FontFamily, _settings.FontPresetId);
    public double FontSize => _settings.FontSize;
    public string Theme => _settings.Theme;
    public string DefaultSearchKey => _settings.DefaultSearchKey;

    public void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                // A file holding only null falls back to defaults, and properties missing from the
                // JSON keep the ThemeSettings initializer values.
                _settings = JsonSerializer.Deserialize<ThemeSettings>(json) ?? new ThemeSettings();
            }
            else
            {
                // Create default settings file
                _settings = new ThemeSettings
                {
                    Theme = "Light",
                    BackgroundColor = "#F8F9FA",
                    MenuBackgroundColor = "#2C3E50",
                    MenuForegroundColor = "#FFFFFF",
                    MenuHoverColor = "#34495E",
                    FontFamily = "Arial Bold",
                    FontPresetId = "arialbd",
                    FontSize = 16.0,
                    HelpGridFontSize = 14.0,
                    HelpGridRowHeight = 28.0,
                    DefaultSearchKey = "Name"
                };
                SaveSettings();
            }

            // Runs after every successful load, so values in the file that are below the minimums
            // are raised here and written back.
            EnsureReadableFontDefaults();
        }
        catch
        {
            // Any read or parse error replaces the settings with defaults. The defaults already
            // meet every minimum and use arialbd, so the following call changes nothing and the
            // unreadable file is not overwritten.
            _settings = new ThemeSettings();
            EnsureReadableFontDefaults();
        }
    }

    /// <summary>
    /// The minimums are 16 for FontSize, 14 for HelpGridFontSize and 28 for HelpGridRowHeight.
    /// Example: a file with FontSize 12 and preset calibri ends with FontSize 16, preset arialbd
    /// and family Arial Bold, and is saved once.
    /// </summary>
    private void EnsureReadableFontDefaults()
    {
        var changed = false;

        if (_settings.FontSize < 16.0)
        {
            _settings.FontSize = 16.0;
            changed = true;
        }

        if (_settings.HelpGridFontSize < 14.0)
        {
            _settings.HelpGridFontSize = 14.0;
            changed = true;
        }

        if (_settings.HelpGridRowHeight < 28.0)
        {
            _settings.HelpGridRowHeight = 28.0;
            changed = true;
        }

        // Comparisons ignore case, so a blank preset, any of these three presets or any of these
        // three family names is replaced whatever its casing.
        if (string.IsNullOrWhiteSpace(_settings.FontPresetId) ||
            string.Equals(_settings.FontPresetId, "segoe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_settings.FontPresetId, "semibold", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_settings.FontPresetId, "calibri", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_settings.FontFamily, "Segoe UI", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_settings.FontFamily, "Segoe UI Semibold", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_settings.FontFamily, "Calibri", StringComparison.OrdinalIgnoreCase))
        {
            _settings.FontPresetId = "arialbd";
            _settings.FontFamily = "Arial Bold";
            changed = true;
        }

        // Setting the resolved family does not set changed, so it reaches the file only when
        // another rule fired or a later save runs.
        _settings.FontFamily = ApplicationFontPresets.ResolveFontFamily(_settings.FontFamily, _settings.FontPresetId);

        if (changed)
        {
            SaveSettings();
        }
    }

    /// <summary>
    /// The directory is created first because File.WriteAllText does not create folders. Any
    /// exception is swallowed, so callers cannot tell whether the file was written.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            var directory = AppPaths.GetApplicationDataDirectory();
            Directory.CreateDirectory(directory); // Ensure directory exists
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFile, json);
        } catch { }
    }

    /// <summary>
    /// Only the exact, case-sensitive string Dark picks the dark palette. Any other value, such as
    /// dark, gets the light palette, while Theme keeps the value as passed.
    /// </summary>
    public void UpdateTheme(string theme)
    {
        _settings.Theme = theme;
        if (theme == "Dark")
        {
            _settings.BackgroundColor = "#1E1E1E";
            _settings.MenuBackgroundColor = "#2D2D30";
            _settings.MenuForegroundColor = "#FFFFFF";
            _settings.MenuHoverColor = "#3E3E42";
        }
        else
        {
            _settings.BackgroundColor = "#F8F9FA";
            _settings.MenuBackgroundColor = "#2C3E50";
            _settings.MenuForegroundColor = "#FFFFFF";
            _settings.MenuHoverColor = "#34495E";
        }
        SaveSettings();
    }

    /// <summary>
    /// A blank fontPresetId keeps the stored preset. FontSize is stored as given, and its minimum
    /// of 16 is applied only at the next load. Help grid values below 8 or 18 are ignored, not
    /// clamped: UpdateFont("Arial", 18, 6, 30) keeps the old grid font size and sets the row height
    /// to 30.
    /// </summary>
    public void UpdateFont(string fontFamily, double fontSize, double helpGridFontSize, double helpGridRowHeight, string? fontPresetId = null)
    {
        if (!string.IsNullOrWhiteSpace(fontPresetId))
        {
            _settings.FontPresetId = fontPresetId;
        }

        _settings.FontFamily = ApplicationFontPresets.ResolveFontFamily(fontFamily, _settings.FontPresetId);
        _settings.FontSize = fontSize;
        if (helpGridFontSize >= 8) _settings.HelpGridFontSize = helpGridFontSize;
        if (helpGridRowHeight >= 18) _settings.HelpGridRowHeight = helpGridRowHeight;
        SaveSettings();
    }

    public void UpdateFont(string fontFamily, double fontSize)
    {
        // Passes the current grid values back in. After a load they are at least 14 and 28, so
        // they pass the checks unchanged, and the preset is kept because no id is given.
        UpdateFont(fontFamily, fontSize, _settings.HelpGridFontSize, _settings.HelpGridRowHeight);
    }

    public void UpdateColors(string menuBg, string menuFg, string menuHover)
    {
        _settings.MenuBackgroundColor = menuBg;
        _settings.MenuForegroundColor = menuFg;
        _settings.MenuHoverColor = menuHover;
        SaveSettings();
    }

    /// <summary>
    /// Returns the live instance, not a copy: changes made through it show in the getters at once
    /// but reach the file only on the next save.
    /// </summary>
    public ThemeSettings GetSettings() => _settings;

    /// <summary>
    /// These four properties read StockBillingSettings, not this service's settings, so
    /// ThemeSettings.AllowNegativeBilling does not feed them.
    /// </summary>
    public static bool IsNegativeBillingAllowed => StockBillingSettings.AllowNegativeBilling;

    public static bool IsNegativeBillingQtyAllowed => StockBillingSettings.AllowNegativeBillingQty;

    public static bool IsMinusQtyOnSalesAllowed => StockBillingSettings.AllowMinusQtyOnSales;

    public static bool IsNegativeFreeBillingAllowed => StockBillingSettings.AllowNegativeFreeBilling;

    /// <summary>
    /// Saves the replacement as is; the font minimums and preset rules apply only at the next
    /// LoadSettings.
    /// </summary>
    public void SetSettings(ThemeSettings settings)
    {
        _settings = settings;
        SaveSettings();
    }
}

/// <summary>
/// System.Text.Json serializes this class as the settings file, using these property names.
/// </summary>
public class ThemeSettings
{
    public bool MasterCodeTabStop { get; set; }
    public string DatabasePath { get; set; }
    public LockedMasterListBehavior LockedMasterListBehavior { get; set; }
    public LockedPickerBehavior LockedPickerBehavior { get; set; }
    public string Theme { get; set; } = "Light";
    public string BackgroundColor { get; set; } = "#F8F9FA";
    public string MenuBackgroundColor { get; set; } = "#2C3E50";
    public string MenuForegroundColor { get; set; } = "#FFFFFF";
    public string MenuHoverColor { get; set; } = "#34495E";
    public string FontFamily { get; set; } = "Arial Bold";
    public string FontPresetId { get; set; } = "arialbd";
    public double FontSize { get; set; } = 16.0;
    public double HelpGridFontSize { get; set; } = 14.0;
    public double HelpGridRowHeight { get; set; } = 28.0;
    public string DefaultSearchKey { get; set; } = "Name";

    // Code configuration for Company Primary Data
    public string MainCompanyCodePrefix { get; set; } = "MC";
    public int MainCompanyCodeStartFrom { get; set; } = 1;
    public string CompanyDivisionCodePrefix { get; set; } = "CD";
    public int CompanyDivisionCodeStartFrom { get; set; } = 1;
    
    // Code configuration for Product Group, Category and Salt
    public string ItemGroupCodePrefix { get; set; } = "IG";
    public int ItemGroupCodeStartFrom { get; set; } = 1;
    public string ItemCategoryCodePrefix { get; set; } = "IC";
    public int ItemCategoryCodeStartFrom { get; set; } = 1;
    public string DrugSaltCodePrefix { get; set; } = "DS";
    public int DrugSaltCodeStartFrom { get; set; } = 1;
    
    // Code configuration for Primary Data
    public string TaxCodePrefix { get; set; } = "TX";
    public int TaxCodeStartFrom { get; set; } = 1;
    public string HSNCodePrefix { get; set; } = "HSN";
    public int HSNCodeStartFrom { get; set; } = 1;
    public string ProductCodePrefix { get; set; } = "PRD";
    public int ProductCodeStartFrom { get; set; } = 1;

    // Code: Party, State, Root, City, Area prefix and start-from.
    public string PartyCodePrefix { get; set; } = "PTY";
    public int PartyCodeStartFrom { get; set; } = 1;
    public string StateCodePrefix { get; set; } = "ST";
    public int StateCodeStartFrom { get; set; } = 1;
    public string RootCodePrefix { get; set; } = "RT";
    public int RootCodeStartFrom { get; set; } = 1;
    public string CityCodePrefix { get; set; } = "CT";
    public int CityCodeStartFrom { get; set; } = 1;
    public string AreaCodePrefix { get; set; } = "AR";
    public int AreaCodeStartFrom { get; set; } = 1;

    // Code configuration for Salesman form - Normalized codes with prefixes
    public string LedgerAccountGroupCodePrefix { get; set; } = "LAG";
    public int LedgerAccountGroupCodeStartFrom { get; set; } = 1;
    public string LedgerGroupCodePrefix { get; set; } = "LG";
    public int LedgerGroupCodeStartFrom { get; set; } = 1;
    public string CategoryCodePrefix { get; set; } = "CAT";
    public int CategoryCodeStartFrom { get; set; } = 1;
    public string SalesmanCodePrefix { get; set; } = "SM";
    public int SalesmanCodeStartFrom { get; set; } = 1;

    // Code configuration for Ledger account form
    public string LedgerAccountCodePrefix { get; set; } = "LED";
    public int LedgerAccountCodeStartFrom { get; set; } = 1;

    /// <summary>Default <c>true</c>.</summary>
    public bool AllowNegativeBilling { get; set; } = true;
}
