/*
 * Reads and writes the multi voucher display settings through ISettingsService, resolved from
 * AppServiceProvider on every access, so nothing is cached and each property reflects the current
 * stored text. Bool values are stored as "True" or "False". Any read that finds no value, cannot
 * parse it or throws falls back to the property's default, or to null for
 * DefaultShortExcessLedgerId.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

/// <summary>
/// Display options for Multi Payment Entry / Multi Receipt Entry.
/// </summary>
public static class MultiVoucherSettings
{
    public const string ShowBillNoKey = "MultiVoucher.ShowBillNo";
    public const string ShowManualNoKey = "MultiVoucher.ShowManualNo";
    public const string AutoIncrementManualNoKey = "MultiVoucher.AutoIncrementManualNo";
    public const string DefaultShortExcessLedgerIdKey = "MultiVoucher.DefaultShortExcessLedgerId";
    public const string ShowOppositeAmountKey = "MultiVoucher.ShowOppositeAmount";
    public const string ShowChequeNoKey = "MultiVoucher.ShowChequeNo";
    public const string ShowPartyBankKey = "MultiVoucher.ShowPartyBank";
    public const string ShowCityKey = "MultiVoucher.ShowCity";
    public const string OpenBillPickerWhenOutstandingKey =
        "MultiVoucher.OpenBillPickerWhenOutstanding";

    public static bool ShowBillNo => GetBool(ShowBillNoKey, defaultValue: true);
    public static bool ShowManualNo => GetBool(ShowManualNoKey, defaultValue: true);
    public static bool AutoIncrementManualNo =>
        GetBool(AutoIncrementManualNoKey, defaultValue: false);
    public static bool ShowOppositeAmount => GetBool(ShowOppositeAmountKey, defaultValue: false);
    public static bool ShowChequeNo => GetBool(ShowChequeNoKey, defaultValue: true);
    public static bool ShowPartyBank => GetBool(ShowPartyBankKey, defaultValue: true);
    public static bool ShowCity => GetBool(ShowCityKey, defaultValue: true);
    public static bool OpenBillPickerWhenOutstanding =>
        GetBool(OpenBillPickerWhenOutstandingKey, defaultValue: true);
    /// <summary>
    /// No default: a missing or non-numeric value gives null.
    /// </summary>
    public static int? DefaultShortExcessLedgerId => GetInt(DefaultShortExcessLedgerIdKey);

    private static int? GetInt(string key)
    {
        try
        {
            // The empty fallback fails int.TryParse, so a missing setting yields null as well.
            return int.TryParse(
                AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ISettingsService>()
                    .GetSetting(key, string.Empty),
                out var value)
                ? value
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stores bool.ToString(), which GetBool parses back; failures to save are swallowed, so a
    /// change may silently not persist.
    /// </summary>
    public static void SaveBool(string key, bool value)
    {
        try
        {
            AppServiceProvider.Current.GetRequiredService<ObtaVex.Services.Interfaces.ISettingsService>()
                .SetSetting(key, value.ToString());
        }
        catch
        {
            // Settings are cosmetic; a persistence hiccup must not block voucher entry.
        }
    }

    private static bool GetBool(string key, bool defaultValue)
    {
        try
        {
            var service = AppServiceProvider.Current
                .GetRequiredService<ObtaVex.Services.Interfaces.ISettingsService>();
            // The default is passed as the service's fallback and reused when the stored text is
            // not a bool, so "yes" reads as defaultValue.
            return bool.TryParse(service.GetSetting(key, defaultValue.ToString()), out var value)
                ? value
                : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }
}
