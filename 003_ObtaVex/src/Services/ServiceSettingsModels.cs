/*
 * Plain property bag with no logic or defaults. A new instance has DisplayMode at the enum's zero
 * value, both flags false and every number 0.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Per-screen layout of the entry history panel.
/// </summary>
public class TransactionEntryHistoryUserSettings
{
    public TransactionEntryHistoryDisplayMode DisplayMode { get; set; }
    public bool Expanded { get; set; }
    public int ItemHistoryYears { get; set; }
    public int PanelHeight { get; set; }
    public int PanelWidth { get; set; }
    public bool PartyOrderPanelAutoOn { get; set; }
    public int PartyOrderPanelWidth { get; set; }
}
