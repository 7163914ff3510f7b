using System.ComponentModel;
using ObtaVex.Models;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Application settings service for managing configuration settings, theme preferences, and operational parameters.
/// Provides methods to load, save, and modify application settings.
/// </summary>
public interface ISettingsService : INotifyPropertyChanged
{
    /// <summary>Indicates whether to allow negative (sale) billing.</summary>
    bool AllowNegativeBilling { get; set; }

    /// <summary>Indicates whether to allow negative quantity billing.</summary>
    bool AllowNegativeBillingQty { get; set; }

    /// <summary>Indicates whether to allow negative free quantity billing.</summary>
    bool AllowNegativeFreeBilling { get; set; }

    /// <summary>Allows negative billed qty, free qty, and line total on sales invoice entry only (overrides <see cref="AllowNegativeBilling"/> for sales when enabled).</summary>
    bool AllowMinusQtyOnSales { get; set; }

    /// <summary>When enabled, sales invoice shows an editable Ship To block that defaults from the customer master.</summary>
    bool EnableBillToShipTo { get; set; }

    /// <summary>Allows decimal quantity and free quantity.</summary>
    bool AllowDecimalQtyAndFree { get; set; }

    /// <summary>Number of decimal places for rates.</summary>
    int RateDecimalPlaces { get; set; }

    /// <summary>Default rate type: EPR, NPR, or MRP.</summary>
    string DefaultRateType { get; set; }

    /// <summary>Method for automatic batch selection: FEFO (First Expiry First Out) or FIFO (First In First Out).</summary>
    string AutoBatchSelectionMode { get; set; }

    /// <summary>Method for tax calculation: Exclusive or Inclusive.</summary>
    string TaxCalculationMethod { get; set; }

    /// <summary>Main application background color.</summary>
    string ThemeBackgroundColor { get; set; }

    /// <summary>Menu bar background color.</summary>
    string ThemeMenuColor { get; set; }

    /// <summary>Fonts family name.</summary>
    string FontFamily { get; set; }

    /// <summary>Fonts base size in points.</summary>
    double FontSize { get; set; }

    /// <summary>Loads current settings from storage into the service's properties.</summary>
    void LoadSettings();

    /// <summary>Saves current property values to persistent storage.</summary>
    void SaveSettings();

    /// <summary>Gets a setting value by key.</summary>
    string GetSetting(string key, string defaultValue = "");

    /// <summary>Sets a setting value by key.</summary>
    void SetSetting(string key, string value);
}
