/*
 * Lists the user's notes newest-modified first and edits one current note at a time in the title
 * and content boxes. A dirty flag, set by any text change in either box, triggers a Yes/No/Cancel
 * prompt before switching notes or starting a new one. A cancelled or failed save puts the
 * previous selection back. Saving either adds the note through NotesService and selects it, or
 * updates the current note in place and moves it to the top. Search replaces the list's source
 * with a filtered copy instead of filtering a view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities;

public partial class NotesView : UserControl
{
    /// <summary>
    /// All adds, moves and removes go to _notes, even while search has swapped the list's
    /// ItemsSource for a filtered copy.
    /// </summary>
    private ObservableCollection<UserNote> _notes = new();
    /// <summary>
    /// Resolved on Loaded; until then it is null and loading does nothing.
    /// </summary>
    private NotesService? _notesService;
    /// <summary>
    /// Null means the editor holds a new, unsaved note, so Save adds instead of updating.
    /// </summary>
    private UserNote? _currentNote;
    /// <summary>
    /// Set by any content or title edit and cleared after load, save, new or delete.
    /// </summary>
    private bool _isDirty = false;

    public NotesView()
    {
        InitializeComponent();
        // Title edits share the content handler, so an edit in either box marks the note dirty.
        NoteTitleTextBox.TextChanged += NoteContentTextBox_TextChanged;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        _notesService = App.Services.GetRequiredService<NotesService>();
        // The task is not awaited; load errors are reported inside LoadNotesAsync.
        LoadNotesAsync();
    }

    private async System.Threading.Tasks.Task LoadNotesAsync()
    {
        if (_notesService == null) return;
        
        try
        {
            var notesList = await _notesService.GetNotesAsync();
            // The collection is refilled rather than replaced, so the same instance stays the
            // list's source across reloads.
            _notes.Clear();
            foreach (var note in notesList.OrderByDescending(n => n.ModifiedDate))
                _notes.Add(note);
            // The list is sorted once here; later saves keep newest-first order by inserting or
            // moving notes to index 0.
            NotesListBox.ItemsSource = _notes;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading notes: {ex.Message}", "Notes", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void NotesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NotesListBox.SelectedItem is UserNote note)
        {
            // Re-selecting the current note, including the selection resets below, returns here
            // without prompting again.
            if (ReferenceEquals(note, _currentNote)) return;

            if (_isDirty)
            {
                var result = MessageBox.Show("Save changes to current note?", "Notes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    SaveCurrentNote();
                    // SaveCurrentNote leaves _isDirty set when it rejects an empty title or
                    // throws, so the switch is undone.
                    if (_isDirty)
                    {
                        NotesListBox.SelectedItem = _currentNote;
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    // Cancel restores the previous selection. No skips both branches, and the
                    // edits are dropped when the chosen note loads.
                    NotesListBox.SelectedItem = _currentNote;
                    return;
                }
            }
            
            _currentNote = note;
            // A prompted save of a new note selects that note, so the chosen one is selected again.
            NotesListBox.SelectedItem = note;
            // Setting the title and content raises TextChanged and sets _isDirty, so it is cleared
            // below after both fields are filled.
            NoteTitleTextBox.Text = note.Title;
            NoteContentTextBox.Text = note.Content;
            MetaTextBlock.Text = $"Created: {note.CreatedDisplay}  |  Modified: {note.ModifiedDisplay}";
            _isDirty = false;
        }
    }

    private void NoteContentTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _isDirty = true;
    }

    private void NewNote_Click(object sender, RoutedEventArgs e)
    {
        if (_isDirty)
        {
            var result = MessageBox.Show("Save changes to current note?", "Notes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                SaveCurrentNote();
                // A still-dirty editor means the save did not happen, so the current text stays
                // instead of being cleared.
                if (_isDirty)
                    return;
            }
            else if (result == MessageBoxResult.Cancel)
                return;
        }
        
        // With no current note, the next save adds instead of updating.
        _currentNote = null;
        NoteTitleTextBox.Text = "";
        NoteContentTextBox.Text = "";
        MetaTextBlock.Text = "New note";
        // Clearing the boxes just raised TextChanged, so the flag is reset afterwards.
        _isDirty = false;
        NoteTitleTextBox.Focus();
    }

    private void SaveNote_Click(object sender, RoutedEventArgs e)
    {
        SaveCurrentNote();
    }

    private void SaveCurrentNote()
    {
        // Prompted saves from switching notes or from New also stop here on an empty title. The
        // switch or New is then undone, so those edits stay in the editor.
        if (string.IsNullOrWhiteSpace(NoteTitleTextBox.Text))
        {
            MessageBox.Show("Please enter a note title.", "Notes", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        try
        {
            if (_currentNote == null)
            {
                // AddNote returns the stored note, which is then placed at the top of the list.
                var newNote = _notesService?.AddNote(NoteTitleTextBox.Text, NoteContentTextBox.Text);
                if (newNote != null)
                {
                    // Inserting at 0 matches the newest-first order. SelectedItem is set before
                    // _currentNote and after _isDirty is cleared, so the selection handler sees a
                    // different note and loads it without prompting.
                    _notes.Insert(0, newNote);
                    _isDirty = false;
                    NotesListBox.SelectedItem = newNote;
                    _currentNote = newNote;
                }
            }
            else
            {
                // The in-memory note is changed to match what was sent to the service, and its
                // modified time is set locally to the current time.
                _notesService?.UpdateNote(_currentNote.Id, NoteTitleTextBox.Text, NoteContentTextBox.Text);
                _currentNote.Title = NoteTitleTextBox.Text;
                _currentNote.Content = NoteContentTextBox.Text;
                _currentNote.ModifiedDate = DateTime.Now;
                MetaTextBlock.Text = $"Created: {_currentNote.CreatedDisplay}  |  Modified: {_currentNote.ModifiedDisplay}";
                
                // Move to top
                var index = _notes.IndexOf(_currentNote);
                // While a filtered copy is shown, this move and the insert above change only
                // _notes and appear once the search is cleared.
                if (index >= 0) _notes.Move(index, 0);
            }
            // Reached only when nothing threw; after an exception the note stays dirty, so a
            // pending switch or New is cancelled.
            _isDirty = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error saving note: {ex.Message}", "Notes", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DeleteNote_Click(object sender, RoutedEventArgs e)
    {
        // Only a saved note can be deleted; an unsaved new note is ignored.
        if (_currentNote == null) return;
        
        var result = MessageBox.Show($"Delete note '{_currentNote.Title}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            try
            {
                _notesService?.DeleteNote(_currentNote.Id);
                // Removing the selected note clears the list selection, and the selection handler
                // ignores a null item.
                _notes.Remove(_currentNote);
                _currentNote = null;
                NoteTitleTextBox.Text = "";
                NoteContentTextBox.Text = "";
                MetaTextBlock.Text = "";
                _isDirty = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting note: {ex.Message}", "Notes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Lower-casing both sides gives a case-insensitive substring match on title or content, so
        // "Shop" matches a note titled "shopping list".
        var search = SearchTextBox.Text?.ToLower() ?? "";
        if (string.IsNullOrWhiteSpace(search))
        {
            NotesListBox.ItemsSource = _notes;
            return;
        }
        
        var filtered = _notes.Where(n =>
            n.Title.ToLower().Contains(search) ||
            n.Content.ToLower().Contains(search)
        ).ToList();
        // The filtered list is a snapshot: notes added, saved or deleted later are not shown in it
        // until the search text changes again.
        NotesListBox.ItemsSource = filtered;
    }
}
