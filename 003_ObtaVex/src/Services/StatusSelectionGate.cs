namespace ObtaVex.Services;

/// <summary>
/// Coalesces rapid status selection to the latest selected row.
/// </summary>
public sealed class StatusSelectionGate
{
    private int _revision;
    private int? _selectedId;

    /// <summary>
    /// Callers keep the returned revision, and any later Select makes it stale in IsCurrent.
    /// </summary>
    public int Select(int? id)
    {
        _selectedId = id;
        return ++_revision;
    }

    public bool IsCurrent(int revision, int id)
        => _revision == revision && _selectedId == id;
}
