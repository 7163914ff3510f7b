/*
 * Selects the print template that renders a report; StandardGrid is zero and so is the default.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportPrintTemplateKind
{
    StandardGrid = 0,
    OutstandingStatement = 1,
    LedgerAccount = 2,
    StockDivisionStatement = 3
}
