/*
 * A WPF settings dialog that loads the current configuration into its controls, lets an admin
 * manage the Edit and Delete record passwords, and writes everything back on Save. The constructor
 * fills the controls at once through LoadSettings. The read-only database panel is filled later,
 * asynchronously, from the Loaded event. Values come from ThemeService, from an optional
 * ISettingsService taken from App.Services, and from several static services. Save first checks
 * two numeric text boxes. It then writes theme, font, colors, search key and business mode, and
 * only when the settings service exists does it write the remaining options and password
 * requirements and persist them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Source and sink for theme, font, menu colors, default search key and the master-code tab
        /// stop. LoadSettings reads these values from it and Save_Click writes them back to it.
        /// </summary>
        private readonly ThemeService _themeService;
        /// <summary>
        /// Nullable because the lookup below can fail. When it is null, LoadSettings fills fixed
        /// defaults and Save_Click skips its whole settings-service block.
        /// </summary>
        private readonly ISettingsService? _settingsService;
        public SettingsWindow(ThemeService themeService)
        {
            // Must run first, because the named controls used below only exist after the XAML is
            // loaded.
            InitializeComponent();
            _themeService = themeService;
            // The as-cast yields null both when App.Services is null and when no ISettingsService
            // is registered.
            _settingsService = App.Services?.GetService(typeof(ISettingsService)) as ISettingsService;

            // Set before LoadSettings so that assigning FontPresetCombo.SelectedItem there matches
            // an object already in this list.
            FontPresetCombo.ItemsSource = ApplicationFontPresets.All;

            LoadSettings();

            // Database details are fetched after the window has loaded rather than in the
            // constructor, so the await does not hold up construction.
            Loaded += SettingsWindow_Loaded;
        }

        /// <summary>
        /// An async void event handler. Exceptions thrown by LoadDatabaseInfoAsync are not caught
        /// here.
        /// </summary>
        private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDatabaseInfoAsync();
        }

        private async System.Threading.Tasks.Task LoadDatabaseInfoAsync()
        {
            // Placeholder text shown while GetFullInfoAsync is awaited, then replaced at the end
            // of the method.
            DbStatusText.Text = "Loading database information...";

            // Under WPF's dispatcher context the code after this await resumes on the UI thread,
            // which is why the text blocks below can be set directly.
            var info = await DatabaseConnectionInfoService.GetFullInfoAsync();

            DbAppFolderText.Text = info.ApplicationFolder;
            DbConfigFolderText.Text = info.ConfigFolder;
            DbSettingsFileText.Text = info.SettingsFilePath;
            DbConnectionSourceText.Text = info.ConnectionSource;
            // Host and port are joined with a colon, so host "localhost" and port 5432 display as
            // "localhost:5432".
            DbServerText.Text = $"{info.Host}:{info.Port}";
            DbNameText.Text = info.DatabaseName;
            DbUserText.Text = info.Username;
            DbSchemasText.Text = $"{info.MasterSchema} (masters), {info.TransactionsSchema} (transactions)";

            // A null data directory or config file is replaced by explanatory text rather than
            // left blank.
            DbDataFolderText.Text = info.PostgreSqlDataDirectory ?? "(not available — server not connected)";
            DbConfigFileText.Text = info.PostgreSqlConfigFile ?? "(not available)";
            // The backup folder comes from BackupService, not from the connection info object.
            DbBackupFolderText.Text = BackupService.ResolveBackupDirectory();

            // IsConnected decides whether the status shows the server version or the connection
            // error.
            if (info.IsConnected)
                DbStatusText.Text = "Connected. PostgreSQL " + info.ServerVersion + ".";
            else
                DbStatusText.Text = "Not connected: " + info.ConnectionError;
        }
        private void LoadSettings()
        {
            // One settings object feeds every ThemeService-backed control below.
            var settings = _themeService.GetSettings();

            // Set theme
            foreach (ComboBoxItem item in ThemeCombo.Items)
            {
                // The theme is matched on the item's displayed Content with a case-sensitive
                // comparison. If nothing matches, ThemeCombo stays unselected, and Save_Click then
                // falls back to "Light".
                if (item.Content.ToString() == settings.Theme)
                {
                    ThemeCombo.SelectedItem = item;
                    break;
                }
            }

            // The preset is looked up by id, then by font family, then the default is used.
            // Settings that carry only a font family still map to a preset this way.
            var preset = ApplicationFontPresets.FindById(settings.FontPresetId)
                         ?? ApplicationFontPresets.FindByFontFamily(settings.FontFamily)
                         ?? ApplicationFontPresets.GetDefault();
            // This works only because ItemsSource was set to ApplicationFontPresets.All in the
            // constructor.
            FontPresetCombo.SelectedItem = preset;

            // Set font size
            FontSizeSlider.Value = settings.FontSize;

            // A stored size or height of zero or less is treated as unset, giving 14 and 28. For
            // example, a HelpGridFontSize of 0 shows 14.
            HelpGridFontSizeSlider.Value = settings.HelpGridFontSize > 0 ? settings.HelpGridFontSize : 14;
            HelpGridRowHeightSlider.Value = settings.HelpGridRowHeight > 0 ? settings.HelpGridRowHeight : 28;

            // Set colors
            MenuBgColor.Text = settings.MenuBackgroundColor;
            MenuFgColor.Text = settings.MenuForegroundColor;
            MenuHoverColor.Text = settings.MenuHoverColor;

            // Set default search key
            foreach (ComboBoxItem item in DefaultSearchKeyCombo.Items)
            {
                // Tags are compared with ==, so case must match exactly. Unlike the other tag
                // combos, this one uses the separate fallback below.
                if (item.Tag?.ToString() == settings.DefaultSearchKey)
                {
                    DefaultSearchKeyCombo.SelectedItem = item;
                    break;
                }
            }

            // Fallback: if no selection, select first item
            if (DefaultSearchKeyCombo.SelectedItem == null && DefaultSearchKeyCombo.Items.Count > 0)
            {
                // Runs only when no tag matched, so the first item becomes the default search key
                // shown.
                DefaultSearchKeyCombo.SelectedIndex = 0;
            }

            MasterCodeTabStopCheck.IsChecked = settings.MasterCodeTabStop;
            // Business mode is read from ClientBusinessProfileService, not from the ThemeService
            // settings.
            SelectBusinessMode(ClientBusinessProfileService.BusinessMode);

            // GetSetting's second argument is the value used when the key is absent, for example
            // "NonZero" for the batch help filter.
            if (_settingsService != null)
            {
                AllowNegativeBillingQtyCheck.IsChecked = _settingsService.AllowNegativeBillingQty;
                AllowMinusQtyOnSalesCheck.IsChecked = _settingsService.AllowMinusQtyOnSales;
                AllowNegativeFreeBillingCheck.IsChecked = _settingsService.AllowNegativeFreeBilling;
                EnableBillToShipToCheck.IsChecked = _settingsService.EnableBillToShipTo;
                AllowDecimalQtyAndFreeCheck.IsChecked = _settingsService.AllowDecimalQtyAndFree;
                // Shown as plain text and range-checked only when saving.
                RateDecimalPlacesText.Text = _settingsService.RateDecimalPlaces.ToString();
                SelectBatchHelpFilterCombo(_settingsService.GetSetting("StockBatchHelpDefaultFilter", "NonZero"));
                SelectProductHelpFilterCombo(_settingsService.GetSetting("ProductHelpDefaultFilter", "All"));
                // Mobile label options come from InventoryLabelSettings. They are loaded in this
                // branch only, and the else branch gives them fixed defaults.
                SelectMobileBatchLabelCombo(InventoryLabelSettings.BatchLabel);
                MobileShowBatchCheck.IsChecked = InventoryLabelSettings.ShowBatch;
                MobileShowExpiryCheck.IsChecked = InventoryLabelSettings.ShowExpiry;
                MobileShowMrpCheck.IsChecked = InventoryLabelSettings.ShowMrp;
                // Called after ShowBatch is applied so that the label combo's enabled state
                // matches the loaded value.
                RefreshInventoryLabelOptionUi();
                // The stored text is shown unchanged. Save_Click checks that it is within 0 to
                // 3650.
                NearExpiryDaysText.Text = _settingsService.GetSetting("ListNearExpiryDays", "60");
                SelectHelpFilterCombo(HomeTickerSpeedCombo, _settingsService.GetSetting("HomeScreenTickerSpeed", "Normal"));
                SelectHelpFilterCombo(HomeTickerModeCombo, _settingsService.GetSetting("HomeScreenTickerMode", "ExpiredAndNear"));
                HomeTickerMessageText.Text = _settingsService.GetSetting("HomeScreenTickerMessage", "");
            }
            else
            {
                // Defaults used when there is no settings service. AllowDecimalQtyAndFree,
                // RateDecimalPlaces and the help-filter and ticker controls are not set on this
                // path.
                AllowNegativeBillingQtyCheck.IsChecked = true;
                AllowMinusQtyOnSalesCheck.IsChecked = true;
                AllowNegativeFreeBillingCheck.IsChecked = true;
                EnableBillToShipToCheck.IsChecked = false;
                SelectMobileBatchLabelCombo("Batch");
                MobileShowBatchCheck.IsChecked = true;
                MobileShowExpiryCheck.IsChecked = true;
                MobileShowMrpCheck.IsChecked = true;
                RefreshInventoryLabelOptionUi();
                NearExpiryDaysText.Text = "60";
            }

            // Runs on both branches, because the password state lives in EditDeletePasswordService
            // rather than in the settings service.
            RefreshRecordActionPasswordUi();
        }

        private void RefreshRecordActionPasswordUi()
        {
            // Defaults are ensured before the feature flags and password status are read.
            EditDeletePasswordService.EnsureDefaults();
            RequireEditPasswordCheck.IsChecked = EditDeletePasswordService.IsFeatureFlagOn(RecordActionPasswordKind.Edit);
            RequireDeletePasswordCheck.IsChecked = EditDeletePasswordService.IsFeatureFlagOn(RecordActionPasswordKind.Delete);
            EditPasswordStatusText.Text = StatusText(RecordActionPasswordKind.Edit);
            DeletePasswordStatusText.Text = StatusText(RecordActionPasswordKind.Delete);
        }

        /// <summary>
        /// Produces the status line shown under each password checkbox, depending on whether a
        /// password exists for that kind.
        /// </summary>
        private static string StatusText(RecordActionPasswordKind kind)
        {
            if (!EditDeletePasswordService.HasPasswordConfigured(kind))
                return "No password set — click Set / Change before enabling.";
            return "Password is set (default on first install is 123).";
        }

        private void SetEditPassword_Click(object sender, RoutedEventArgs e)
        {
            SetPasswordForKind(RecordActionPasswordKind.Edit, "Edit password");
        }

        private void SetDeletePassword_Click(object sender, RoutedEventArgs e)
        {
            SetPasswordForKind(RecordActionPasswordKind.Delete, "Delete password");
        }

        private void ClearEditPassword_Click(object sender, RoutedEventArgs e)
        {
            ClearPasswordForKind(RecordActionPasswordKind.Edit, RequireEditPasswordCheck);
        }

        private void ClearDeletePassword_Click(object sender, RoutedEventArgs e)
        {
            ClearPasswordForKind(RecordActionPasswordKind.Delete, RequireDeletePasswordCheck);
        }

        /// <summary>
        /// Shared by both Set buttons. The caller must be allowed to manage settings, and
        /// PromptNewPassword returning null means the user cancelled.
        /// </summary>
        private void SetPasswordForKind(RecordActionPasswordKind kind, string title)
        {
            if (!UserAuthorization.CanManageSettings)
            {
                MessageBox.Show("Only Admin can set this password.", "Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newPassword = PasswordConfirmDialog.PromptNewPassword(this, title);
            if (newPassword == null)
                return;

            try
            {
                // If SetPassword throws, the message is shown as a warning and the UI is not
                // refreshed. The refresh happens only after a successful save.
                EditDeletePasswordService.SetPassword(kind, newPassword);
                MessageBox.Show(title + " saved.", "Security", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshRecordActionPasswordUi();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Security", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shared by both Clear buttons. Clearing needs admin rights and an existing password, and
        /// the confirmation defaults to No.
        /// </summary>
        private void ClearPasswordForKind(RecordActionPasswordKind kind, CheckBox requireCheck)
        {
            if (!UserAuthorization.CanManageSettings)
            {
                MessageBox.Show("Only Admin can clear this password.", "Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!EditDeletePasswordService.HasPasswordConfigured(kind))
            {
                MessageBox.Show("No password is set.", "Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var label = kind == RecordActionPasswordKind.Edit ? "Edit" : "Delete";
            if (MessageBox.Show(
                    "Clear the " + label + " password and turn the requirement off?",
                    "Clear password",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            EditDeletePasswordService.ClearPassword(kind);
            // RefreshRecordActionPasswordUi then reloads this checkbox from IsFeatureFlagOn. The
            // state finally shown is whatever the service reports after ClearPassword.
            requireCheck.IsChecked = false;
            RefreshRecordActionPasswordUi();
        }

        private void SelectBatchHelpFilterCombo(string value)
        {
            SelectHelpFilterCombo(BatchHelpDefaultFilterCombo, value);
        }

        /// <summary>
        /// The enum name is compared case-insensitively with each item's Tag. With no match, the
        /// first item is selected.
        /// </summary>
        private void SelectBusinessMode(ClientBusinessMode businessMode)
        {
            foreach (ComboBoxItem item in BusinessModeCombo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), businessMode.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    BusinessModeCombo.SelectedItem = item;
                    return;
                }
            }

            BusinessModeCombo.SelectedIndex = 0;
        }

        private void SelectProductHelpFilterCombo(string value)
        {
            SelectHelpFilterCombo(ProductHelpDefaultFilterCombo, value);
        }

        /// <summary>
        /// A null value matches the first item whose Tag is null, because string.Equals treats two
        /// nulls as equal. Otherwise it falls back to the first item.
        /// </summary>
        private void SelectMobileBatchLabelCombo(string? value)
        {
            foreach (ComboBoxItem item in MobileBatchLabelCombo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    MobileBatchLabelCombo.SelectedItem = item;
                    return;
                }
            }

            if (MobileBatchLabelCombo.Items.Count > 0)
                MobileBatchLabelCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Handler for the mobile label checkboxes. It keeps the batch label combo and the hint in
        /// step with ShowBatch.
        /// </summary>
        private void InventoryLabelOption_Changed(object sender, RoutedEventArgs e)
        {
            RefreshInventoryLabelOptionUi();
        }

        private void RefreshInventoryLabelOptionUi()
        {
            // Guards against calls that arrive before these named controls are assigned, such as
            // events raised while InitializeComponent is still loading the XAML.
            if (MobileShowBatchCheck == null || MobileBatchLabelCombo == null || SingleBatchHintText == null)
                return;

            var batchOn = MobileShowBatchCheck.IsChecked == true;
            MobileBatchLabelCombo.IsEnabled = batchOn;
            // The single-batch hint is visible exactly when batch display is off.
            SingleBatchHintText.Visibility = batchOn ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Selects the item whose Tag matches case-insensitively, or else the first item. An empty
        /// combo is left unselected.
        /// </summary>
        private static void SelectHelpFilterCombo(ComboBox combo, string value)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Used for every tag combo that Save_Click reads, not only the batch one. "NonZero" is
        /// returned whenever nothing is selected or the Tag is null.
        /// </summary>
        private static string GetSelectedBatchHelpFilterTag(ComboBox combo)
        {
            return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "NonZero";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before parsing and the result must be within 0 to 3. For
            // example, " 2 " is accepted and 4 is rejected. Nothing is saved while this check
            // fails.
            if (!int.TryParse(RateDecimalPlacesText.Text.Trim(), out var rateDecimalPlaces)
                || rateDecimalPlaces < 0
                || rateDecimalPlaces > 3)
            {
                MessageBox.Show(
                    "Rate decimal places must be a whole number from 0 to 3.",
                    "Settings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                RateDecimalPlacesText.Focus();
                return;
            }

            // The near-expiry days must be within 0 to 3650. For example, 60 passes and 4000 is
            // rejected.
            if (!int.TryParse(NearExpiryDaysText.Text, out var nearExpiryDays)
                || nearExpiryDays < 0
                || nearExpiryDays > 3650)
            {
                MessageBox.Show("Near-expiry days must be a whole number from 0 to 3650.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                NearExpiryDaysText.Focus();
                return;
            }

            // Get selected theme
            var selectedTheme = ((ComboBoxItem)ThemeCombo.SelectedItem)?.Content?.ToString() ?? "Light";
            // The as-cast gives null when nothing suitable is selected, and the default preset is
            // used instead.
            var selectedFontPreset = FontPresetCombo.SelectedItem as ApplicationFontPresets.FontPreset
                                     ?? ApplicationFontPresets.GetDefault();
            var selectedFontSize = FontSizeSlider.Value;
            var selectedHelpFontSize = HelpGridFontSizeSlider.Value;
            var selectedHelpRowHeight = HelpGridRowHeightSlider.Value;
            // The Tag is saved, not the display text. With no selection, "Name" is used.
            var selectedSearchKey = ((ComboBoxItem)DefaultSearchKeyCombo.SelectedItem)?.Tag?.ToString() ?? "Name";

            // Theme, font and colors are written before the later checks, so they stay applied
            // even if Save_Click returns early further down.
            _themeService.UpdateTheme(selectedTheme);
            _themeService.UpdateFont(
                selectedFontPreset.FontFamily,
                selectedFontSize,
                selectedHelpFontSize,
                selectedHelpRowHeight,
                selectedFontPreset.Id);
            _themeService.UpdateColors(
                MenuBgColor.Text,
                MenuFgColor.Text,
                MenuHoverColor.Text
            );
            // Clears HelpWindowDisplayHelper's cached settings after the font and help-grid values
            // above have been updated.
            ObtaVex.Services.HelpWindowDisplayHelper.InvalidateCachedSettings();

            // Save default search key
            var settings = _themeService.GetSettings();
            // The settings were fetched after the update calls, so SetSettings writes those
            // updates back together with these two fields.
            settings.DefaultSearchKey = selectedSearchKey;
            settings.MasterCodeTabStop = MasterCodeTabStopCheck.IsChecked == true;
            _themeService.SetSettings(settings);

            // The tag text is parsed into ClientBusinessMode case-insensitively.
            var selectedBusinessMode = (BusinessModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // An unparsable or missing tag is saved as Retail.
            if (!Enum.TryParse(selectedBusinessMode, true, out ClientBusinessMode businessMode))
                businessMode = ClientBusinessMode.Retail;
            ClientBusinessProfileService.Save(businessMode);

            // Everything in this block is skipped without a settings service, including the Edit
            // and Delete requirement flags.
            if (_settingsService != null)
            {
                _settingsService.SetSetting("ListNearExpiryDays", nearExpiryDays.ToString());
                var homeTickerModeTag = GetSelectedBatchHelpFilterTag(HomeTickerModeCombo);
                var homeTickerSpeedTag = GetSelectedBatchHelpFilterTag(HomeTickerSpeedCombo);
                // Speed and mode tags are stored only if HomeScreenTicker recognises them.
                // Otherwise "Normal" and "ExpiredAndNear" are stored.
                _settingsService.SetSetting(
                    "HomeScreenTickerSpeed",
                    HomeScreenTicker.IsKnownSpeed(homeTickerSpeedTag) ? homeTickerSpeedTag : "Normal");
                _settingsService.SetSetting(
                    "HomeScreenTickerMode",
                    HomeScreenTicker.IsKnownMode(homeTickerModeTag) ? homeTickerModeTag : "ExpiredAndNear");
                _settingsService.SetSetting("HomeScreenTickerMessage", HomeTickerMessageText.Text.Trim());
                _settingsService.AllowNegativeBillingQty = AllowNegativeBillingQtyCheck.IsChecked == true;
                _settingsService.AllowMinusQtyOnSales = AllowMinusQtyOnSalesCheck.IsChecked == true;
                _settingsService.AllowNegativeFreeBilling = AllowNegativeFreeBillingCheck.IsChecked == true;
                _settingsService.EnableBillToShipTo = EnableBillToShipToCheck.IsChecked == true;
                _settingsService.AllowDecimalQtyAndFree = AllowDecimalQtyAndFreeCheck.IsChecked == true;
                _settingsService.RateDecimalPlaces = rateDecimalPlaces;
                _settingsService.SetSetting(
                    "StockBatchHelpDefaultFilter",
                    GetSelectedBatchHelpFilterTag(BatchHelpDefaultFilterCombo));
                _settingsService.SetSetting(
                    "ProductHelpDefaultFilter",
                    GetSelectedBatchHelpFilterTag(ProductHelpDefaultFilterCombo));
                // With no selection or Tag, the label is saved as "Batch", which matches the
                // default used in LoadSettings.
                var mobileBatchLabel = (MobileBatchLabelCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                                       ?? "Batch";
                InventoryLabelSettings.Save(
                    mobileBatchLabel,
                    MobileShowBatchCheck.IsChecked == true,
                    MobileShowExpiryCheck.IsChecked == true,
                    MobileShowMrpCheck.IsChecked == true);

                // A requirement can be turned on only when its password exists. On failure the
                // method returns with the values above already assigned, but SetEnabled and
                // SaveSettings are not called and the window stays open.
                var wantEditRequire = RequireEditPasswordCheck.IsChecked == true;
                var wantDeleteRequire = RequireDeletePasswordCheck.IsChecked == true;
                if (wantEditRequire && !EditDeletePasswordService.HasPasswordConfigured(RecordActionPasswordKind.Edit))
                {
                    MessageBox.Show(
                        "Set an Edit password before enabling the Edit requirement.",
                        "Security",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (wantDeleteRequire && !EditDeletePasswordService.HasPasswordConfigured(RecordActionPasswordKind.Delete))
                {
                    MessageBox.Show(
                        "Set a Delete password before enabling the Delete requirement.",
                        "Security",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                EditDeletePasswordService.SetEnabled(RecordActionPasswordKind.Edit, wantEditRequire);
                EditDeletePasswordService.SetEnabled(RecordActionPasswordKind.Delete, wantDeleteRequire);
                // Persists the values assigned to the settings service above.
                _settingsService.SaveSettings();
            }

            // Shown whether or not the settings service existed.
            MessageBox.Show("Settings saved successfully. Please restart the application to apply all changes.",
                "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);

            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Select the Database tab.
        /// </summary>
        public void SelectDatabaseTab()
        {
            // The tab is found by its Header text, compared case-insensitively. If no tab matches,
            // the current selection is left as it is.
            foreach (var tabObj in SettingsTabControl.Items)
            {
                if (tabObj is TabItem tab &&
                    string.Equals(tab.Header?.ToString(), "Database", StringComparison.OrdinalIgnoreCase))
                {
                    SettingsTabControl.SelectedItem = tab;
                    break;
                }
            }
        }
    }
}
