/*
 * Filters a challan list by status; OpenAndPartial selects both open and partial challans
 * together.
 */
namespace ObtaVex.Models.Enums;

public enum ChallanListStatusFilter
{
        All,
        OpenAndPartial,
        Open,
        Partial,
        Full
}
