/*
 * Tags each report row as data, a heading, a spacer, a total, a bill adjustment or a memo line.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportRowKind
{
    Data = 0,
    GroupHeading = 1,
    DivisionHeading = 2,
    BlankSpacer = 3,
    DateTotal = 4,
    SubTotal = 5,
    GrandTotal = 6,
    BillAdjustment = 7,
    StockOnlyMemo = 8
}
