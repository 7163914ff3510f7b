/*
 * Tracks a cheque as open, deposited, cleared, bounced or cancelled.
 */
namespace ObtaVex.Models.Enums;

public enum ChequeStatus
{
    Open = 0,
    Deposited = 1,
    Cleared = 2,
    Bounced = 3,
    Cancelled = 4
}
