namespace ObtaVex.Services;

/// <summary>Master-list exports that share the locked-row display rule.</summary>
public enum MasterListExportKind
{
    Party,
    Product
}
