namespace ObtaVex.Models.Enums;

/// <summary>
/// Records how a payment is made: cash, cheque, NEFT or UPI.
/// </summary>
public enum PaymentMode
{
    Cash = 0,
    Cheque = 1,
    NEFT = 2,
    UPI = 3
}
