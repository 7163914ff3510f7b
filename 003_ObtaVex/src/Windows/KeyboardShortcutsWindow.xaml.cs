/*
 * Shows a fixed help table pairing actions with their key combinations. The constructor builds the
 * list of ShortcutItem pairs and binds it to ShortcutsGrid. ShortcutItem only carries the two
 * strings for one row. Nothing here registers or handles any keys; it is display text only.
 */
using System.Collections.Generic;
using System.Windows;

namespace ObtaVex.Windows
{
    public partial class KeyboardShortcutsWindow : Window
    {
        public KeyboardShortcutsWindow()
        {
            InitializeComponent();
            
            // List order is the row order shown in the grid, and the text here is what users read.
            // Editing an entry changes only the help text, not any key behaviour.
            var shortcuts = new List<ShortcutItem>
            {
                new ShortcutItem("Open a numbered menu", "Type the number in Go, then Enter. Add N for a new bill"),
                new ShortcutItem("Menu Search", "Ctrl+K"),
                new ShortcutItem("Help / Keyboard Shortcuts", "F1"),
                new ShortcutItem("New Window", "Ctrl+N"),
                new ShortcutItem("Settings", "Ctrl+S"),
                new ShortcutItem("Product Master", "Ctrl+1"),
                new ShortcutItem("Party Master", "Ctrl+2"),
                new ShortcutItem("Company Master", "Ctrl+3"),
                new ShortcutItem("HSN Master", "Ctrl+4"),
                new ShortcutItem("Tax Master", "Ctrl+5"),
                new ShortcutItem("Sales Invoice", "Ctrl+S"),
                new ShortcutItem("Purchase Invoice", "Ctrl+P"),
                new ShortcutItem("Stock Entry", "Ctrl+E"),
                new ShortcutItem("Stock Transfer", "Ctrl+T"),
                new ShortcutItem("Sales Report", "Ctrl+R"),
                new ShortcutItem("Purchase Report", "Ctrl+Shift+R"),
                new ShortcutItem("Stock Report", "Ctrl+Shift+S"),
                new ShortcutItem("GST Reports", "Ctrl+G"),
                new ShortcutItem("Theme Settings", "Ctrl+T"),
                new ShortcutItem("Font Settings", "Ctrl+F"),
                new ShortcutItem("Color Settings", "Ctrl+M"),
                new ShortcutItem("Cascade Windows", "Ctrl+Shift+C"),
                new ShortcutItem("Tile Horizontally", "Ctrl+Shift+H"),
                new ShortcutItem("Tile Vertically", "Ctrl+Shift+V"),
                new ShortcutItem("Close All Windows", "Ctrl+Shift+W"),
                new ShortcutItem("Exit Application", "Alt+F4")
            };
            
            // Set after InitializeComponent, which creates ShortcutsGrid. A plain List gives no
            // change notification, so the rows are fixed once assigned.
            ShortcutsGrid.ItemsSource = shortcuts;
        }
    }

    /// <summary>
    /// Data holder for one grid row: the action's name and its key text.
    /// </summary>
    public class ShortcutItem
    {
        public string Action { get; set; }
        public string Shortcut { get; set; }

        /// <summary>
        /// Both values are stored as given, with no checks.
        /// </summary>
        public ShortcutItem(string action, string shortcut)
        {
            Action = action;
            Shortcut = shortcut;
        }
    }
}
