/*
 * Sets whether a report covers all parties, one party or a chosen set.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportPartyScope
{
    All = 0,
    Single = 1,
    Multiple = 2
}
