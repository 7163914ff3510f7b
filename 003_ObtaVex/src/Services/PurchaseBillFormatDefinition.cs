namespace ObtaVex.Services;

/// <summary>
/// A purchase bill layout as the import screens use it: either a built-in reader (BuiltInKey names
/// the parser) or a layout saved in PurchaseBillFormats, matched to a bill by its header Signature.
/// </summary>
public sealed class PurchaseBillFormatDefinition
{
    /// <summary>Row id of a saved layout; 0 for a built-in reader or a layout not yet saved.</summary>
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? SampleSupplier { get; set; }

    public bool IsBuiltIn { get; set; }

    public string? BuiltInKey { get; set; }

    public int UseCount { get; set; }

    public IReadOnlyList<PurchaseBillFormatColumn> Columns { get; set; } = [];
}
