/*
 * Lets the user reorder the parties in one area, route or city, depending on the scope passed to
 * the constructor. A single master context opened in the constructor serves both the combo query
 * and PartySequenceService, and DisposeContext disposes it once, either when RootGrid unloads or
 * when the window closes. Choosing a combo entry reloads the rows from the service. Moving a row
 * with the buttons or the Up/Down keys calls Move, then refills the rows from its result and
 * re-selects the moved party. The window may sit inside an MDIChildWindow, and closing shuts
 * whichever container holds it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class PartySequenceWindow : Window
{
    private readonly PartySequenceScope _scope;
    private readonly ObservableCollection<PartySequenceRow> _rows = new();
    private readonly MasterDbContext _context;
    private readonly PartySequenceService _sequenceService;
    /// <summary>
    /// Remembers the party last moved so a later reload, for example after changing the combo,
    /// re-selects it when it is in the new list.
    /// </summary>
    private int? _selectedPartyId;
    /// <summary>
    /// Guards against a second Dispose, since both the Unloaded handler and OnClosed call
    /// DisposeContext.
    /// </summary>
    private bool _disposed;

    public PartySequenceWindow(PartySequenceScope scope)
    {
        InitializeComponent();
        _scope = scope;

        var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _context = databaseManager.GetMasterContext();
        _sequenceService = new PartySequenceService(_context);

        // Any scope other than Area or Route, City included, gets the City labels here and in
        // ScopeLabel below.
        HeaderText.Text = scope switch
        {
            PartySequenceScope.Area => "Area Party Sequence",
            PartySequenceScope.Route => "Route Party Sequence",
            _ => "City Party Sequence"
        };
        ScopeLabel.Text = scope switch
        {
            PartySequenceScope.Area => "Area:",
            PartySequenceScope.Route => "Route:",
            _ => "City:"
        };
        Title = HeaderText.Text;
        PartiesGrid.ItemsSource = _rows;
        // This handler and Window_Loaded both try to fill the combo. The null check means
        // whichever fires first does the load and the other does nothing.
        RootGrid.Loaded += delegate { if (ScopeCombo.ItemsSource == null) LoadScopeCombo(); };
        RootGrid.Unloaded += delegate { DisposeContext(); };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (ScopeCombo.ItemsSource == null)
        {
            LoadScopeCombo();
        }
    }

    private void LoadScopeCombo()
    {
        try
        {
            if (_scope == PartySequenceScope.Area)
            {
                ScopeCombo.ItemsSource = _context.Areas.AsNoTracking()
                    .Where(area => area.IsActive)
                    .OrderBy(area => area.Name)
                    .ToList();
            }
            else if (_scope == PartySequenceScope.Route)
            {
                // The Route scope is backed by the Roots set and its Root entities.
                ScopeCombo.ItemsSource = _context.Roots.AsNoTracking()
                    .Where(root => root.IsActive)
                    .OrderBy(root => root.Name)
                    .ToList();
            }
            else
            {
                ScopeCombo.ItemsSource = _context.Cities.AsNoTracking()
                    .Where(city => city.IsActive)
                    .OrderBy(city => city.Name)
                    .ToList();
            }

            if (ScopeCombo.Items.Count > 0)
            {
                // Setting the index raises SelectionChanged, which loads the grid for the first
                // entry. An empty list leaves the grid empty.
                ScopeCombo.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading list: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses SelectedValue when it is an int. Otherwise it takes Id from the selected item, but only
    /// when the item's type matches the scope. It returns null when nothing is selected or the
    /// types do not match, and callers then do nothing.
    /// </summary>
    private int? ResolveScopeId()
    {
        var selectedValue = ScopeCombo.SelectedValue;
        if (selectedValue is int selectedId)
        {
            return selectedId;
        }

        if (_scope == PartySequenceScope.Area && ScopeCombo.SelectedItem is Area area)
        {
            return area.Id;
        }

        if (_scope == PartySequenceScope.Route && ScopeCombo.SelectedItem is Root route)
        {
            return route.Id;
        }

        if (_scope == PartySequenceScope.City && ScopeCombo.SelectedItem is City city)
        {
            return city.Id;
        }

        return null;
    }

    private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ReloadGrid();
    }

    private void ReloadGrid()
    {
        // Cleared before the scope check so that with no scope, or on a load error, the grid shows
        // no stale parties.
        _rows.Clear();
        StatusText.Text = string.Empty;

        var scopeId = ResolveScopeId();
        if (!scopeId.HasValue)
        {
            return;
        }

        try
        {
            foreach (var row in _sequenceService.Load(_scope, scopeId.Value))
            {
                _rows.Add(row);
            }

            // When the remembered party is not in this list, nothing is selected. The first row is
            // picked only when no party has been moved yet.
            if (_selectedPartyId.HasValue)
            {
                var selected = _rows.FirstOrDefault(row => row.PartyId == _selectedPartyId.Value);
                if (selected != null)
                {
                    PartiesGrid.SelectedItem = selected;
                    PartiesGrid.ScrollIntoView(selected);
                }
            }
            else if (_rows.Count > 0)
            {
                PartiesGrid.SelectedIndex = 0;
            }

            StatusText.Text = $"{_rows.Count} party(ies)";
            StatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading parties: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        MoveSelected(moveDown: false);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        MoveSelected(moveDown: true);
    }

    private void MoveSelected(bool moveDown)
    {
        if (PartiesGrid.SelectedItem is not PartySequenceRow row)
        {
            MessageBox.Show("Select a party row first.", "Party Sequence", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var scopeId = ResolveScopeId();
        if (!scopeId.HasValue)
        {
            return;
        }

        try
        {
            // Recorded before Move runs, so the party stays remembered for reloads even if the
            // move throws.
            _selectedPartyId = row.PartyId;
            // Move returns the full reordered list for the scope. The rows are rebuilt from it
            // rather than swapped in place.
            var updated = _sequenceService.Move(_scope, scopeId.Value, row.PartyId, moveDown);
            _rows.Clear();
            foreach (var item in updated)
            {
                _rows.Add(item);
            }

            var selected = _rows.FirstOrDefault(item => item.PartyId == row.PartyId);
            if (selected != null)
            {
                PartiesGrid.SelectedItem = selected;
                PartiesGrid.ScrollIntoView(selected);
            }

            StatusText.Text = "Saved";
            StatusText.Foreground = System.Windows.Media.Brushes.ForestGreen;
        }
        catch (Exception ex)
        {
            // Shows the inner exception's message when there is one, otherwise the exception's
            // own.
            MessageBox.Show("Error saving sequence: " + (ex.InnerException?.Message ?? ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Up and Down reorder the selected party instead of moving the grid's cursor. Marking the key
    /// handled stops the grid's own navigation.
    /// </summary>
    private void PartiesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Up)
        {
            MoveSelected(moveDown: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            MoveSelected(moveDown: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Escape closes through the same path as the Close button.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseHostedOrWindow();
            e.Handled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseHostedOrWindow();
    }

    /// <summary>
    /// Walks up from RootGrid through logical parents, falling back to visual parents when there is
    /// no logical one. It closes the first MDIChildWindow it finds, and closes this Window only
    /// when no such host exists.
    /// </summary>
    private void CloseHostedOrWindow()
    {
        DependencyObject? current = RootGrid;
        while (current is not null)
        {
            if (current is MDIChildWindow hostedChild)
            {
                hostedChild.Close();
                return;
            }

            current = LogicalTreeHelper.GetParent(current) ?? System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        Close();
    }

    private void DisposeContext()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _context.Dispose();
    }

    /// <summary>
    /// Disposes the context here too, for the case where the window closes without RootGrid's
    /// Unloaded having run.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        DisposeContext();
        base.OnClosed(e);
    }
}
