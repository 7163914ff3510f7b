/*
 * Sets which toolbar buttons a screen shows, and their labels and shortcuts, from a per-screen
 * JSON file, falling back to built-in defaults. Load finds the file from the storage key and
 * returns either the parsed config or a default set. Apply then walks the configured buttons and
 * looks each id up in a fixed table of toolbar setters. It pushes visibility, label and shortcut
 * onto the ToolbarControl.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    /// <summary>
    /// Describes one JSON entry. If Visible is missing it keeps the initializer's true, and a blank
    /// Label or Shortcut falls back to the table defaults in Apply.
    /// </summary>
    public sealed class MasterToolbarButtonConfig
    {
        public string Id { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public string? Label { get; set; }
        public string? Shortcut { get; set; }
    }

    public sealed class MasterToolbarConfig
    {
        public List<MasterToolbarButtonConfig> Buttons { get; set; } = new();
    }

    public static class MasterToolbarConfigService
    {
        /// <summary>
        /// Keyed by button id with case ignored, so "new" and "New" match. Each entry holds the
        /// fallback label, the fallback shortcut (null for View and Export) and the delegate that
        /// sets the matching Show* property on the toolbar.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (string Label, string? Shortcut, System.Action<ToolbarControl, bool> Apply)> ButtonMap = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["New"] = ("New", "F2", (t, v) => t.ShowNew = v),
            ["Edit"] = ("Edit", "F3", (t, v) => t.ShowEdit = v),
            ["Save"] = ("Save", "F10", (t, v) => t.ShowSave = v),
            ["Delete"] = ("Delete", "Ctrl+Del", (t, v) => t.ShowDelete = v),
            ["Print"] = ("Print", "Ctrl+P", (t, v) => t.ShowPrint = v),
            ["Preview"] = ("Preview", "Ctrl+Shift+P", (t, v) => t.ShowPreview = v),
            ["View"] = ("View", null, (t, v) => t.ShowView = v),
            ["Export"] = ("Export", null, (t, v) => t.ShowExport = v),
            ["Refresh"] = ("Refresh", "F5", (t, v) => t.ShowRefresh = v),
            ["Help"] = ("Help", "F1", (t, v) => t.ShowHelp = v),
            ["Close"] = ("Close", "Esc", (t, v) => t.ShowClose = v)
        };

        /// <summary>
        /// Master-screen default: nine entries with no Preview or Help, and Save, Print, View and
        /// Export hidden. A new object is built on every call, so changing one result does not
        /// affect later defaults.
        /// </summary>
        public static MasterToolbarConfig GetDefaultMasterConfig() => new()
        {
            Buttons =
            {
                new MasterToolbarButtonConfig { Id = "New", Visible = true, Label = "New", Shortcut = "F2" },
                new MasterToolbarButtonConfig { Id = "Edit", Visible = true, Label = "Edit", Shortcut = "F3" },
                new MasterToolbarButtonConfig { Id = "Save", Visible = false },
                new MasterToolbarButtonConfig { Id = "Delete", Visible = true, Label = "Delete", Shortcut = "Ctrl+Del" },
                new MasterToolbarButtonConfig { Id = "Print", Visible = false },
                new MasterToolbarButtonConfig { Id = "View", Visible = false },
                new MasterToolbarButtonConfig { Id = "Export", Visible = false },
                new MasterToolbarButtonConfig { Id = "Refresh", Visible = true, Label = "Refresh", Shortcut = "F5" },
                new MasterToolbarButtonConfig { Id = "Close", Visible = true, Label = "Close", Shortcut = "Esc" }
            }
        };

        /// <summary>
        /// Differs from the master default by showing Print and Export and by adding a visible
        /// Preview; Help is still absent.
        /// </summary>
        public static MasterToolbarConfig GetDefaultTransactionListConfig() => new()
        {
            Buttons =
            {
                new MasterToolbarButtonConfig { Id = "New", Visible = true, Label = "New", Shortcut = "F2" },
                new MasterToolbarButtonConfig { Id = "Edit", Visible = true, Label = "Edit", Shortcut = "F3" },
                new MasterToolbarButtonConfig { Id = "Save", Visible = false },
                new MasterToolbarButtonConfig { Id = "Delete", Visible = true, Label = "Delete", Shortcut = "Ctrl+Del" },
                new MasterToolbarButtonConfig { Id = "Print", Visible = true, Label = "Print", Shortcut = "Ctrl+P" },
                new MasterToolbarButtonConfig { Id = "Preview", Visible = true, Label = "Preview", Shortcut = "Ctrl+Shift+P" },
                new MasterToolbarButtonConfig { Id = "View", Visible = false },
                new MasterToolbarButtonConfig { Id = "Export", Visible = true, Label = "Export" },
                new MasterToolbarButtonConfig { Id = "Refresh", Visible = true, Label = "Refresh", Shortcut = "F5" },
                new MasterToolbarButtonConfig { Id = "Close", Visible = true, Label = "Close", Shortcut = "Esc" }
            }
        };

        /// <summary>
        /// The file name is the storage key plus "_Toolbar.json" in the application config folder.
        /// A missing file, a JSON literal null, or any read or parse exception all return the
        /// default for the requested kind.
        /// </summary>
        public static MasterToolbarConfig Load(string storageKey, bool transactionList = false)
        {
            var file = AppPaths.GetApplicationConfigFile($"{storageKey}_Toolbar.json");
            if (!File.Exists(file))
            {
                return transactionList ? GetDefaultTransactionListConfig() : GetDefaultMasterConfig();
            }

            try
            {
                return JsonSerializer.Deserialize<MasterToolbarConfig>(File.ReadAllText(file))
                       ?? (transactionList ? GetDefaultTransactionListConfig() : GetDefaultMasterConfig());
            }
            catch
            {
                return transactionList ? GetDefaultTransactionListConfig() : GetDefaultMasterConfig();
            }
        }

        public static void Apply(ToolbarControl toolbar, string storageKey, bool transactionList = false)
        {
            var config = Load(storageKey, transactionList);
            // Only buttons listed in the config are touched; a button left out keeps whatever
            // visibility the toolbar already had.
            foreach (var button in config.Buttons)
            {
                // Ids that are not in the table are skipped instead of raising an error.
                if (!ButtonMap.TryGetValue(button.Id, out var definition))
                {
                    continue;
                }

                definition.Apply(toolbar, button.Visible);
                // Presentation is set even for hidden buttons. For example, an entry { Id =
                // "Save", Visible = false } still gets the label "Save" and the shortcut "F10"
                // from the table.
                toolbar.SetButtonPresentation(button.Id, string.IsNullOrWhiteSpace(button.Label) ? definition.Label : button.Label, string.IsNullOrWhiteSpace(button.Shortcut) ? definition.Shortcut : button.Shortcut);
            }
        }
    }
}
