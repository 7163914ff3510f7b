// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// Bands are horizontal strips of a page: the page header prints on top of every page, the report title
// once, and a data band once per row of its data source.
using System.Collections.ObjectModel;
using FastReport.Data;

namespace FastReport;

public class ReportComponentCollection : Collection<TextObject>
{
}

public abstract class BandBase
{
    /// <summary>Height in pixels.</summary>
    public float Height { get; set; }
    /// <summary>The band grows to hold growing text objects.</summary>
    public bool CanGrow { get; set; }
    public bool CanShrink { get; set; }
    public ReportComponentCollection Objects { get; } = new();
}

public class PageHeaderBand : BandBase
{
}

public class ReportTitleBand : BandBase
{
}

public class DataBand : BandBase
{
    public DataSourceBase? DataSource { get; set; }
}
