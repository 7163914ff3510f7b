// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// A data source is a table registered with Report.RegisterData; a data band prints one row per record.
using System.Data;

namespace FastReport.Data;

public class DataSourceBase
{
    internal DataSourceBase(DataTable table) => Table = table;

    /// <summary>A registered source prints no rows until it is enabled.</summary>
    public bool Enabled { get; set; }

    internal DataTable Table { get; }

    internal bool HasColumn(string column) => Table.Columns.Contains(column);
}
