namespace ObtaVex.Services;

/// <summary>
/// Which join table backs the Party List / Reorder sequence-code.
/// </summary>
public enum PartySequenceScope
{
    Area,
    Route,
    City
}
