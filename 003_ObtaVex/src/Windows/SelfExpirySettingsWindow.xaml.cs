/*
 * Lets the user choose the default self-expiry disposition and shows where the settings JSON file
 * lives under the application config directory. The constructor fills the combo with two items,
 * each tagged with a SelfExpiryDisposition, and preselects the one matching
 * SelfExpirySettingsService.DefaultDisposition. Save writes the selected tag back to that service,
 * sets SettingsSaved and closes the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class SelfExpirySettingsWindow : Window
{
    /// <summary>
    /// Becomes true only after a successful Save, so a caller can read it once the window has
    /// closed to decide whether to reload settings.
    /// </summary>
    public bool SettingsSaved { get; private set; }

    public SelfExpirySettingsWindow()
    {
        InitializeComponent();

        ConfigPathText.Text = Path.Combine(
            AppPaths.GetApplicationConfigDirectory(),
            "SelfExpirySettings.json");

        DispositionCombo.Items.Add(new ComboBoxItem
        {
            Content = "Stock Less only (generic / no return)",
            Tag = SelfExpiryDisposition.StockLessOnly
        });
        DispositionCombo.Items.Add(new ComboBoxItem
        {
            Content = "Stock Less + RTS pool (ethical / return accepted)",
            Tag = SelfExpiryDisposition.StockLessAndRtsPool
        });

        var current = SelfExpirySettingsService.DefaultDisposition;
        // Any value other than StockLessOnly selects the second item.
        DispositionCombo.SelectedIndex = current == SelfExpiryDisposition.StockLessOnly ? 0 : 1;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var item = DispositionCombo.SelectedItem as ComboBoxItem;
        // The pattern rejects both a missing selection and an item without an enum tag, so the
        // window stays open with a warning.
        if (item?.Tag is not SelfExpiryDisposition disposition)
        {
            MessageBox.Show(
                "Select a default disposition.",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        SelfExpirySettingsService.DefaultDisposition = disposition;
        SettingsSaved = true;
        MessageBox.Show(
            "Self expiry settings saved.",
            Title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
