namespace ObtaVex.Models;

/// <summary>
/// Credit control on billing a party: Warn asks before saving, Block refuses, Ignore skips the
/// check; None runs it without stopping the save. Stored as an integer, 0 by default.
/// </summary>
public enum OutstandingControl
{
    None = 0,
    Warn = 1,
    Block = 2,
    Ignore = 3
}
