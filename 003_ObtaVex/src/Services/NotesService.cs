/*
 * Keeps user notes in memory and persists the whole list as indented JSON in Config/notes.json
 * under the application's base directory. The constructor loads the file once, and every add,
 * update or delete changes the list and then rewrites the full file. One lock object guards the
 * list and the id counter. Because C# locks are re-entrant, the public methods can call SaveToFile
 * while already holding it. Ids come from a counter seeded with the highest loaded id plus one.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models;

namespace ObtaVex.Services;

public class NotesService
{
    private readonly string _filePath;
    private readonly object _lock = new();
    private List<UserNote> _notes = new();
    private int _nextId = 1;

    public NotesService()
    {
        var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        Directory.CreateDirectory(configDir);
        _filePath = Path.Combine(configDir, "notes.json");
        LoadFromFile();
    }

    private void LoadFromFile()
    {
        lock (_lock)
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var json = File.ReadAllText(_filePath);
                    _notes = JsonSerializer.Deserialize<List<UserNote>>(json) ?? new List<UserNote>();
                    // After a reload, ids continue from the highest surviving note, so deleting
                    // the newest note can reuse its id: with notes 1, 2 and 3 and note 3 deleted,
                    // the next id after a restart is 3.
                    _nextId = _notes.Count > 0 ? _notes.Max(n => n.Id) + 1 : 1;
                }
                catch
                {
                    // An unreadable or malformed file starts an empty list; a copy of that file is
                    // kept before the next save overwrites it.
                    _notes = new List<UserNote>();
                    try
                    {
                        // The backup name carries a timestamp to the second. A failed copy is
                        // ignored and loading continues with the empty list, leaving _nextId at 1.
                        File.Copy(_filePath, $"{_filePath}.{DateTime.Now:yyyyMMddHHmmss}.bak", true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    private void SaveToFile()
    {
        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(_notes, new JsonSerializerOptions { WriteIndented = true });
                // A write failure is swallowed, so the in-memory change stays while the file keeps
                // its previous content.
                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
            }
        }
    }

    public Task<List<UserNote>> GetNotesAsync()
    {
        lock (_lock)
        {
            // Returns a new list sorted by most recently modified first, but the UserNote objects
            // in it are the same instances the service edits.
            return Task.FromResult(_notes.OrderByDescending(n => n.ModifiedDate).ToList());
        }
    }

    public UserNote AddNote(string title, string content)
    {
        lock (_lock)
        {
            var note = new UserNote
            {
                Id = _nextId++,
                Title = title,
                Content = content ?? "",
                CreatedDate = DateTime.Now,
                ModifiedDate = DateTime.Now
            };
            _notes.Add(note);
            SaveToFile();
            return note;
        }
    }

    public void UpdateNote(int id, string title, string content)
    {
        lock (_lock)
        {
            var note = _notes.FirstOrDefault(n => n.Id == id);
            if (note != null)
            {
                note.Title = title;
                note.Content = content ?? "";
                note.ModifiedDate = DateTime.Now;
                SaveToFile();
            }
        }
    }

    public void DeleteNote(int id)
    {
        lock (_lock)
        {
            var note = _notes.FirstOrDefault(n => n.Id == id);
            if (note != null)
            {
                _notes.Remove(note);
                SaveToFile();
            }
        }
    }
}
