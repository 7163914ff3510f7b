namespace ObtaVex.Services.DocumentPosting;

/// <summary>
/// Values of the int PaymentMode of a purchase expense voucher, in the order of the entry
/// screen's payment mode list (Credit, Cash, Bank).
/// </summary>
public static class PurchaseInvoicePaymentMode
{
    public const int Credit = 0;
    public const int Cash = 1;
    public const int Bank = 2;
}
