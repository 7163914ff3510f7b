namespace ObtaVex.Models;

/// <summary>
/// Voucher module a VoucherSeries numbers. No module values are read by the code yet.
/// </summary>
public enum VoucherModule
{
}
