/*
 * Supplies remark presets and lets the user pick one from a list dialog. GetPresets reads a
 * pipe-separated setting through the app's service provider. TryPickRemark shows those presets and
 * returns the chosen text.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    public static class VoucherRemarkHelper
    {
        public const string PresetsSettingKey = "VoucherRemark.Presets";

        private static readonly string[] DefaultPresets =
        {
            "By Cash", "By Cheque", "By NEFT", "By UPI",
            "On Account", "Advance Received", "Advance Paid"
        };

        public static IReadOnlyList<string> GetPresets()
        {
            try
            {
                // If the setting is blank, splits into no items, or any step here throws, the
                // built-in list is used.
                var raw = AppServiceProvider.Current!.GetRequiredService<Services.Interfaces.ISettingsService>()
                    .GetSetting(PresetsSettingKey, string.Empty);
                if (string.IsNullOrWhiteSpace(raw))
                    return DefaultPresets;
                // For example, "By Cash| |Advance " gives two items, "By Cash" and "Advance",
                // because entries are trimmed and whitespace-only ones are dropped.
                var items = raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return items.Length > 0 ? items : DefaultPresets;
            }
            catch
            {
                // Any failure, including a null service provider, returns the defaults instead of
                // throwing to the caller.
                return DefaultPresets;
            }
        }

        public static bool TryPickRemark(Window? owner, out string? selected)
        {
            selected = null;
            var presets = GetPresets().ToList();
            if (presets.Count == 0)
                return false;
            var pick = new SimpleListPickerDialog("Select Remark", presets)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            DialogOwnerHelper.TrySetOwner(pick, null);
            // Cancelling, closing, or choosing a blank value returns false and leaves selected
            // null.
            if (pick.ShowDialog() != true || string.IsNullOrWhiteSpace(pick.SelectedValue))
                return false;
            selected = pick.SelectedValue;
            return true;
        }
    }
}
