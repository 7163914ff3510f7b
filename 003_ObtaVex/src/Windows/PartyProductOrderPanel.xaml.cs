/*
 * Shows a party's name and the products sold to it earlier, and raises ProductPickRequested with
 * the row the user clicks. The host pushes its data in through SetPartyDisplay, SetRows and
 * SetStatus, and SetRows replaces the bound collection and writes a count into the status line.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class PartyProductOrderPanel : UserControl
{
    private readonly ObservableCollection<PartySalesProductSummaryLine> _rows = new();

    public PartyProductOrderPanel()
    {
        InitializeComponent();
        ProductsList.ItemsSource = _rows;
    }

    public event EventHandler<PartySalesProductSummaryLine>? ProductPickRequested;

    public void SetPartyDisplay(string? partyName)
    {
        PartyNameText.Text = string.IsNullOrWhiteSpace(partyName) ? "Select a party" : partyName.Trim();
    }

    public void SetRows(System.Collections.Generic.IEnumerable<PartySalesProductSummaryLine> rows)
    {
        _rows.Clear();
        foreach (var r in rows)
            _rows.Add(r);

        // SetRows keeps the order it is given; the "highest qty first" text relies on the caller
        // passing rows already in that order.
        StatusText.Text = _rows.Count == 0
            ? "No prior sales for this party."
            : $"{_rows.Count} item(s) — highest qty first.";
    }

    public void SetStatus(string message) => StatusText.Text = message;

    public void ApplyPanelWidth(double width)
    {
        // A width of zero or less is ignored and the current width stays.
        if (width > 0)
            Width = width;
    }

    private void ProductsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject d) return;
        // Walks up from the clicked element so a click on text inside a row still finds its item;
        // a click outside any row ends here.
        var item = FindParent<ListViewItem>(d);
        if (item?.DataContext is not PartySalesProductSummaryLine row) return;
        ProductsList.SelectedItem = row;
        ProductPickRequested?.Invoke(this, row);
        // Marks the click handled so the list does not process it further.
        e.Handled = true;
    }

    /// <summary>
    /// Returns the element itself when it already matches, otherwise the nearest matching ancestor,
    /// or null once the root is passed.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T t) return t;
            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
