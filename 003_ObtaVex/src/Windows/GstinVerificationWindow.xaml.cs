/*
 * Dialog that checks a GSTIN either through the GST portal's CAPTCHA flow or through a configured
 * provider API, then shows the registration details it gets back. On load it first shows any fresh
 * cached result, then prepares the chosen mode: portal mode fetches a CAPTCHA challenge, and API
 * mode checks that a provider is set up. Verify_Click runs the lookup, caches the result and shows
 * it. ShowResult is the one place that sets VerifiedResult and enables the apply controls. When
 * DialogResult is true, the caller reads VerifiedResult and the three choice properties. The
 * current challenge is disposed both when it is replaced and when the window closes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Looks up a GSTIN either on the GST portal (with its CAPTCHA) or through the configured provider
/// API, shows the registration details and lets the user choose what to copy into the party.
/// Nothing is saved here.
/// </summary>
public partial class GstinVerificationWindow : Window
{
    public enum VerificationMode
    {
        GstPortalCaptcha,
        ProviderApi
    }

    public enum PartyNameChoice
    {
        Keep,
        TradeName,
        LegalName
    }

    private readonly string _gstin;
    private readonly VerificationMode _mode;
    /// <summary>
    /// Settings are loaded once per window, in the field initializer, before the constructor body
    /// runs.
    /// </summary>
    private readonly GstinVerificationSettings _settings = GstinVerificationSettings.Load();
    /// <summary>
    /// Portal mode cannot verify while this is null. LoadCaptchaAsync is the only place that
    /// replaces it.
    /// </summary>
    private GstinCaptchaChallenge? _challenge;

    public GstinVerificationWindow(string gstin, VerificationMode mode)
    {
        InitializeComponent();
        _gstin = gstin;
        _mode = mode;
        GstinText.Text = "GSTIN " + gstin;
    }

    public GstinVerificationResult? VerifiedResult { get; private set; }

    /// <summary>
    /// The trade-name radio is checked first, then the legal-name radio; when neither is checked,
    /// the answer is Keep.
    /// </summary>
    public PartyNameChoice SelectedPartyName =>
        TradeNameRadio.IsChecked == true ? PartyNameChoice.TradeName
        : LegalNameRadio.IsChecked == true ? PartyNameChoice.LegalName
        : PartyNameChoice.Keep;

    public bool ApplyAddress => ApplyAddressCheck.IsChecked == true;

    public bool ApplyRegistration => ApplyRegistrationCheck.IsChecked == true;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A cached result is shown at once and can be applied, yet the code below still prepares a
        // fresh verification.
        var cached = new GstinVerificationCache(_settings.CacheDays).TryGetFresh(_gstin);
        if (cached != null)
        {
            ShowResult(cached);
            StatusText.Text = "From recent verification.";
        }

        if (_mode == VerificationMode.GstPortalCaptcha)
        {
            // When portal checks are turned off, Verify is disabled, but a cached result already
            // shown can still be applied.
            if (!_settings.FreePortal.Enabled)
            {
                StatusText.Text = "GST portal verification is turned off.";
                VerifyButton.IsEnabled = false;
                return;
            }

            CaptchaPanel.Visibility = Visibility.Visible;
            await LoadCaptchaAsync();
        }
        else if (!_settings.ProviderApi.Enabled || string.IsNullOrWhiteSpace(_settings.ProviderApi.EndpointUrl))
        {
            // API mode needs both the enabled flag and a non-blank endpoint URL.
            StatusText.Text = "No GST API provider is configured.";
            VerifyButton.IsEnabled = false;
        }
    }

    private async void NewCaptcha_Click(object sender, RoutedEventArgs e) => await LoadCaptchaAsync();

    private async Task LoadCaptchaAsync()
    {
        // The old challenge is disposed and cleared first, so a failed fetch leaves no stale
        // challenge and Verify asks for the characters again.
        _challenge?.Dispose();
        _challenge = null;
        CaptchaText.Clear();
        try
        {
            _challenge = await new GstPortalCaptchaVerificationService(_settings.FreePortal).BeginAsync();
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // MemoryStream afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(_challenge.ImageBytes);
            image.EndInit();
            CaptchaImage.Source = image;
            CaptchaText.Focus();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load the CAPTCHA: " + ex.Message;
        }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second click while the request runs. The finally block
        // re-enables it, including after the early return.
        VerifyButton.IsEnabled = false;
        StatusText.Text = "Verifying…";
        try
        {
            GstinVerificationResult result;
            if (_mode == VerificationMode.GstPortalCaptcha)
            {
                if (_challenge == null || string.IsNullOrWhiteSpace(CaptchaText.Text))
                {
                    StatusText.Text = "Type the characters shown in the image.";
                    return;
                }

                // The challenge from LoadCaptchaAsync is handed back together with the trimmed
                // text the user typed.
                result = await new GstPortalCaptchaVerificationService(_settings.FreePortal)
                    .VerifyAsync(_challenge, _gstin, CaptchaText.Text.Trim());
            }
            else
            {
                result = await new GstApiVerificationService(_settings.ProviderApi).VerifyAsync(_gstin);
            }

            // The cache is written before the result is shown. If saving throws, the result is not
            // displayed and the failure path runs instead.
            await new GstinVerificationCache(_settings.CacheDays).SaveAsync(result);
            ShowResult(result);
            StatusText.Text = "Verified.";
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Empty;
            MessageBox.Show(this, "Verification failed: " + ex.Message, "Verify GSTIN Online",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a failed portal check, a new CAPTCHA image is loaded so the user can try
            // again.
            if (_mode == VerificationMode.GstPortalCaptcha)
                await LoadCaptchaAsync();
        }
        finally
        {
            VerifyButton.IsEnabled = true;
        }
    }

    private void ShowResult(GstinVerificationResult result)
    {
        VerifiedResult = result;
        var text = new StringBuilder();
        text.AppendLine("Legal name: " + result.LegalName);
        text.AppendLine("Trade name: " + result.TradeName);
        text.AppendLine("Status: " + result.RegistrationStatus);
        text.AppendLine("Taxpayer type: " + result.TaxpayerType);
        text.AppendLine("Constitution: " + result.Constitution);
        text.AppendLine("Principal address: " + result.PrincipalAddress);
        text.AppendLine("Registration date: " + result.RegistrationDate);
        if (!string.IsNullOrWhiteSpace(result.CancellationDate))
            text.AppendLine("Cancellation date: " + result.CancellationDate);
        text.AppendLine("e-Invoice: " + result.EInvoiceStatus);
        // The stored UTC time is shown in local time.
        text.AppendLine("Source: " + result.Source + ", " + result.VerifiedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"));
        DetailsText.Text = text.ToString();
        ApplyPanel.IsEnabled = true;
        ApplyButton.IsEnabled = true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (VerifiedResult == null)
            return;
        // Setting DialogResult closes the dialog and returns true to the caller; Apply does
        // nothing until a result exists.
        DialogResult = true;
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Releases the last challenge, if there is one.
        _challenge?.Dispose();
    }
}
