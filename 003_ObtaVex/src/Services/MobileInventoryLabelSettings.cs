/*
 * Forwards every member to InventoryLabelSettings, so both classes read and write the same
 * settings keys and values. The constants are const copies fixed at compile time, and this class
 * exposes no print, column or formatting helpers.
 */
namespace ObtaVex.Services;

/// <summary>Legacy alias — use <see cref="InventoryLabelSettings"/>.</summary>
public static class MobileInventoryLabelSettings
{
    public const string BatchLabelKey = InventoryLabelSettings.BatchLabelKey;
    public const string ShowExpiryKey = InventoryLabelSettings.ShowExpiryKey;
    public const string DefaultBatchLabel = InventoryLabelSettings.DefaultBatchLabel;
    public const string LotNoLabel = InventoryLabelSettings.LotNoLabel;

    public static string BatchLabel => InventoryLabelSettings.BatchLabel;
    public static bool ShowBatch => InventoryLabelSettings.ShowBatch;
    public static bool ShowExpiry => InventoryLabelSettings.ShowExpiry;
    public static bool ShowMrp => InventoryLabelSettings.ShowMrp;

    /// <summary>
    /// Forces batch and MRP to shown, like the two-argument InventoryLabelSettings.Save.
    /// </summary>
    public static void Save(string? batchLabel, bool showExpiry) =>
        InventoryLabelSettings.Save(batchLabel, showExpiry);

    public static void Save(string? batchLabel, bool showBatch, bool showExpiry, bool showMrp) =>
        InventoryLabelSettings.Save(batchLabel, showBatch, showExpiry, showMrp);
}
