/*
 * Marks whether a cheque was received or issued.
 */
namespace ObtaVex.Models.Enums;

public enum ChequeDirection
{
    Received = 0,
    Issued = 1
}
