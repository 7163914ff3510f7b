using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Interface Settings → Billing accessors shared by Sales Entry and Retail Sale.
/// Minus Qty/Free defaults to allowed and rate decimals default to 3 when settings are unavailable.
/// </summary>
public static class StockBillingSettings
{
    /// <summary>
    /// Without settings, minus quantities are allowed, and decimal quantities and bill-to/ship-to
    /// are off.
    /// </summary>
    public static bool AllowNegativeBillingQty => ResolveSettings()?.AllowNegativeBillingQty ?? true;

    public static bool AllowNegativeFreeBilling => ResolveSettings()?.AllowNegativeFreeBilling ?? true;

    public static bool AllowMinusQtyOnSales => ResolveSettings()?.AllowMinusQtyOnSales ?? true;

    public static bool EnableBillToShipTo => ResolveSettings()?.EnableBillToShipTo ?? false;

    public static bool AllowDecimalQtyAndFree => ResolveSettings()?.AllowDecimalQtyAndFree ?? false;

    public static int RateDecimalPlaces => ResolveSettings()?.RateDecimalPlaces ?? 3;

    /// <summary>
    /// Negative billing is allowed only when both Qty and Free may be negative.
    /// </summary>
    public static bool AllowNegativeBilling => AllowNegativeBillingQty && AllowNegativeFreeBilling;

    /// <summary>True when at least one of Qty or Free is non-zero.</summary>
    public static bool HasLineQtyOrFree(decimal qty, decimal freeQty)
        => qty != 0m || freeQty != 0m;

    /// <summary>
    /// Validates line Qty and Free on the commit path. Use for direct cell edits and Save/Print.
    /// Rejects a line where both are zero, negative values when <paramref name="allowMinusLineQty"/> is off,
    /// and fractional values when <see cref="AllowDecimalQtyAndFree"/> is off.
    /// </summary>
    public static bool TryValidateLineQtyAndFree(decimal qty, decimal freeQty, bool allowMinusLineQty, out string? error)
    {
        if (!HasLineQtyOrFree(qty, freeQty))
        {
            error = "Qty or Free must be non-zero.";
            return false;
        }

        // The minus rule comes from the caller's flag, not from the settings read here.
        if (!allowMinusLineQty && (qty < 0m || freeQty < 0m))
        {
            error = "Minus Qty/Free is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines).";
            return false;
        }

        // The decimal rule applies to negative values as well, so -1.5 fails when decimals are
        // off.
        if (!AllowDecimalQtyAndFree && (QtyDecimalPolicy.HasFraction(qty) || QtyDecimalPolicy.HasFraction(freeQty)))
        {
            error = "Decimal Qty and Free are turned off. Turn them on under File → Settings → Billing.";
            return false;
        }

        error = null;
        return true;
    }

    private static ISettingsService? ResolveSettings()
    {
        try
        {
            return AppServiceProvider.Current?.GetService<ISettingsService>();
        }
        catch
        {
            return null;
        }
    }
}
