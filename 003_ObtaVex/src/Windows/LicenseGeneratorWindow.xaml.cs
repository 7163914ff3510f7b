/*
 * Lets an operator compose a software license for a client and machine, preview the resulting
 * JSON, and save it either into the shared install's Config folder or to a file chosen in a
 * dialog. Every preview or save goes through BuildJson, which checks the form and passes client,
 * machine id, edition and optional expiry to SoftwareLicenseService.IssueLicenseJson. Each handler
 * catches any exception and shows its message in a message box instead of letting it escape.
 * Saving into the install folder also re-validates the written file and reports the result.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ObtaVex.Services;
using ObtaVex.Windows;

namespace ObtaVex.Windows;

public partial class LicenseGeneratorWindow : Window
{
    public LicenseGeneratorWindow()
    {
        InitializeComponent();
        // Shows this PC's id for reference and defaults the expiry to one year after today's date.
        ThisPcIdText.Text = SoftwareLicenseService.GetMachineId();
        ExpiresOnPicker.SelectedDate = DateTime.Today.AddYears(1);
    }

    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked and keeps the
    /// date picker enabled.
    /// </summary>
    private void NoExpiryCheck_Changed(object sender, RoutedEventArgs e) =>
        ExpiresOnPicker.IsEnabled = NoExpiryCheck.IsChecked != true;

    private void UseThisPc_Click(object sender, RoutedEventArgs e) =>
        MachineIdText.Text = SoftwareLicenseService.GetMachineId();

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing client name or expiry surfaces here as a warning, and the previous preview
            // text stays.
            PreviewText.Text = BuildJson();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "License", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveToConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var json = BuildJson();
            PreviewText.Text = json;
            // Writes to Config\license.dat under the install root, the same relative path the Save
            // As message tells users to copy to.
            var path = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "license.dat");
            SoftwareLicenseService.SaveLicenseFile(path, json);
            // The file stays saved even when validation fails; the result only chooses an
            // Information or Warning icon and the message text.
            var check = SoftwareLicenseService.ValidateCurrentLicense(path);
            MessageBox.Show(
                $"Saved:\n{path}\n\n{check.Message}",
                "License Saved",
                MessageBoxButton.OK,
                check.IsValid ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "License", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var json = BuildJson();
            PreviewText.Text = json;
            var dialog = new SaveFileDialog
            {
                Title = "Save license.dat",
                FileName = "license.dat",
                Filter = "License file (*.dat)|*.dat|JSON (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = ".dat",
                AddExtension = true,
            };
            // ShowDialog returns a nullable bool, so both Cancel and closing the dialog return
            // without writing, though the preview has already been updated.
            if (dialog.ShowDialog(this) != true)
                return;

            SoftwareLicenseService.SaveLicenseFile(dialog.FileName, json);
            MessageBox.Show(
                $"License file saved:\n{dialog.FileName}\n\nCopy it to the client install folder as Config\\license.dat.",
                "License Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "License", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private string BuildJson()
    {
        var client = ClientNameText.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(client))
            throw new InvalidOperationException("Enter the client / firm name.");

        // The selected ComboBoxItem's content wins; otherwise the typed text is used, and
        // "Standard" applies only when Text is null, so empty typed text gives an empty edition.
        var edition = (EditionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                      ?? EditionCombo.Text?.Trim()
                      ?? "Standard";

        DateTime? expiresOn = null;
        if (NoExpiryCheck.IsChecked != true)
        {
            if (ExpiresOnPicker.SelectedDate is null)
                throw new InvalidOperationException("Pick an expiry date, or check No expiry.");
            // Date drops any time of day, so the expiry is stored as midnight of the picked day.
            expiresOn = ExpiresOnPicker.SelectedDate.Value.Date;
        }

        // The machine id is passed exactly as typed, without trimming.
        return SoftwareLicenseService.IssueLicenseJson(
            client,
            MachineIdText.Text,
            edition,
            expiresOn);
    }
}
