namespace ObtaVex.Services;

/// <summary>
/// GST figures for the dashboard indicator. Reverse-charge GST on a purchase-expense voucher is
/// self-assessed and counted on the output side; tax charged by the supplier is input.
/// </summary>
public static class GstIndicatorMath
{
    /// <summary>Input GST of one purchase-expense voucher: its charged tax, none when reverse charge applies.</summary>
    public static decimal PurchaseVoucherInput(bool isRcm, decimal totalGstAmount) => isRcm ? 0m : totalGstAmount;
}
