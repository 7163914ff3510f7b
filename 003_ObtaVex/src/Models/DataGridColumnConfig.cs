/*
 * Stored layout of one grid column: the bound property, header, order, visibility, width, and
 * whether the column is read-only, filterable or totalled.
 */
using System.Windows.Controls;

namespace ObtaVex.Models;

/// <summary>
/// Saved layout of one column of an EnhancedDataGrid.
/// </summary>
public class DataGridColumnConfig
{
    public string? DisplayMemberPath { get; set; }
    public int DisplayOrder { get; set; }
    public Type? EntityType { get; set; }
    public string Header { get; set; } = string.Empty;
    public bool IsFilterable { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsVisible { get; set; }
    public string PropertyName { get; set; } = string.Empty;
    public Type? PropertyType { get; set; }
    public bool? ShowTotal { get; set; }
    /// <summary>
    /// Width is read in the unit that WidthUnit names; for example, 2 with Star takes two shares of
    /// the leftover space.
    /// </summary>
    public double Width { get; set; }
    public DataGridLengthUnitType WidthUnit { get; set; }
}
