/*
 * Presents application settings for editing by binding straight through to ISettingsService, with
 * no copies kept in the view model. The constructor calls LoadSettings so the first binding reads
 * stored values. Each setter writes into the service at once, so edits live in the service until
 * SaveCommand persists them through SaveSettings. CancelCommand calls LoadSettings again and then
 * raises change notifications by hand, because the values change underneath without any setter
 * running. The three option lists only feed dropdowns; no setter checks a value against them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// ViewModel for application settings.
    /// Wraps ISettingsService with UI-bindable properties organized by section.
    /// </summary>
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Holds every setting value; the view model has no backing fields of its own, so whatever
        /// state this service has is what the bindings show.
        /// </summary>
        private readonly ISettingsService _settingsService;

        public SettingsViewModel(ISettingsService settingsService)
        {
            // A null service is rejected here, because every property getter below would otherwise
            // fail on first binding.
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            SaveCommand = new RelayCommand(ExecuteSave);
            CancelCommand = new RelayCommand(ExecuteCancel);

            // Runs after the commands are built, so a failure in LoadSettings propagates out of
            // the constructor instead of reaching the ErrorMessage handling in the commands.
            _settingsService.LoadSettings();
        }

        // --- Dropdown source lists ---
        public List<string> RateTypeOptions { get; } = new()
        {
            "MRP", "SaleRate1", "SaleRate2", "SaleRate3", "SaleRate4",
            "PurchaseRate", "EPR", "NPR"
        };

        /// <summary>
        /// Fixed labels offered for AutoBatchSelectionMode; the setter accepts any string, so the
        /// list limits choices only through the UI.
        /// </summary>
        public List<string> BatchSelectionModeOptions { get; } = new()
        {
            "FEFO", "FIFO", "Manual"
        };

        /// <summary>
        /// Fixed labels offered for TaxCalculationMethod; as with the other lists, nothing below
        /// enforces membership.
        /// </summary>
        public List<string> TaxCalcMethodOptions { get; } = new()
        {
            "Inclusive", "Exclusive"
        };

        // --- Sales Behavior Properties ---
        public bool AllowNegativeBilling
        {
            get => _settingsService.AllowNegativeBilling;
            // Writes straight to the service and raises no notification of its own; other controls
            // bound to this property are refreshed only when the two setters below, or a cancel,
            // raise its name.
            set => _settingsService.AllowNegativeBilling = value;
        }

        public bool AllowNegativeBillingQty
        {
            get => _settingsService.AllowNegativeBillingQty;
            set
            {
                // The equality guard keeps a binding that writes back the same value from raising
                // notifications in a loop.
                if (_settingsService.AllowNegativeBillingQty != value)
                {
                    _settingsService.AllowNegativeBillingQty = value;
                    OnPropertyChanged(nameof(AllowNegativeBillingQty));
                    // Also notifies AllowNegativeBilling, so any binding to it re-reads the
                    // service after this flag changes.
                    OnPropertyChanged(nameof(AllowNegativeBilling));
                }
            }
        }

        public bool AllowMinusQtyOnSales
        {
            get => _settingsService.AllowMinusQtyOnSales;
            set
            {
                if (_settingsService.AllowMinusQtyOnSales != value)
                {
                    _settingsService.AllowMinusQtyOnSales = value;
                    OnPropertyChanged(nameof(AllowMinusQtyOnSales));
                }
            }
        }

        public bool AllowNegativeFreeBilling
        {
            get => _settingsService.AllowNegativeFreeBilling;
            set
            {
                if (_settingsService.AllowNegativeFreeBilling != value)
                {
                    _settingsService.AllowNegativeFreeBilling = value;
                    OnPropertyChanged(nameof(AllowNegativeFreeBilling));
                    // Like AllowNegativeBillingQty, this flag re-notifies AllowNegativeBilling so
                    // both displays stay in step.
                    OnPropertyChanged(nameof(AllowNegativeBilling));
                }
            }
        }

        public string DefaultRateType
        {
            get => _settingsService.DefaultRateType;
            set
            {
                // String comparison is ordinal and case-sensitive, so changing only the case, for
                // example "mrp" to "MRP", still counts as a change.
                if (_settingsService.DefaultRateType != value)
                {
                    _settingsService.DefaultRateType = value;
                    OnPropertyChanged(nameof(DefaultRateType));
                }
            }
        }

        public string AutoBatchSelectionMode
        {
            get => _settingsService.AutoBatchSelectionMode;
            set
            {
                if (_settingsService.AutoBatchSelectionMode != value)
                {
                    _settingsService.AutoBatchSelectionMode = value;
                    OnPropertyChanged(nameof(AutoBatchSelectionMode));
                }
            }
        }

        public string TaxCalculationMethod
        {
            get => _settingsService.TaxCalculationMethod;
            set
            {
                if (_settingsService.TaxCalculationMethod != value)
                {
                    _settingsService.TaxCalculationMethod = value;
                    OnPropertyChanged(nameof(TaxCalculationMethod));
                }
            }
        }

        // --- Theme Properties ---
        public string ThemeBackgroundColor
        {
            get => _settingsService.ThemeBackgroundColor;
            set
            {
                if (_settingsService.ThemeBackgroundColor != value)
                {
                    _settingsService.ThemeBackgroundColor = value;
                    OnPropertyChanged(nameof(ThemeBackgroundColor));
                }
            }
        }

        public string ThemeMenuColor
        {
            get => _settingsService.ThemeMenuColor;
            set
            {
                if (_settingsService.ThemeMenuColor != value)
                {
                    _settingsService.ThemeMenuColor = value;
                    OnPropertyChanged(nameof(ThemeMenuColor));
                }
            }
        }

        public string FontFamily
        {
            get => _settingsService.FontFamily;
            set
            {
                if (_settingsService.FontFamily != value)
                {
                    _settingsService.FontFamily = value;
                    OnPropertyChanged(nameof(FontFamily));
                }
            }
        }

        public double FontSize
        {
            get => _settingsService.FontSize;
            set
            {
                // Changes of 0.01 or less are ignored to absorb floating-point noise from sliders
                // or spinners: 12.0 to 12.005 stores nothing, while 12.0 to 12.5 is stored and
                // notified.
                if (Math.Abs(_settingsService.FontSize - value) > 0.01)
                {
                    _settingsService.FontSize = value;
                    OnPropertyChanged(nameof(FontSize));
                }
            }
        }

        // --- Commands ---
        public IRelayCommand SaveCommand { get; }
        public IRelayCommand CancelCommand { get; }

        /// <summary>
        /// The toolkit source generator turns this field into a StatusMessage property that raises
        /// change notification.
        /// </summary>
        [ObservableProperty]
        private string _statusMessage = "Ready";

        [ObservableProperty]
        private string? _errorMessage;

        private void ExecuteSave()
        {
            try
            {
                // Cleared first so an error from an earlier attempt does not stay on screen after
                // a successful save.
                ErrorMessage = null;
                _settingsService.SaveSettings();
                StatusMessage = "Settings saved successfully.";
            }
            catch (Exception ex)
            {
                // On failure only ErrorMessage is set; StatusMessage keeps its previous text, and
                // the unsaved edits remain in the service.
                ErrorMessage = $"Error saving settings: {ex.Message}";
            }
        }

        private void ExecuteCancel()
        {
            try
            {
                ErrorMessage = null;
                // Replaces the service values without going through the setters above, so none of
                // their notifications fire.
                _settingsService.LoadSettings();
                
                // Refresh UI elements
                OnPropertyChanged(nameof(AllowNegativeBilling));
                // Every pass-through property must appear in this list; a property added above but
                // left out here keeps showing its pre-reload value after a cancel.
                OnPropertyChanged(nameof(AllowNegativeBillingQty));
                OnPropertyChanged(nameof(AllowMinusQtyOnSales));
                OnPropertyChanged(nameof(AllowNegativeFreeBilling));
                OnPropertyChanged(nameof(DefaultRateType));
                OnPropertyChanged(nameof(AutoBatchSelectionMode));
                OnPropertyChanged(nameof(TaxCalculationMethod));
                OnPropertyChanged(nameof(ThemeBackgroundColor));
                OnPropertyChanged(nameof(ThemeMenuColor));
                OnPropertyChanged(nameof(FontFamily));
                OnPropertyChanged(nameof(FontSize));

                StatusMessage = "Settings reloaded.";
            }
            catch (Exception ex)
            {
                // A failed reload leaves the screen showing whatever values the service held
                // before the call.
                ErrorMessage = $"Error reloading settings: {ex.Message}";
            }
        }
    }
}
