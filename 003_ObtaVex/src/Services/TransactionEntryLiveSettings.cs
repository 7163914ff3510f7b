/*
 * Keeps an open entry screen in step with saved settings. The constructor subscribes to the static
 * SettingsSaved event. On a save for the same screen key, ignoring case, it reloads that screen's
 * settings and then runs the supplied callback. Dispose unsubscribes; until then the static event
 * keeps the instance and its callback reachable.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.ViewModels;

namespace ObtaVex.Services;

/// <summary>
/// Subscribes to transaction entry setting saves and re-applies grid columns on open screens.
/// </summary>
public sealed class TransactionEntryLiveSettings : IDisposable
{
    private readonly string _screenKey;
    private readonly Action _applySettings;

    public TransactionEntryLiveSettings(string screenKey, Action applySettings)
    {
        _screenKey = screenKey;
        _applySettings = applySettings;
        TransactionEntrySettingsService.SettingsSaved += OnSettingsSaved;
    }

    private void OnSettingsSaved(string screenKey)
    {
        if (!string.Equals(screenKey, _screenKey, StringComparison.OrdinalIgnoreCase))
            return;

        // The reload runs before the callback so the callback reads the freshly saved values.
        TransactionEntrySettingsService.Reload(_screenKey);
        _applySettings();
    }

    public void Dispose()
    {
        TransactionEntrySettingsService.SettingsSaved -= OnSettingsSaved;
    }

    /// <summary>
    /// A null label or field is skipped. Collapsed elements take no layout space, unlike Hidden
    /// ones.
    /// </summary>
    public static void SetHeaderFieldVisible(TextBlock? label, FrameworkElement? field, bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (label is not null)
            label.Visibility = visibility;
        if (field is not null)
            field.Visibility = visibility;
    }
}
