namespace ObtaVex.Models;

/// <summary>
/// Assigns a local mobile user to a territory.
/// </summary>
public sealed class MobileUserTerritory
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public MobileTerritoryKind TerritoryType { get; set; }
    /// <summary>
    /// Which table LocalTerritoryId refers to depends on TerritoryType.
    /// </summary>
    public int LocalTerritoryId { get; set; }

    /// <summary>
    /// null! marks that EF is expected to load this navigation; it is null until then.
    /// </summary>
    public AppUser User { get; set; } = null!;
}
