namespace ObtaVex.Views.Utilities;

/// <summary>
/// One master row picked for bulk export or delete.
/// </summary>
public class BulkExportRow
{
    public DateTime? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? Extra { get; set; }
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Notes { get; set; }
}
