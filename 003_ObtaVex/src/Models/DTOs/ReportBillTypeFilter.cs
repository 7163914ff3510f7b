/*
 * Limits a report to cash bills, credit bills or both; Both is zero and so is the default value.
 */
namespace ObtaVex.Models.DTOs;

public enum ReportBillTypeFilter
{
    Both = 0,
    Cash = 1,
    Credit = 2
}
