/*
 * Dialog built entirely in code that lists products with two discount percentages and asks, row by
 * row, where each discount should be saved. The combo column writes each pick into that row's
 * Choice property. The caller reads Rows after ShowDialog, and the choices count only when
 * DialogResult is true. Layout is a DockPanel with the hint on top, the buttons at the bottom and
 * the grid filling the rest.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Pairs an enum value with its display text; the combo shows Label and writes Value back
    /// through SelectedValuePath.
    /// </summary>
    public sealed class ChoiceItem
    {
        public ChoiceItem(PartyDiscountSaveChoice value, string label) { Value = value; Label = label; }
        public PartyDiscountSaveChoice Value { get; }
        public string Label { get; }
    }

    public sealed class PartyDiscountChoiceRow
    {
        public int ProductId { get; init; }
        public string ProductName { get; init; } = string.Empty;
        public decimal Disc1 { get; init; }
        public decimal Disc2 { get; init; }
        /// <summary>
        /// The only settable row property, written by the "Save as" column binding.
        /// </summary>
        public PartyDiscountSaveChoice Choice { get; set; }
    }

    public sealed class PartyDiscountChoiceWindow : Window
    {
        /// <summary>
        /// Holds the same row objects the caller passed in, so choices written here are also
        /// visible through the caller's own references.
        /// </summary>
        private readonly ObservableCollection<PartyDiscountChoiceRow> _rows;

        public IReadOnlyList<PartyDiscountChoiceRow> Rows => _rows;

        public PartyDiscountChoiceWindow(IReadOnlyList<PartyDiscountChoiceRow> rows)
        {
            Title = "Sale discount";
            Width = 720;
            Height = 420;
            MinWidth = 560;
            MinHeight = 280;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = false;
            _rows = new ObservableCollection<PartyDiscountChoiceRow>(rows);

            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                ItemsSource = _rows,
                Margin = new Thickness(12, 12, 12, 0)
            };
            grid.Columns.Add(new DataGridTextColumn { Header = "Product", Binding = new Binding(nameof(PartyDiscountChoiceRow.ProductName)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Disc 1%", Binding = new Binding(nameof(PartyDiscountChoiceRow.Disc1)) { StringFormat = "N2" }, IsReadOnly = true, Width = 80 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Disc 2%", Binding = new Binding(nameof(PartyDiscountChoiceRow.Disc2)) { StringFormat = "N2" }, IsReadOnly = true, Width = 80 });
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Save as",
                Width = 160,
                ItemsSource = new[]
                {
                    new ChoiceItem(PartyDiscountSaveChoice.DontStore, "Don't store"),
                    new ChoiceItem(PartyDiscountSaveChoice.Party, "Party"),
                    new ChoiceItem(PartyDiscountSaveChoice.PartyItem, "Party + item"),
                    new ChoiceItem(PartyDiscountSaveChoice.Item, "Item")
                },
                DisplayMemberPath = nameof(ChoiceItem.Label),
                SelectedValuePath = nameof(ChoiceItem.Value),
                SelectedValueBinding = new Binding(nameof(PartyDiscountChoiceRow.Choice)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
            });

            var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0) };
            // Pending cell and row edits are committed first, so a combo still in edit mode saves
            // its value before DialogResult closes the window.
            ok.Click += (_, _) => { grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); DialogResult = true; };
            // As both default and cancel button, it is triggered by Enter as well as Esc, and both
            // close the dialog without a true result.
            var cancel = new Button { Content = "Don't store", Width = 110, IsDefault = true, IsCancel = true };
            // Focus is deferred through the dispatcher so it is set after the window finishes
            // loading and is not taken by another element.
            Loaded += (_, _) => Dispatcher.BeginInvoke(() => cancel.Focus());
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(12) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var hint = new TextBlock
            {
                Margin = new Thickness(12, 8, 12, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = "Don't store keeps the discount on this bill. Party replaces the party master discount. Party + item is saved for this party and product. Item replaces the item master discount for every party."
            };
            var panel = new DockPanel();
            DockPanel.SetDock(hint, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(hint);
            panel.Children.Add(buttons);
            // Added last so the DockPanel gives it the remaining space between the hint and the
            // buttons.
            panel.Children.Add(grid);
            Content = panel;
        }
    }
}
