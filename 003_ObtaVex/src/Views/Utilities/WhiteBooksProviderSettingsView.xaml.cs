/*
 * Edits the WhiteBooks provider settings for the signed-in session. The settings hold one Sandbox
 * and one Production profile, and the form shows one of them at a time. Reload fills the controls
 * from the service. CaptureCurrentProfile and CaptureOperations copy the controls back into the
 * in-memory settings and credential drafts before an environment switch, save, preview or reset.
 * The shared _loading flag stops selection handlers from reacting while controls are being filled.
 * While keyboard focus is inside the view, letters are recased so typing behaves as if Caps Lock
 * were off, and Caps Lock is switched back on when focus leaves or the view unloads.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities;

public partial class WhiteBooksProviderSettingsView : UserControl
{
    /// <summary>
    /// Resolved from App.Services in the constructor; used to load, validate, preview and save.
    /// </summary>
    private readonly WhiteBooksProviderSettingsService _service;
    /// <summary>
    /// Supplies the identity passed to load and save, and gates Save through IsSuperAdmin.
    /// </summary>
    private readonly UserSessionContext _session;

    /// <summary>
    /// Holds defaults until Reload replaces it; if loading throws, the previous object stays in
    /// place.
    /// </summary>
    private WhiteBooksProviderSettings _settings = WhiteBooksProviderSettings.CreateDefault();
    /// <summary>
    /// Credentials are kept apart from the settings, with one draft per environment; captured edits
    /// stay here in memory until Save.
    /// </summary>
    private WhiteBooksCredentialBundle _credentials = new();
    /// <summary>
    /// True while controls are filled in code, so selection handlers and CaptureCurrentProfile
    /// ignore the events that filling raises.
    /// </summary>
    private bool _loading = false;
    /// <summary>
    /// Chooses which profile the form shows; CurrentProfile maps any value other than exactly
    /// "Production" to Sandbox.
    /// </summary>
    private string _currentEnvironment = "Sandbox";

    public WhiteBooksProviderSettingsView()
    {
        this.InitializeComponent();
        InputService.SetPreserveCase(this, preserveCase: true);
        _service = App.Services.GetRequiredService<WhiteBooksProviderSettingsService>();
        _session = App.Services.GetRequiredService<UserSessionContext>();
        // Both parameter grids offer the same source options list.
        SourceColumn.ItemsSource = WhiteBooksProviderSettingsService.ParameterSourceOptions;
        EInvoiceSourceColumn.ItemsSource = WhiteBooksProviderSettingsService.ParameterSourceOptions;
        ConfigPathTextBlock.Text = SharedInstallPaths.GetWhiteBooksConfigPath();
        this.Loaded += (_, _) =>
        {
            // Runs on every Loaded event, so returning to the view re-reads stored settings and
            // drops any unsaved edits.
            Reload();
        };
        // Registered with handledEventsToo so that focus and text events are seen even after
        // child controls have marked them handled.
        AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(WhiteBooksProviderSettingsView_GotKeyboardFocus), true);
        AddHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler(WhiteBooksProviderSettingsView_PreviewTextInput), true);
        IsKeyboardFocusWithinChanged += WhiteBooksProviderSettingsView_IsKeyboardFocusWithinChanged;
        // Matches the focus-lost handler, so Caps Lock is switched back on even if the view is
        // removed while it has focus.
        Unloaded += (_, _) => CapsLockService.EnsureOn();
    }

    /// <summary>
    /// Reads the settings and credentials, then fills every control with _loading set. On failure
    /// it shows the innermost exception message, and the finally block still clears the flag and
    /// refreshes the fixed-IP boxes.
    /// </summary>
    private void Reload()
    {
        try
        {
            _loading = true;
            _settings = _service.Load(_session);
            _credentials = _service.LoadCredentials(_settings, _session);
            _currentEnvironment = _settings.ActiveEnvironment;

            ProviderEnabledCheckBox.IsChecked = _settings.Enabled;
            // SelectComboTag falls back to the first item when the stored environment matches no
            // tag.
            SelectComboTag(EnvironmentComboBox, _currentEnvironment);
            // PopulateCurrentProfile clears _loading in its own finally, so the steps after this
            // call run with the flag already false.
            PopulateCurrentProfile();
            PopulateOperations();
            ParameterGrid.ItemsSource = _settings.Parameters;
            EInvoiceParameterGrid.ItemsSource = _settings.EInvoiceParameters;

            // A null ModifiedUtc marks settings that have never been saved; otherwise the status
            // shows the stored time and user.
            StatusTextBlock.Text = _settings.ModifiedUtc is null
                ? $"New schema {_settings.SchemaVersion} configuration · not saved yet"
                : $"Loaded schema {_settings.SchemaVersion} · last saved {_settings.ModifiedUtc:yyyy-MM-dd HH:mm} UTC by {_settings.ModifiedByUsername}";
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.GetBaseException().Message, "WhiteBooks Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusTextBlock.Text = "Configuration could not be loaded.";
        }
        finally
        {
            _loading = false;
            UpdateFixedIpAvailability();
        }
    }

    /// <summary>
    /// Writes the form into the profile being left before switching, so unsaved edits survive in
    /// both environments. It is ignored while Reload sets the combo itself.
    /// </summary>
    private void EnvironmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Must run while _currentEnvironment still names the old profile; swapping the order would
        // copy the old form into the newly selected profile.
        CaptureCurrentProfile();
        // A selection without a tag (or no ComboBoxItem) falls back to Sandbox.
        _currentEnvironment = SelectedTag(EnvironmentComboBox) ?? "Sandbox";
        _settings.ActiveEnvironment = _currentEnvironment;
        PopulateCurrentProfile();
        StatusTextBlock.Text = $"Editing {_currentEnvironment}. Unsaved edits for both environments are retained.";
    }

    /// <summary>
    /// Copies the current profile and its credential draft into the controls under _loading, then
    /// refreshes the fixed-IP boxes. The base URL, e-way bill paths and email are shown lowercased;
    /// e-invoice paths are shown as stored.
    /// </summary>
    private void PopulateCurrentProfile()
    {
        _loading = true;
        try
        {
            WhiteBooksEnvironmentProfile profile = CurrentProfile();
            WhiteBooksCredentialDraft credentials = CurrentCredentials();
            SelectComboTag(ContractComboBox, profile.ContractVersion);
            BaseUrlTextBox.Text = profile.BaseUrl.ToLowerInvariant();
            AuthenticationPathTextBox.Text = profile.AuthenticationPath.ToLowerInvariant();
            GeneratePathTextBox.Text = profile.GeneratePath.ToLowerInvariant();
            UpdatePartBPathTextBox.Text = profile.UpdatePartBPath.ToLowerInvariant();
            UpdateTransporterPathTextBox.Text = profile.UpdateTransporterPath.ToLowerInvariant();
            ExtendPathTextBox.Text = profile.ExtendValidityPath.ToLowerInvariant();
            CancelPathTextBox.Text = profile.CancelPath.ToLowerInvariant();
            GetDetailsPathTextBox.Text = profile.GetDetailsPath.ToLowerInvariant();
            EInvoiceAuthenticationPathTextBox.Text = profile.EInvoiceAuthenticationPath;
            EInvoiceGstinDetailsPathTextBox.Text = profile.EInvoiceGstinDetailsPath;
            EInvoiceGenerateIrnPathTextBox.Text = profile.EInvoiceGenerateIrnPath;
            EInvoiceCancelIrnPathTextBox.Text = profile.EInvoiceCancelIrnPath;
            EInvoiceGenerateEWayBillPathTextBox.Text = profile.EInvoiceGenerateEWayBillPath;
            EInvoiceGetEWayBillByIrnPathTextBox.Text = profile.EInvoiceGetEWayBillByIrnPath;
            EInvoiceGetIrnPathTextBox.Text = profile.EInvoiceGetIrnPath;
            EInvoiceGetIrnByDocumentPathTextBox.Text = profile.EInvoiceGetIrnByDocumentPath;
            RegisteredEmailTextBox.Text = credentials.RegisteredEmail.ToLowerInvariant();
            UsernameTextBox.Text = credentials.Username;
            // The password, client ID and client secret are placed in password boxes, so their
            // values are not displayed.
            PasswordPasswordBox.Password = credentials.Password;
            ClientIdPasswordBox.Password = credentials.ClientId;
            ClientSecretPasswordBox.Password = credentials.ClientSecret;
            GstinTextBox.Text = profile.Gstin;
            SelectComboTag(IpAddressModeComboBox, profile.IpAddressMode);
            FixedIpAddressTextBox.Text = profile.FixedIpAddress;
            SelectComboTag(EInvoiceIpAddressModeComboBox, profile.EInvoiceIpAddressMode);
            EInvoiceFixedIpAddressTextBox.Text = profile.EInvoiceFixedIpAddress;
            IrpTextBox.Text = profile.Irp;
        }
        finally
        {
            _loading = false;
            UpdateFixedIpAvailability();
        }
    }

    /// <summary>
    /// Reverses PopulateCurrentProfile by writing trimmed, normalized control values into the
    /// profile and draft chosen by _currentEnvironment. It does nothing while _loading, so
    /// half-filled controls are never captured.
    /// </summary>
    private void CaptureCurrentProfile()
    {
        if (_loading)
        {
            return;
        }

        WhiteBooksEnvironmentProfile profile = CurrentProfile();
        WhiteBooksCredentialDraft credentials = CurrentCredentials();
        // Defaults when nothing is selected: LegacyV103 for the contract and DetectPublic for both
        // IP modes.
        profile.ContractVersion = SelectedTag(ContractComboBox) ?? "LegacyV103";
        profile.BaseUrl = BaseUrlTextBox.Text.Trim().TrimEnd('/').ToLowerInvariant();
        // For example " Auth/Token" becomes "/auth/token", while an empty box stays empty.
        // E-invoice paths below get the slash but keep their case.
        profile.AuthenticationPath = NormalizePath(AuthenticationPathTextBox.Text).ToLowerInvariant();
        profile.GeneratePath = NormalizePath(GeneratePathTextBox.Text).ToLowerInvariant();
        profile.UpdatePartBPath = NormalizePath(UpdatePartBPathTextBox.Text).ToLowerInvariant();
        profile.UpdateTransporterPath = NormalizePath(UpdateTransporterPathTextBox.Text).ToLowerInvariant();
        profile.ExtendValidityPath = NormalizePath(ExtendPathTextBox.Text).ToLowerInvariant();
        profile.CancelPath = NormalizePath(CancelPathTextBox.Text).ToLowerInvariant();
        profile.GetDetailsPath = NormalizePath(GetDetailsPathTextBox.Text).ToLowerInvariant();
        profile.EInvoiceAuthenticationPath = NormalizePath(EInvoiceAuthenticationPathTextBox.Text);
        profile.EInvoiceGstinDetailsPath = NormalizePath(EInvoiceGstinDetailsPathTextBox.Text);
        profile.EInvoiceGenerateIrnPath = NormalizePath(EInvoiceGenerateIrnPathTextBox.Text);
        profile.EInvoiceCancelIrnPath = NormalizePath(EInvoiceCancelIrnPathTextBox.Text);
        profile.EInvoiceGenerateEWayBillPath = NormalizePath(EInvoiceGenerateEWayBillPathTextBox.Text);
        profile.EInvoiceGetEWayBillByIrnPath = NormalizePath(EInvoiceGetEWayBillByIrnPathTextBox.Text);
        profile.EInvoiceGetIrnPath = NormalizePath(EInvoiceGetIrnPathTextBox.Text);
        profile.EInvoiceGetIrnByDocumentPath = NormalizePath(EInvoiceGetIrnByDocumentPathTextBox.Text);
        // The email is lowercased and the username only trimmed. The password, client ID and
        // secret are stored exactly as typed, including spaces.
        credentials.RegisteredEmail = RegisteredEmailTextBox.Text.Trim().ToLowerInvariant();
        credentials.Username = UsernameTextBox.Text.Trim();
        credentials.Password = PasswordPasswordBox.Password;
        credentials.ClientId = ClientIdPasswordBox.Password;
        credentials.ClientSecret = ClientSecretPasswordBox.Password;
        // The GSTIN is trimmed and uppercased, whatever case was typed.
        profile.Gstin = GstinTextBox.Text.Trim().ToUpperInvariant();
        profile.IpAddressMode = SelectedTag(IpAddressModeComboBox) ?? "DetectPublic";
        profile.FixedIpAddress = FixedIpAddressTextBox.Text.Trim();
        profile.EInvoiceIpAddressMode = SelectedTag(EInvoiceIpAddressModeComboBox) ?? "DetectPublic";
        profile.EInvoiceFixedIpAddress = EInvoiceFixedIpAddressTextBox.Text.Trim();
        profile.Irp = IrpTextBox.Text.Trim();
    }

    /// <summary>
    /// The operation policy is shared by both environments, so it is filled only by Reload and not
    /// on an environment switch.
    /// </summary>
    private void PopulateOperations()
    {
        WhiteBooksOperationPolicy policy = _settings.Operations;
        QueueAfterSaveCheckBox.IsChecked = policy.QueueAfterInvoiceSave;
        ManualApprovalCheckBox.IsChecked = policy.RequireManualApproval;
        AllowOverridesCheckBox.IsChecked = policy.AllowDocumentOverrides;
        ManualFallbackCheckBox.IsChecked = policy.KeepManualJsonFallback;
        RedactLogsCheckBox.IsChecked = policy.RedactRequestLogs;
        TimeoutTextBox.Text = policy.TimeoutSeconds.ToString();
        RetryCountTextBox.Text = policy.MaxRetryCount.ToString();
        RetryDelayTextBox.Text = policy.RetryDelaySeconds.ToString();
        BatchSizeTextBox.Text = policy.BatchSize.ToString();
    }

    /// <summary>
    /// Also records Enabled and the active environment. An indeterminate check box counts as false.
    /// </summary>
    private void CaptureOperations()
    {
        _settings.Enabled = ProviderEnabledCheckBox.IsChecked == true;
        _settings.ActiveEnvironment = _currentEnvironment;
        _settings.Operations.QueueAfterInvoiceSave = QueueAfterSaveCheckBox.IsChecked == true;
        _settings.Operations.RequireManualApproval = ManualApprovalCheckBox.IsChecked == true;
        _settings.Operations.AllowDocumentOverrides = AllowOverridesCheckBox.IsChecked == true;
        _settings.Operations.KeepManualJsonFallback = ManualFallbackCheckBox.IsChecked == true;
        _settings.Operations.RedactRequestLogs = RedactLogsCheckBox.IsChecked == true;
        // Text that does not parse falls back: "abc" for the timeout gives 60 and an empty retry
        // count gives 3. A parsed negative such as "-5" is kept.
        _settings.Operations.TimeoutSeconds = ParseInteger(TimeoutTextBox.Text, 60);
        _settings.Operations.MaxRetryCount = ParseInteger(RetryCountTextBox.Text, 3);
        _settings.Operations.RetryDelaySeconds = ParseInteger(RetryDelayTextBox.Text, 60);
        _settings.Operations.BatchSize = ParseInteger(BatchSizeTextBox.Text, 50);
    }

    /// <summary>
    /// Only a SuperAdmin may save. It commits grid edits, captures the visible profile and the
    /// policy, then hands settings and credentials to the service; any error is shown and the
    /// status is left unchanged.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.IsSuperAdmin)
        {
            MessageBox.Show("WhiteBooks provider settings can be changed only by SuperAdmin.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Commit any in-progress grid edit before validating/saving.
            ParameterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            // The row commit after the cell commit pushes the finished row into the bound rule
            // objects before capture reads them.
            ParameterGrid.CommitEdit(DataGridEditingUnit.Row, true);
            EInvoiceParameterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            EInvoiceParameterGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Captures only the visible environment; the other one was captured when the user
            // switched away from it.
            CaptureCurrentProfile();
            CaptureOperations();
            _service.Save(_settings, _credentials, _session);
            // The time shown is this machine's clock at the moment of saving.
            StatusTextBlock.Text = $"Saved securely · {_currentEnvironment} active · {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC";
            MessageBox.Show(
                "WhiteBooks settings saved. Credentials are protected for the current Windows user and the audit entry contains no secret values.",
                "WhiteBooks Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.GetBaseException().Message, "WhiteBooks Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Reload_Click(object sender, RoutedEventArgs e) => Reload();

    /// <summary>
    /// Captures current edits, then builds fresh defaults that keep Enabled, the environment, the
    /// operation policy and each profile's identity and IP fields. Base URLs, endpoint paths and
    /// both parameter lists come from the defaults, and _credentials is not touched. Nothing is
    /// saved until Save.
    /// </summary>
    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult answer = MessageBox.Show(
            "Reset endpoint paths and parameter mappings to safe defaults? Protected credentials and operation policy will be retained until you save.",
            "Reset WhiteBooks Defaults",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        CaptureCurrentProfile();
        CaptureOperations();
        WhiteBooksProviderSettings defaults = WhiteBooksProviderSettings.CreateDefault();
        defaults.Enabled = _settings.Enabled;
        defaults.ActiveEnvironment = _currentEnvironment;
        defaults.Operations = _settings.Operations;
        KeepEnvironmentSettings(_settings.Sandbox, defaults.Sandbox);
        KeepEnvironmentSettings(_settings.Production, defaults.Production);
        _settings = defaults;
        // Both grids are rebound because _settings now points to a new object whose lists replace
        // the old ones.
        ParameterGrid.ItemsSource = _settings.Parameters;
        EInvoiceParameterGrid.ItemsSource = _settings.EInvoiceParameters;
        PopulateCurrentProfile();
        StatusTextBlock.Text = "Mappings and endpoint paths reset to defaults. Select Save to apply.";
    }

    /// <summary>
    /// Copies the contract version, GSTIN, both IP modes and addresses, and the IRP; the target
    /// keeps its default base URL and paths.
    /// </summary>
    private static void KeepEnvironmentSettings(WhiteBooksEnvironmentProfile source, WhiteBooksEnvironmentProfile target)
    {
        target.ContractVersion = source.ContractVersion;
        target.Gstin = source.Gstin;
        target.IpAddressMode = source.IpAddressMode;
        target.FixedIpAddress = source.FixedIpAddress;
        target.EInvoiceIpAddressMode = source.EInvoiceIpAddressMode;
        target.EInvoiceFixedIpAddress = source.EInvoiceFixedIpAddress;
        target.Irp = source.Irp;
    }

    /// <summary>
    /// Commits and captures like Save but without the SuperAdmin check and without saving; the
    /// captured values stay in _settings. Validation results appear above the redacted preview in a
    /// modal, read-only window.
    /// </summary>
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ParameterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ParameterGrid.CommitEdit(DataGridEditingUnit.Row, true);
            EInvoiceParameterGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            EInvoiceParameterGrid.CommitEdit(DataGridEditingUnit.Row, true);
            CaptureCurrentProfile();
            CaptureOperations();
            // An empty list means valid; errors "A" and "B" produce "VALIDATION ERRORS:\n- A\n-
            // B\n\n" before the preview.
            IReadOnlyList<string> validationErrors = _service.Validate(_settings, _credentials);
            string preview = _service.CreateRedactedPreview(_settings, _credentials);
            Window previewWindow = new()
            {
                Title = validationErrors.Count == 0 ? "WhiteBooks Redacted Preview · Valid" : "WhiteBooks Redacted Preview · Needs Attention",
                Width = 860,
                Height = 650,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBox
                {
                    Text = (validationErrors.Count == 0 ? "VALIDATION: OK\n\n" : "VALIDATION ERRORS:\n- " + string.Join("\n- ", validationErrors) + "\n\n") + preview,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    AcceptsTab = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    Padding = new Thickness(12)
                }
            };
            previewWindow.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.GetBaseException().Message, "WhiteBooks Preview", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Cancels editing for any row whose item is a system-locked parameter rule and explains why in
    /// the status line.
    /// </summary>
    private void ParameterGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is WhiteBooksParameterRule { IsSystemLocked: true })
        {
            e.Cancel = true;
            StatusTextBlock.Text = "That statutory/calculated parameter is system locked. Its value comes from the saved transaction.";
        }
    }

    /// <summary>
    /// Ignored while loading, because the populate and reload finally blocks refresh availability
    /// once filling ends.
    /// </summary>
    private void IpAddressModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading)
        {
            UpdateFixedIpAvailability();
        }
    }

    private void UpdateFixedIpAvailability()
    {
        // The box is enabled only when the mode tag equals "Fixed", ignoring case; no selection
        // disables it.
        FixedIpAddressTextBox.IsEnabled = string.Equals(SelectedTag(IpAddressModeComboBox), "Fixed", StringComparison.OrdinalIgnoreCase);
        EInvoiceFixedIpAddressTextBox.IsEnabled = string.Equals(SelectedTag(EInvoiceIpAddressModeComboBox), "Fixed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Because it is registered with handledEventsToo, every focus move inside the view turns Caps
    /// Lock off again and shows the input hint.
    /// </summary>
    private void WhiteBooksProviderSettingsView_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CapsLockService.EnsureOff();
        InputModeTextBlock.Text = "Input mode ACTIVE: type a = lowercase; Shift+A = uppercase";
    }

    private void WhiteBooksProviderSettingsView_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsKeyboardFocusWithin)
        {
            CapsLockService.EnsureOff();
            return;
        }

        CapsLockService.EnsureOn();
    }

    /// <summary>
    /// Recases typed letters so Shift alone decides the case, whatever the real Caps Lock state.
    /// Input is skipped if already handled, empty, typed with Ctrl, Alt or Windows held (which also
    /// covers AltGr), or if it contains no letter.
    /// </summary>
    private void WhiteBooksProviderSettingsView_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Handled || string.IsNullOrEmpty(e.Text) || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None
            || !e.Text.Any(char.IsLetter))
        {
            return;
        }

        bool shiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        // An editable TextBox's own CharacterCasing wins; otherwise the Shift rule applies. For
        // example, "A" typed without Shift becomes "a". The text is inserted here and the event
        // marked handled, so the box does not also insert the original. Read-only boxes and other
        // controls fall through unchanged.
        if (Keyboard.FocusedElement is TextBox { IsReadOnly: false } textBox)
        {
            string replacement = textBox.CharacterCasing switch
            {
                CharacterCasing.Lower => e.Text.ToLowerInvariant(),
                CharacterCasing.Upper => e.Text.ToUpperInvariant(),
                _ => NormalizeAsCapsLockOff(e.Text, shiftPressed)
            };
            InsertText(textBox, replacement);
            e.Handled = true;
        }
        else if (Keyboard.FocusedElement is PasswordBox passwordBox)
        {
            string replacement = NormalizeAsCapsLockOff(e.Text, shiftPressed);
            // The box inserts the text itself, at the caret, over any selection and within
            // MaxLength. Text in the wrong case is handed back to it recased, and so comes back
            // here already in case and is left alone.
            if (replacement != e.Text)
            {
                e.Handled = true;
                // The new composition targets the password box and comes back through this
                // handler, now matching its own text.
                TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, passwordBox, replacement));
            }
        }
    }

    /// <summary>
    /// Cases the whole string, so "aB" with Shift gives "AB" and without Shift gives "ab".
    /// </summary>
    internal static string NormalizeAsCapsLockOff(string text, bool shiftPressed) =>
        shiftPressed ? text.ToUpperInvariant() : text.ToLowerInvariant();

    /// <summary>
    /// Inserts text as typing would: it replaces the selection, respects MaxLength (zero means no
    /// limit) and leaves the caret after the inserted text.
    /// </summary>
    private static void InsertText(TextBox textBox, string value)
    {
        // The room left counts the selection as freed: MaxLength 10, 9 characters, 2 selected
        // gives 10 - (9 - 2) = 3, so "abcd" is cut to "abc".
        int availableLength = textBox.MaxLength > 0
            ? textBox.MaxLength - (textBox.Text.Length - textBox.SelectionLength)
            : int.MaxValue;
        if (availableLength <= 0)
        {
            return;
        }
        if (value.Length > availableLength)
        {
            value = value[..availableLength];
        }

        // The selection start is kept before replacing the text, so the caret can be set after the
        // inserted text with nothing selected.
        int caret = textBox.SelectionStart;
        textBox.SelectedText = value;
        textBox.CaretIndex = caret + value.Length;
        textBox.SelectionLength = 0;
    }

    /// <summary>
    /// Classifies only the letters: "Ab1" gives "mixed", "ab1" gives "lower" and "123" gives
    /// "non-letter".
    /// </summary>
    private static string DescribeCase(string value)
    {
        char[] letters = value.Where(char.IsLetter).ToArray();
        if (letters.Length == 0)
        {
            return "non-letter";
        }
        if (letters.All(char.IsLower))
        {
            return "lower";
        }
        if (letters.All(char.IsUpper))
        {
            return "upper";
        }
        return "mixed";
    }

    /// <summary>
    /// Calls are left out unless DEBUG is defined. Each call appends one tab-separated line,
    /// stamped with local round-trip time, to Data/Logs/whitebooks-input.log under the app base
    /// directory. The field is named by its Name, else its type name, else "none".
    /// </summary>
    [Conditional("DEBUG")]
    private static void WriteInputDiagnostic(string eventName, FrameworkElement? field, string detail)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Data", "Logs");
            Directory.CreateDirectory(path);
            string fieldName = !string.IsNullOrWhiteSpace(field?.Name) ? field!.Name : field?.GetType().Name ?? "none";
            File.AppendAllText(
                Path.Combine(path, "whitebooks-input.log"),
                $"{DateTime.Now:O}\tevent={eventName}\tfield={fieldName}\t{detail ?? string.Empty}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never affect production input handling.
        }
    }

    /// <summary>
    /// The comparison is case-sensitive, so a value such as "production" selects the Sandbox
    /// profile.
    /// </summary>
    private WhiteBooksEnvironmentProfile CurrentProfile()
    {
        return _currentEnvironment == "Production" ? _settings.Production : _settings.Sandbox;
    }

    private WhiteBooksCredentialDraft CurrentCredentials()
    {
        return _currentEnvironment == "Production" ? _credentials.Production : _credentials.Sandbox;
    }

    /// <summary>
    /// Uses the current culture and allows surrounding spaces, so " 42 " gives 42; overflowing text
    /// such as "99999999999" gives the fallback.
    /// </summary>
    private static int ParseInteger(string? value, int fallback)
    {
        return int.TryParse(value, out int parsed) ? parsed : fallback;
    }

    /// <summary>
    /// null gives "", " v1/x " gives "/v1/x", and "/a" is left unchanged.
    /// </summary>
    private static string NormalizePath(string? value)
    {
        string path = value?.Trim() ?? string.Empty;
        return path.Length == 0 || path.StartsWith('/') ? path : "/" + path;
    }

    /// <summary>
    /// Returns null when nothing is selected, when the item is not a ComboBoxItem, or when it has
    /// no Tag.
    /// </summary>
    private static string? SelectedTag(ComboBox combo)
    {
        return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
    }

    /// <summary>
    /// Matches the tag ignoring case; an unknown tag selects the first item, and a combo with no
    /// ComboBoxItem ends up with no selection.
    /// </summary>
    private static void SelectComboTag(ComboBox combo, string tag)
    {
        ComboBoxItem? item = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(value => string.Equals(value.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        combo.SelectedItem = item;
    }
}
