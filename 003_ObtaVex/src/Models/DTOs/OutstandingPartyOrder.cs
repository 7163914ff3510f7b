/*
 * Orders parties in an outstanding report by custom sequence or by name from A to Z.
 */
namespace ObtaVex.Models.DTOs;

public enum OutstandingPartyOrder
{
    CustomSequence = 0,
    PartyNameAZ = 1
}
