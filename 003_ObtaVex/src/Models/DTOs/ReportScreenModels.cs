namespace ObtaVex.Models.DTOs;

/// <summary>
/// One grid column of a report as the user arranged it (visible, order, width).
/// </summary>
public class ReportColumnOption
{
    public string? BindingPath { get; set; }
    public int DisplayOrder { get; set; }
    public string Header { get; set; } = string.Empty;
    public bool IsStarWidth { get; set; }
    public bool IsVisible { get; set; }
    public double PrintWidth { get; set; }
    public string? StringFormat { get; set; }
    public double Width { get; set; }
}

/// <summary>
/// One default column of a report definition.
/// </summary>
public class ReportColumnDefinition
{
    public string BindingPath { get; set; } = string.Empty;
    public string Header { get; set; } = string.Empty;
    public bool IsStarWidth { get; set; }
    public string? StringFormat { get; set; }
    public double Width { get; set; }
}

/// <summary>
/// What a report run hands to the report screen: grid rows, export data, summary lines and drill hint.
/// </summary>
public class ReportScreenResult
{
    public string? DrillHint { get; set; }
    public object? ExportData { get; set; }
    public string? ExportSheetName { get; set; }
    public FinalAccountHierarchy? FinalAccountHierarchy { get; set; }
    public System.Collections.IList Items { get; set; } = new List<object>();
    public List<ReportSummaryLine> Summary { get; set; } = new();
}

/// <summary>
/// One summary line under a report grid; Foreground is an optional brush name or colour.
/// </summary>
public class ReportSummaryLine
{
    public string? Foreground { get; set; }
    public string Text { get; set; } = string.Empty;
}
