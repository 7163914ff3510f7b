using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Suggests where a customer return should be booked based on the batch's expiry date.
/// A batch still salable for at least the configured number of months is suggested as
/// Salable; a shorter-dated batch is suggested as a Return to Supplier (RTS Pool).
/// </summary>
public static class SalesReturnDispositionHelper
{
    public const int DefaultSalableMonthsAhead = 2;

    /// <summary>
    /// With no expiry date there is nothing to judge shelf life by, so the batch goes to the RTS
    /// pool.
    /// </summary>
    public static SalesReturnDisposition SuggestDefault(DateTime? expiryDate, DateTime? referenceDate = null)
    {
        if (expiryDate is null)
        {
            return SalesReturnDisposition.ReturnToSupplier;
        }

        var today = (referenceDate ?? DateTime.Today).Date;
        var salableUntil = today.AddMonths(DefaultSalableMonthsAhead);
        // A batch is treated as good through the last day of its expiry month. Example: on 15 Mar
        // the cutoff is 15 May. May expiry (31 May) is Salable; April expiry goes to RTS.
        var expiryMonthEnd = new DateTime(
            expiryDate.Value.Year,
            expiryDate.Value.Month,
            DateTime.DaysInMonth(expiryDate.Value.Year, expiryDate.Value.Month));

        return expiryMonthEnd >= salableUntil
            ? SalesReturnDisposition.Salable
            : SalesReturnDisposition.ReturnToSupplier;
    }

    /// <summary>
    /// Any value not listed falls back to its enum name, so a new disposition still shows text.
    /// </summary>
    public static string Format(SalesReturnDisposition disposition) => disposition switch
    {
        SalesReturnDisposition.Salable => "Salable",
        SalesReturnDisposition.ReturnToSupplier => "RTS Pool",
        SalesReturnDisposition.NonSalableNoReturn => "Non-Salable",
        _ => disposition.ToString()
    };
}
