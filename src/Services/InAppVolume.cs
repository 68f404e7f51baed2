/*
 * Works out an in-app volume for the "blend" executable. It prefers the level reported over the
 * pipe bridge and otherwise scans the files of the app's Local Storage leveldb folder for a stored
 * volume value. SourceVolume wraps a MixerItem so its shown Volume is the session level times that
 * in-app level. It turns user changes back into a bridge message, simulated volume key presses or
 * a new session level. Its Refresh reads the in-app level again, but it waits for a while after a
 * user change so that an older stored value does not overwrite the new one.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace BlendIsland.Services;

/// <summary>In-app volume levels for apps that keep their own mix inside (Blend stores it in Local Storage).</summary>
public static class InAppVolume
{
    private static readonly string BlendStore = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "blend", "Local Storage", "leveldb");
    /// <summary>
    /// Matches "blend.volume", up to 12 non-digit characters, then 0 or 1 with up to six decimals;
    /// a following digit or dot rejects the match, so "0.35" yields 0.35 but "0.35.1" does not
    /// match.
    /// </summary>
    private static readonly Regex BlendKey = new(@"blend\.volume[^0-9]{0,12}?([01](?:\.\d{1,6})?)(?![\d.])", RegexOptions.Compiled);
    /// <summary>
    /// The stamp is derived from the files' write times and sizes, so unchanged files are not read
    /// again.
    /// </summary>
    private static (DateTime stamp, double? value) _cache;

    public static double? Read(string exeName)
    {
        if (!exeName.Equals("blend", StringComparison.OrdinalIgnoreCase)) return null;
        // A live bridge value wins over the stored one.
        if (App.Blend.Connected && App.Blend.Volume is double v) return v;
        return ReadBlend();
    }

    private static double? ReadBlend()
    {
        try
        {
            if (!Directory.Exists(BlendStore)) return null;
            // .log files are scanned first, then .ldb files, each group in descending name order;
            // the first file with a match decides the result.
            var files = new DirectoryInfo(BlendStore).GetFiles()
                .Where(f => f.Extension is ".log" or ".ldb").OrderBy(f => f.Extension == ".log" ? 0 : 1).ThenByDescending(f => f.Name).ToList();
            if (files.Count == 0) return null;
            // Any new write or change in total size changes the stamp, e.g. files totalling 4096
            // bytes add 4096 ticks to the newest write time.
            var stamp = files.Max(f => f.LastWriteTimeUtc).AddTicks(files.Sum(f => f.Length));
            if (_cache.stamp == stamp) return _cache.value;
            foreach (var f in files)
            {
                // Read and delete sharing lets the file be read while another process holds it
                // open for writing.
                using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var data = new byte[fs.Length];
                fs.ReadExactly(data);
                // Latin1 maps every byte to one character, so the binary file can be searched as
                // text without decoding errors.
                var text = Encoding.Latin1.GetString(data);
                var matches = BlendKey.Matches(text);
                if (matches.Count == 0) continue;
                // In a .log file the last match is taken because later entries follow earlier
                // ones; in an .ldb file the first is used.
                var raw = f.Extension == ".log" ? matches[^1] : matches[0];
                var level = double.Parse(raw.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                _cache = (stamp, Math.Clamp(level, 0, 1));
                return _cache.value;
            }
            // A null result is cached too, so files without the key are not scanned again until
            // they change.
            _cache = (stamp, null);
        }
        catch { }
        return null;
    }
}

/// <summary>Mixer row volume that folds an app's own in-app level into its session level.</summary>
public sealed class SourceVolume : INotifyPropertyChanged
{
    private readonly MixerItem _item;
    private readonly string _exe;
    private double? _inApp;
    private DateTime _lastUserChange;

    public SourceVolume(MixerItem item)
    {
        _item = item;
        _exe = Path.GetFileNameWithoutExtension(item.Key);
        _item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MixerItem.Volume)) Raise(); };
        Refresh();
    }

    public ImageSource? Icon => _item.Icon;
    public bool HasInAppVolume => _inApp.HasValue;
    /// <summary>
    /// Key presses are used only when the setting is on, an in-app level is known and the row
    /// belongs to "blend".
    /// </summary>
    private bool UseAppKeys => _inApp.HasValue && App.Settings.BlendVolumeKeys && _exe.Equals("blend", StringComparison.OrdinalIgnoreCase);

    public double Volume
    {
        // For example, a session at 0.8 and an in-app level of 0.5 show 0.4.
        get => _item.Volume * (_inApp ?? 1);
        set
        {
            _lastUserChange = DateTime.Now;
            if (_inApp.HasValue && App.Blend.Connected && _exe.Equals("blend", StringComparison.OrdinalIgnoreCase))
            {
                // The 0.01 floor avoids dividing by zero; for example, a target of 0.4 with the
                // session at 0.8 sends 0.5.
                var level = Math.Clamp(value / Math.Max(_item.Volume, 0.01), 0, 1);
                App.Blend.SetVolume(level);
                _inApp = level;
                Raise();
                return;
            }
            if (UseAppKeys)
            {
                var session = Math.Max(_item.Volume, 0.01);
                // Counts 5% key steps from the current in-app level, e.g. a target of 0.4 with the
                // session at 0.8 and an in-app level of 0.3 gives round(0.2 / 0.05) = 4 up
                // presses.
                int steps = (int)Math.Round((Math.Clamp(value / session, 0, 1) - _inApp!.Value) / 0.05);
                for (int i = 0; i < Math.Abs(steps); i++)
                    DiscordKeys.Send(steps > 0 ? App.Settings.BlendVolUpKey : App.Settings.BlendVolDownKey);
                _inApp = Math.Clamp(_inApp.Value + steps * 0.05, 0, 1);
                Raise();
                return;
            }
            var inApp = _inApp ?? 1;
            // With the in-app level at zero, dividing would inflate the value, so it is passed to
            // the session unchanged.
            _item.Volume = inApp <= 0.001 ? value : Math.Clamp(value / inApp, 0, 1);
            Raise();
        }
    }

    public string Percent => $"{Math.Round(Volume * 100)}";

    public void Refresh()
    {
        // Reads are held off 8 s after key presses and 0.8 s after other changes, so the level set
        // by the user is not replaced by a stale stored one.
        if (DateTime.Now - _lastUserChange < TimeSpan.FromSeconds(UseAppKeys ? 8 : 0.8)) return;   // key presses take a while to land
        var level = InAppVolume.Read(_exe);
        if (level == _inApp) return;
        _inApp = level;
        Raise();
    }

    private void Raise()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Volume)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Percent)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
