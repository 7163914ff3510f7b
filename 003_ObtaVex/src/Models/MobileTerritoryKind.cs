namespace ObtaVex.Models;

/// <summary>
/// Master a mobile user's territory row points at: LocalTerritoryId is a party, area, route
/// (Roots) or city id.
/// </summary>
public enum MobileTerritoryKind
{
    Party = 0,
    Area = 1,
    Route = 2,
    City = 3
}
