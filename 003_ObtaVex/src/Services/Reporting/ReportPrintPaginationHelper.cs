/*
 * Sets the paginator's page size, then forces its page count to be computed for that size.
 */
using System.Windows;
using System.Windows.Documents;

namespace ObtaVex.Services.Reporting;

internal static class ReportPrintPaginationHelper
{
    public static void Prepare(DocumentPaginator paginator, Size pageSize)
    {
        paginator.PageSize = pageSize;
        paginator.ComputePageCount();
    }
}
