using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Resolves the default adjustment / Short Excess ledger account for vouchers.
/// </summary>
public static class ShortExcessAccountHelper
{
    /// <summary>System <see cref="SystemLedgerRole.AdjustmentAccount"/> party id, or settings fallback.</summary>
    public static int? ResolveSystemDefaultAccountId()
    {
        // Any failure to resolve or seed the ledger service falls back to settings. A null party
        // id from a successful lookup is returned as it is.
        try
        {
            var systemLedgers = AppServiceProvider.Current.GetRequiredService<ISystemLedgerAccountService>();
            systemLedgers.EnsureDefaults();
            return systemLedgers.GetPartyId(SystemLedgerRole.AdjustmentAccount);
        }
        catch
        {
            return MultiVoucherSettings.DefaultShortExcessLedgerId;
        }
    }
}
