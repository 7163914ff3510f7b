// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// A report holds pages of bands and registered data tables; Prepare lays the bands out on prepared
// pages (page header on each page, report title once, one data band per data row, new page when full)
// and Export writes the prepared pages out.
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using FastReport.Data;
using FastReport.Export.PdfSimple;
using FastReport.Utils;

namespace FastReport;

public class ReportPage
{
    public bool Landscape { get; set; }
    /// <summary>Paper size and margins in millimetres; Landscape turns the paper.</summary>
    public float PaperWidth { get; set; } = 210f;
    public float PaperHeight { get; set; } = 297f;
    public float LeftMargin { get; set; } = 10f;
    public float RightMargin { get; set; } = 10f;
    public float TopMargin { get; set; } = 10f;
    public float BottomMargin { get; set; } = 10f;
    public bool UnlimitedHeight { get; set; }
    public bool UnlimitedWidth { get; set; }
    public PageHeaderBand? PageHeader { get; set; }
    public ReportTitleBand? ReportTitle { get; set; }
    public List<BandBase> Bands { get; } = [];
}

/// <summary>A text object placed on a prepared page: bounds in pixels from the paper's top-left corner.</summary>
internal sealed record PreparedText(TextObject Source, RectangleF Bounds, string Text);

internal sealed class PreparedPage
{
    public PreparedPage(float widthMm, float heightMm)
    {
        WidthMm = widthMm;
        HeightMm = heightMm;
    }

    public float WidthMm { get; }
    public float HeightMm { get; }
    public List<PreparedText> Objects { get; } = [];
}

public class Report : IDisposable
{
    private static readonly Regex Expression = new(@"\[([^\[\]\.]+)\.([^\[\]]+)\]", RegexOptions.Compiled);
    private readonly Dictionary<string, DataSourceBase> _dataSources = new(StringComparer.OrdinalIgnoreCase);

    public List<ReportPage> Pages { get; } = [];

    internal List<PreparedPage> PreparedPages { get; } = [];

    /// <summary>Registers a table under a name; bands refer to its columns as [name.Column].</summary>
    public void RegisterData(DataTable table, string name)
    {
        _dataSources[name] = new DataSourceBase(table);
    }

    public DataSourceBase? GetDataSource(string name) => _dataSources.GetValueOrDefault(name);

    public void Prepare()
    {
        PreparedPages.Clear();
        foreach (ReportPage page in Pages)
        {
            new PageRun(this, page).Run();
        }
    }

    public void Export(PDFSimpleExport export, string fileName)
    {
        if (PreparedPages.Count == 0)
        {
            throw new InvalidOperationException("The report has no prepared pages: call Prepare before Export.");
        }

        export.Export(this, fileName);
    }

    public void Dispose()
    {
        PreparedPages.Clear();
        _dataSources.Clear();
    }

    /// <summary>Replaces each [Source.Column] of a registered source with the column's value in the row.</summary>
    private string Substitute(string text, DataRow? row)
    {
        return Expression.Replace(text, match =>
        {
            if (!_dataSources.TryGetValue(match.Groups[1].Value, out DataSourceBase? source) || !source.HasColumn(match.Groups[2].Value))
            {
                return match.Value;
            }

            if (row == null || row.Table != source.Table)
            {
                return string.Empty;
            }

            object value = row[match.Groups[2].Value];
            return value == DBNull.Value ? string.Empty : Convert.ToString(value) ?? string.Empty;
        });
    }

    /// <summary>Lays out one report page's bands over as many prepared pages as its rows need.</summary>
    private sealed class PageRun
    {
        private readonly Report _report;
        private readonly ReportPage _page;
        private readonly float _widthMm;
        private readonly float _heightMm;
        private readonly float _left;
        private readonly float _top;
        private readonly float _bottom;
        private PreparedPage _current = null!;
        private float _y;
        private int _rowsOnPage;

        public PageRun(Report report, ReportPage page)
        {
            _report = report;
            _page = page;
            _widthMm = page.Landscape ? page.PaperHeight : page.PaperWidth;
            _heightMm = page.Landscape ? page.PaperWidth : page.PaperHeight;
            _left = page.LeftMargin * Units.Millimeters;
            _top = page.TopMargin * Units.Millimeters;
            _bottom = page.UnlimitedHeight ? float.MaxValue : (_heightMm - page.BottomMargin) * Units.Millimeters;
        }

        public void Run()
        {
            StartPage();
            if (_page.ReportTitle != null)
            {
                Place(_page.ReportTitle, null);
            }

            foreach (DataBand band in _page.Bands.OfType<DataBand>())
            {
                if (band.DataSource is not { Enabled: true } source)
                {
                    continue;
                }

                foreach (DataRow row in source.Table.Rows)
                {
                    float height = BandHeight(band, row);
                    if (_rowsOnPage > 0 && _y + height > _bottom)
                    {
                        StartPage();
                    }

                    Place(band, row);
                    _rowsOnPage++;
                }
            }
        }

        private void StartPage()
        {
            _current = new PreparedPage(_widthMm, _heightMm);
            _report.PreparedPages.Add(_current);
            _y = _top;
            _rowsOnPage = 0;
            if (_page.PageHeader != null)
            {
                Place(_page.PageHeader, null);
            }
        }

        private float BandHeight(BandBase band, DataRow? row)
        {
            float height = band.Height;
            if (!band.CanGrow)
            {
                return height;
            }

            foreach (TextObject obj in band.Objects.Where(o => o.CanGrow))
            {
                string text = _report.Substitute(obj.Text, row);
                height = Math.Max(height, obj.Bounds.Top + Math.Max(obj.Bounds.Height, TextLayout.MeasureHeightPx(obj, text, obj.Bounds.Width)));
            }

            return height;
        }

        private void Place(BandBase band, DataRow? row)
        {
            float height = BandHeight(band, row);
            foreach (TextObject obj in band.Objects)
            {
                string text = _report.Substitute(obj.Text, row);
                float objHeight = obj.Bounds.Height;
                if (obj.CanGrow)
                {
                    objHeight = Math.Max(objHeight, TextLayout.MeasureHeightPx(obj, text, obj.Bounds.Width));
                }

                if (obj.GrowToBottom)
                {
                    objHeight = Math.Max(objHeight, height - obj.Bounds.Top);
                }

                RectangleF bounds = new(_left + obj.Bounds.Left, _y + obj.Bounds.Top, obj.Bounds.Width, objHeight);
                _current.Objects.Add(new PreparedText(obj, bounds, text));
            }

            _y += height;
        }
    }
}
