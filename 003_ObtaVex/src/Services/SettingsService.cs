/*
 * Holds the application's billing, rate, tax and appearance settings in memory, and raises change
 * notifications so bound views refresh. LoadSettings reads every key/value row from the master
 * database context in one query into the backing fields, and SaveSettings writes each value back
 * as its own upsert through SetSetting. The three negative-billing properties are linked: the
 * combined flag is the AND of the quantity and free flags, and setting it overwrites both.
 * GetSetting and SetSetting also serve arbitrary keys, and each call opens its own context.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public class SettingsService : ISettingsService, INotifyPropertyChanged
{
    private readonly IDatabaseManager _databaseManager;

    // Settings properties
    private bool _allowNegativeBilling = true;
    /// <summary>
    /// The quantity and free flags are the source of truth for AllowNegativeBilling. LoadSettings
    /// sets them to true when their keys are absent.
    /// </summary>
    private bool _allowNegativeBillingQty = true;
    private bool _allowNegativeFreeBilling = true;
    private bool _allowMinusQtyOnSales = true;
    private bool _enableBillToShipTo = false;
    private bool _allowDecimalQtyAndFree = false;
    /// <summary>
    /// Values reach this field only through RateDecimalPolicy.Clamp, both from the setter and when
    /// loading.
    /// </summary>
    private int _rateDecimalPlaces = 3;
    private string _defaultRateType = "MRP";
    private string _autoBatchSelectionMode = "FEFO";
    private string _taxCalculationMethod = "Exclusive";
    private string _themeBackgroundColor = "#FFFFFF";
    private string _themeMenuColor = "#2196F3";
    private string _fontFamily = "Segoe UI";
    private double _fontSize = 12;

    public SettingsService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Reading gives the AND of the two parts, so with Qty true and Free false this is false.
    /// Writing sets both parts to the same value and raises change events for all three properties
    /// so bindings stay consistent.
    /// </summary>
    public bool AllowNegativeBilling
    {
        get => _allowNegativeBillingQty && _allowNegativeFreeBilling;
        set
        {
            _allowNegativeBillingQty = value;
            _allowNegativeFreeBilling = value;
            _allowNegativeBilling = value;
            OnPropertyChanged(nameof(AllowNegativeBilling));
            OnPropertyChanged(nameof(AllowNegativeBillingQty));
            OnPropertyChanged(nameof(AllowNegativeFreeBilling));
        }
    }

    /// <summary>
    /// Changing one part can change the combined value, so change events fire for both properties.
    /// </summary>
    public bool AllowNegativeBillingQty
    {
        get => _allowNegativeBillingQty;
        set
        {
            _allowNegativeBillingQty = value;
            _allowNegativeBilling = _allowNegativeBillingQty && _allowNegativeFreeBilling;
            OnPropertyChanged(nameof(AllowNegativeBillingQty));
            OnPropertyChanged(nameof(AllowNegativeBilling));
        }
    }

    public bool AllowNegativeFreeBilling
    {
        get => _allowNegativeFreeBilling;
        set
        {
            _allowNegativeFreeBilling = value;
            _allowNegativeBilling = _allowNegativeBillingQty && _allowNegativeFreeBilling;
            OnPropertyChanged(nameof(AllowNegativeFreeBilling));
            OnPropertyChanged(nameof(AllowNegativeBilling));
        }
    }

    public bool AllowMinusQtyOnSales
    {
        get => _allowMinusQtyOnSales;
        set
        {
            _allowMinusQtyOnSales = value;
            OnPropertyChanged(nameof(AllowMinusQtyOnSales));
        }
    }

    public bool EnableBillToShipTo
    {
        get => _enableBillToShipTo;
        set
        {
            _enableBillToShipTo = value;
            OnPropertyChanged(nameof(EnableBillToShipTo));
        }
    }

    public bool AllowDecimalQtyAndFree
    {
        get => _allowDecimalQtyAndFree;
        set
        {
            _allowDecimalQtyAndFree = value;
            OnPropertyChanged(nameof(AllowDecimalQtyAndFree));
        }
    }

    /// <summary>
    /// Out-of-range input is passed through RateDecimalPolicy.Clamp before storing, so the value
    /// read back may differ from the one assigned.
    /// </summary>
    public int RateDecimalPlaces
    {
        get => _rateDecimalPlaces;
        set
        {
            _rateDecimalPlaces = RateDecimalPolicy.Clamp(value);
            OnPropertyChanged(nameof(RateDecimalPlaces));
        }
    }

    public string DefaultRateType
    {
        get => _defaultRateType;
        set
        {
            _defaultRateType = value;
            OnPropertyChanged(nameof(DefaultRateType));
        }
    }

    public string AutoBatchSelectionMode
    {
        get => _autoBatchSelectionMode;
        set
        {
            _autoBatchSelectionMode = value;
            OnPropertyChanged(nameof(AutoBatchSelectionMode));
        }
    }

    public string TaxCalculationMethod
    {
        get => _taxCalculationMethod;
        set
        {
            _taxCalculationMethod = value;
            OnPropertyChanged(nameof(TaxCalculationMethod));
        }
    }

    public string ThemeBackgroundColor
    {
        get => _themeBackgroundColor;
        set
        {
            _themeBackgroundColor = value;
            OnPropertyChanged(nameof(ThemeBackgroundColor));
        }
    }

    public string ThemeMenuColor
    {
        get => _themeMenuColor;
        set
        {
            _themeMenuColor = value;
            OnPropertyChanged(nameof(ThemeMenuColor));
        }
    }

    public string FontFamily
    {
        get => _fontFamily;
        set
        {
            _fontFamily = value;
            OnPropertyChanged(nameof(FontFamily));
        }
    }

    /// <summary>
    /// The setter accepts any double. SaveSettings stores it with one decimal place, so 12.25 is
    /// saved as "12.3" in the current culture.
    /// </summary>
    public double FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value;
            OnPropertyChanged(nameof(FontSize));
        }
    }

    /// <summary>
    /// Assigns backing fields directly, so no PropertyChanged events fire during a load. A failure
    /// while opening the context or running the query leaves every field as it was.
    /// </summary>
    public void LoadSettings()
    {
        try
        {
            using var context = _databaseManager.GetMasterContext();

            var settings = context.AppSettings.AsNoTracking().ToList();

            var haveQtyKey = false;
            var haveFreeKey = false;
            var haveMinusKey = false;

            foreach (var setting in settings)
            {
                switch (setting.Key)
                {
                    case "AllowNegativeBillingQty":
                        // A value that fails to parse counts as true: "False" gives false, but
                        // "abc" or null gives true. EnableBillToShipTo and AllowDecimalQtyAndFree
                        // below work the other way and give false on bad input.
                        _allowNegativeBillingQty = !bool.TryParse(setting.Value, out var negQty) || negQty;
                        haveQtyKey = true;
                        break;
                    case "AllowNegativeFreeBilling":
                        _allowNegativeFreeBilling = !bool.TryParse(setting.Value, out var negFree) || negFree;
                        haveFreeKey = true;
                        break;
                    case "AllowMinusQtyOnSales":
                        _allowMinusQtyOnSales = !bool.TryParse(setting.Value, out var minusOnSales) || minusOnSales;
                        haveMinusKey = true;
                        break;
                    case "EnableBillToShipTo":
                        _enableBillToShipTo = bool.TryParse(setting.Value, out var ebts) && ebts;
                        break;
                    case "AllowDecimalQtyAndFree":
                        _allowDecimalQtyAndFree = bool.TryParse(setting.Value, out var adqf) && adqf;
                        break;
                    case "RateDecimalPlaces":
                        // The raw string is clamped through RateDecimalPolicy, which turns the
                        // stored text into a valid place count.
                        _rateDecimalPlaces = RateDecimalPolicy.Clamp(setting.Value);
                        break;
                    case "DefaultRateType":
                        // A null stored value falls back to the built-in default. An empty string
                        // is kept as it is.
                        _defaultRateType = setting.Value ?? "MRP";
                        break;
                    case "AutoBatchSelectionMode":
                        _autoBatchSelectionMode = setting.Value ?? "FEFO";
                        break;
                    case "TaxCalculationMethod":
                        _taxCalculationMethod = setting.Value ?? "Exclusive";
                        break;
                    case "ThemeBackgroundColor":
                        _themeBackgroundColor = setting.Value ?? "#FFFFFF";
                        break;
                    case "ThemeMenuColor":
                        _themeMenuColor = setting.Value ?? "#2196F3";
                        break;
                    case "FontFamily":
                        _fontFamily = setting.Value ?? "Segoe UI";
                        break;
                    case "FontSize":
                        // Parsing uses the current culture, the same culture SaveSettings uses to
                        // write the value. Unparseable text falls back to 12.
                        _fontSize = double.TryParse(setting.Value, out var fs) ? fs : 12;
                        break;
                }
            }

            // These checks reset defaults after the loop, so a row missing from this load gives
            // true even if an earlier load set false.
            if (!haveQtyKey)
            {
                _allowNegativeBillingQty = true;
            }

            if (!haveFreeKey)
            {
                _allowNegativeFreeBilling = true;
            }

            // Without its own row, minus-quantity-on-sales follows the quantity flag. For example,
            // a row with AllowNegativeBillingQty "False" and no AllowMinusQtyOnSales row leaves
            // both false.
            if (!haveMinusKey)
            {
                _allowMinusQtyOnSales = _allowNegativeBillingQty;
            }

            _allowNegativeBilling = _allowNegativeBillingQty && _allowNegativeFreeBilling;
        }
        catch (Exception)
        {
            // Use default values if loading fails
        }
    }

    /// <summary>
    /// Writes 14 keys, each in a separate context and save, and SetSetting swallows its own errors.
    /// A failure on one key therefore does not stop the rest, and there is no all-or-nothing write.
    /// The combined AllowNegativeBilling key is stored too, though LoadSettings rebuilds it from
    /// the two part flags.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            SetSetting("AllowNegativeBilling", AllowNegativeBilling.ToString());
            SetSetting("AllowNegativeBillingQty", _allowNegativeBillingQty.ToString());
            SetSetting("AllowNegativeFreeBilling", _allowNegativeFreeBilling.ToString());
            SetSetting("AllowMinusQtyOnSales", _allowMinusQtyOnSales.ToString());
            SetSetting("EnableBillToShipTo", _enableBillToShipTo.ToString());
            SetSetting("AllowDecimalQtyAndFree", _allowDecimalQtyAndFree.ToString());
            SetSetting("RateDecimalPlaces", _rateDecimalPlaces.ToString(System.Globalization.CultureInfo.InvariantCulture));
            SetSetting("DefaultRateType", _defaultRateType);
            SetSetting("AutoBatchSelectionMode", _autoBatchSelectionMode);
            SetSetting("TaxCalculationMethod", _taxCalculationMethod);
            SetSetting("ThemeBackgroundColor", _themeBackgroundColor);
            SetSetting("ThemeMenuColor", _themeMenuColor);
            SetSetting("FontFamily", _fontFamily);
            SetSetting("FontSize", _fontSize.ToString("F1"));
        }
        catch (Exception)
        {
            // Handle save error silently
        }
    }

    /// <summary>
    /// Read-only lookup with no tracking. A missing row, a null Value or any database error returns
    /// defaultValue.
    /// </summary>
    public string GetSetting(string key, string defaultValue = "")
    {
        try
        {
            using var context = _databaseManager.GetMasterContext();
            var setting = context.AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == key);
            return setting?.Value ?? defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// The row is queried with tracking, so changing Value marks it modified for SaveChanges. A key
    /// with no row is inserted with Category "General". Errors are swallowed, so callers cannot
    /// tell whether the write succeeded.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        try
        {
            using var context = _databaseManager.GetMasterContext();
            var setting = context.AppSettings.FirstOrDefault(s => s.Key == key);
            if (setting != null)
            {
                setting.Value = value;
            }
            else
            {
                context.AppSettings.Add(new Models.AppSettings
                {
                    Key = key,
                    Value = value,
                    Category = "General"
                });
            }
            context.SaveChanges();
        }
        catch (Exception)
        {
            // Handle save error silently
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Setters pass names explicitly with nameof. Events fire even when the new value equals the
    /// old one.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
