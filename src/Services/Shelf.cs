/*
 * Keeps a persisted shelf of file and folder paths, each shown with a 96-pixel shell thumbnail.
 * ShelfStore loads the path list from shelf.json at construction, skipping entries no longer on
 * disk, and rewrites the whole list after each Add, Remove or Clear. Only paths are stored; name,
 * folder flag and size are worked out from the disk each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace BlendIsland.Services;

/// <summary>One shelved file/folder (a path to the real thing), with a shell thumbnail.</summary>
public sealed class ShelfItem
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Trailing backslashes are trimmed first, since GetFileName of a path ending in one gives an
    /// empty name.
    /// </summary>
    [JsonIgnore] public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\'));
    [JsonIgnore] public ImageSource Thumb { get; set; }
    [JsonIgnore] public bool IsFolder => Directory.Exists(Path);
    [JsonIgnore] public string SizeText => IsFolder ? "Folder" : SafeSize();
    /// <summary>
    /// Any error reading the file length, such as a missing file, gives an empty size instead of an
    /// exception.
    /// </summary>
    string SafeSize() { try { return DownloadWatcher.FormatSize(new FileInfo(Path).Length); } catch { return ""; } }
}

/// <summary>Holding shelf of files, persisted to shelf.json in the settings folder.</summary>
public sealed class ShelfStore
{
    static readonly string FilePath = System.IO.Path.Combine(AppSettings.Folder, "shelf.json");

    public ObservableCollection<ShelfItem> Items { get; } = new();

    public ShelfStore(bool startEmpty)
    {
        // Starting empty writes an empty list at once, so the earlier shelf is overwritten and not
        // reloaded next time.
        if (startEmpty) { Save(); return; }
        try
        {
            if (File.Exists(FilePath))
                foreach (var p in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new())
                    if (File.Exists(p) || Directory.Exists(p)) Items.Add(Make(p));
        }
        // The unreadable file is kept as .bad because the next save overwrites shelf.json.
        catch { try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
    }

    static ShelfItem Make(string p) => new() { Path = p, Thumb = Native.Thumbnail(p, 96) };

    public void Add(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            if (!Items.Any(i => string.Equals(i.Path, p, StringComparison.OrdinalIgnoreCase)))
                Items.Add(Make(p));
        Save();
    }

    public void Remove(ShelfItem i) { Items.Remove(i); Save(); }
    public void Clear() { Items.Clear(); Save(); }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            // Write errors are ignored, leaving the in-memory shelf and the file out of step until
            // a later save succeeds.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Items.Select(i => i.Path).ToList()));
        }
        catch { }
    }
}
