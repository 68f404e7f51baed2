using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlendIsland.Services;

/// <summary>A daily to-do, optionally with a start/end time.</summary>
public sealed class TodoItem : INotifyPropertyChanged
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    public DateTime? DoneAt { get; set; }
    /// <summary>Whether the start reminder already fired (so it doesn't repeat).</summary>
    public bool StartNotified { get; set; }
    public bool EndNotified { get; set; }
    public DateTime? SnoozeUntil { get; set; }

    private bool _done;
    public bool Done
    {
        get => _done;
        set
        {
            if (_done == value) return;
            _done = value;
            // Setting true keeps any DoneAt already present, so a loaded completion time survives;
            // setting false clears it.
            DoneAt = value ? (DoneAt ?? DateTime.Now) : null;
            // Done is the only property that raises this event, so it is the only change that
            // saves on its own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Done)));
        }
    }

    /// <summary>
    /// For example, with start 08:00 and end 09:30 this gives "08:00 – 09:30"; with only an end of
    /// 17:00 it gives "until 17:00".
    /// </summary>
    [JsonIgnore]
    public string TimeText => Start is { } s && End is { } e ? $"{s:HH:mm} – {e:HH:mm}"
                            : Start is { } s2 ? s2.ToString("HH:mm")
                            : End is { } e2 ? "until " + e2.ToString("HH:mm")
                            : "";

    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>Plans/tasks persisted to todo.json in the settings folder.</summary>
public sealed class TodoStore
{
    static readonly string FilePath = Path.Combine(AppSettings.Folder, "todo.json");

    public event Action Changed;
    public ObservableCollection<TodoItem> Items { get; } = new();

    public TodoStore()
    {
        try
        {
            if (File.Exists(FilePath))
                foreach (var it in JsonSerializer.Deserialize<List<TodoItem>>(File.ReadAllText(FilePath)) ?? new())
                {
                    // An item done yesterday is skipped, while one done today stays; done items
                    // with no DoneAt are kept.
                    if (it.Done && it.DoneAt is { } d && d.Date < DateTime.Today) continue;
                    // Passing save false avoids rewriting the file once for each item while it is
                    // still being read.
                    Add(it, save: false);
                }
        }
        // The unreadable file is kept as .bad because the next save overwrites todo.json.
        catch { try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
    }

    public int DoneCount => Items.Count(i => i.Done);

    public void Add(TodoItem t, bool save = true)
    {
        // The handler saves on any PropertyChanged from the item and is never detached in Remove.
        t.PropertyChanged += (_, _) => Save();
        Items.Add(t);
        if (save) Save();
    }

    public void Remove(TodoItem t) { Items.Remove(t); Save(); }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Items.ToList()));
        }
        catch { }
        Changed?.Invoke();
    }
}
