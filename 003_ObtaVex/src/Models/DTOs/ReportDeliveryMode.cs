/*
 * Chooses whether a report is delivered whole or split per company division, party or ledger
 * account.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportDeliveryMode
{
        WholeDocument = 0,
        SplitByCompanyDivision = 1,
        SplitByParty = 2,
        SplitByLedgerAccount = 3
}
