/*
 * Maintenance screen for document numbering counters. On load it builds a DocumentNumberService
 * over the registered IDatabaseManager and fills CountersGrid with counter status rows. The user
 * can refresh, re-sync the selected counter or all counters from saved documents, or set a
 * counter's last number through a modal prompt built in code. Each change awaits the service and
 * then reloads, and every load first brings the active year's database schema up to date. Service
 * errors are shown in message boxes instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities;

public partial class DocumentCountersView : UserControl
{
    /// <summary>
    /// Created in UserControl_Loaded. While it is null, the handlers return early or show their
    /// select-a-row message.
    /// </summary>
    private DocumentNumberService? _documentNumberService;
    private List<DocumentCounterStatusDto> _items = new();

    public DocumentCountersView()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
        // A new service is created on every load instead of being resolved from the container.
        _documentNumberService = new DocumentNumberService(dbManager);
        _ = LoadAsync();
    }

    /// <summary>
    /// An async void handler is acceptable here because LoadAsync catches its own exceptions.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void SyncSelected_Click(object sender, RoutedEventArgs e)
    {
        // A missing service and a missing selection both lead to the same prompt.
        if (_documentNumberService is null ||
            CountersGrid.SelectedItem is not DocumentCounterStatusDto row)
        {
            MessageBox.Show("Select a row to sync.", "Document Counters", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The wait cursor is reset in finally, even when the sync or the reload throws.
            Mouse.OverrideCursor = Cursors.Wait;
            await _documentNumberService.SyncCounterFromDocumentsAsync(row.DocumentType, row.SeriesId);
            // Reloading before the success message means the grid already shows the synced values
            // when the message appears.
            await LoadAsync();
            MessageBox.Show($"Counter synced for {row.DocumentType} / {row.SeriesLabel}.", "Document Counters",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Sync Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async void SyncAll_Click(object sender, RoutedEventArgs e)
    {
        if (_documentNumberService is null)
            return;

        // Only a Yes answer starts the bulk sync.
        if (MessageBox.Show("Sync all counters from saved documents in the active financial year?",
                            "Document Counters",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await _documentNumberService.SyncAllCountersFromDocumentsAsync();
            await LoadAsync();
            MessageBox.Show("All counters synced.", "Document Counters", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Sync Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async void SetLastNumber_Click(object sender, RoutedEventArgs e)
    {
        if (_documentNumberService is null ||
            CountersGrid.SelectedItem is not DocumentCounterStatusDto row)
        {
            MessageBox.Show("Select a row first.", "Document Counters", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var input = PromptForNumber($"Set Last Number for {row.DocumentType} ({row.SeriesLabel})", row.LastNumber.ToString());
        if (input is null)
            return;

        // Rejects non-integers and negatives but accepts 0. For example, "125" is accepted, while
        // "-1" and "12a" show the warning.
        if (!int.TryParse(input, out var lastNumber) || lastNumber < 0)
        {
            MessageBox.Show("Enter a valid number (0 or greater).", "Document Counters",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The counter is identified by SeriesId alone, and the row's DocumentType is not
            // passed.
            await _documentNumberService.SetCounterLastNumberAsync(row.SeriesId, lastNumber);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadAsync()
    {
        if (_documentNumberService is null)
            return;

        try
        {
            // Opens a short-lived active-year context only to run the schema upgrade. It is
            // disposed before the counters are queried.
            using (var db = App.Services.GetRequiredService<IDatabaseManager>().GetActiveYearContext())
                ObtaVex.Services.TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);
            _items = await _documentNumberService.GetCounterStatusesAsync();
            // Setting the source to null first makes the grid re-read its rows, even if the same
            // list instance comes back.
            CountersGrid.ItemsSource = null;
            CountersGrid.ItemsSource = _items;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Load Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the raw text on OK, and null on Cancel, Esc or closing the window. Validation is
    /// left to the caller.
    /// </summary>
    private static string? PromptForNumber(string title, string defaultValue)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 320,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = Application.Current.MainWindow
        };

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = "Last number used (next will be +1):",
            Margin = new Thickness(0, 0, 0, 6)
        });

        var input = new TextBox { Text = defaultValue, Height = 24 };
        panel.Children.Add(input);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Captured by the OK handler, so it stays null unless OK is clicked.
        string? result = null;
        // IsDefault lets Enter trigger OK, and IsCancel on the other button lets Esc cancel.
        var ok = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (_, _) =>
        {
            result = input.Text;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            dialog.DialogResult = true;
        };

        var cancel = new Button { Content = "Cancel", Width = 70, IsCancel = true };
        cancel.Click += (_, _) => { dialog.DialogResult = false; };

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;

        // ShowDialog returns false or null when the dialog is cancelled or closed, so the text is
        // returned only after OK.
        return dialog.ShowDialog() == true ? result : null;
    }
}
