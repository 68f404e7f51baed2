/*
 * Builds per-application mixer rows for the default playback device. AudioService checks the
 * default device on each Refresh and groups its audio sessions by process path, with system sounds
 * under "#system". It creates or updates one MixerItem per group, reorders the rows in place and,
 * if asked, drops inactive ones. MixerItem writes user changes to every session it holds and takes
 * polled values through Sync, which ignores them for 800 ms after a user change. Master is tied to
 * the endpoint volume both ways: user edits are written to the device, and device notifications
 * come back through the dispatcher.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Windows.Media.Control;

namespace BlendIsland.Services;

public sealed class MixerItem : INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public string Name { get; set; } = "";
    public ImageSource? Icon { get; set; }
    internal DateTime LastUserChange;
    private double _volume;
    private bool _muted, _active;

    public double Volume
    {
        get => _volume;
        set
        {
            // Changes under 0.001 are ignored, so a repeated value neither touches the sessions
            // nor restamps LastUserChange.
            if (Math.Abs(_volume - value) < 0.001) return;
            _volume = value;
            // Sync and the Master handler use this stamp to tell user edits from polled values,
            // because Sync changes the fields directly and never sets it.
            LastUserChange = DateTime.Now;
            // Each session is set separately and its failure swallowed, so one dead session does
            // not stop the others.
            foreach (var s in Sessions) Try(() => s.SimpleAudioVolume.Volume = (float)value);
            if (value > 0 && _muted) Muted = false;      // dragging off zero unmutes, like a real mixer
            Raise(nameof(Volume)); Raise(nameof(Percent));
        }
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            _muted = value;
            LastUserChange = DateTime.Now;
            foreach (var s in Sessions) Try(() => s.SimpleAudioVolume.Mute = value);
            Raise(nameof(Muted));
        }
    }

    public bool Active { get => _active; set { _active = value; Raise(nameof(Active)); } }
    public string Percent => $"{Math.Round(_volume * 100)}";

    internal void Sync(double volume, bool muted, bool active)
    {
        if (DateTime.Now - LastUserChange < TimeSpan.FromMilliseconds(800)) return;   // don't fight the drag
        if (Math.Abs(_volume - volume) > 0.001) { _volume = volume; Raise(nameof(Volume)); Raise(nameof(Percent)); }
        if (_muted != muted) { _muted = muted; Raise(nameof(Muted)); }
        // Goes through the setter so the Active change is raised.
        if (_active != active) Active = active;
    }

    private static void Try(Action a) { try { a(); } catch { } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    /// <summary>
    /// Refresh replaces this list with the current session group of the row.
    /// </summary>
    internal readonly List<AudioSessionControl> Sessions = [];
}

public sealed class AudioService
{
    private readonly MMDeviceEnumerator _enum = new();
    private readonly Dispatcher _ui;
    private MMDevice? _device;
    private string _deviceId = "";
    /// <summary>
    /// Display name and icon per key, filled on first sight of a key and kept afterwards.
    /// </summary>
    private readonly Dictionary<string, (string Name, ImageSource? Icon)> _appInfo = [];

    public event Action<float, bool>? MasterChanged;
    public ObservableCollection<MixerItem> Items { get; } = [];
    public MixerItem Master { get; } = new() { Key = "master", Name = "System volume" };
    public string DeviceName { get; private set; } = "";

    public AudioService(Dispatcher ui)
    {
        _ui = ui;
        Master.PropertyChanged += (_, e) =>
        {
            // Forwards only changes made by a setter within the last 200 ms, so values that arrive
            // from device notifications through Sync are not written back to the device.
            if (_device is null || DateTime.Now - Master.LastUserChange > TimeSpan.FromMilliseconds(200)) return;
            try
            {
                if (e.PropertyName == nameof(MixerItem.Volume)) _device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)Master.Volume;
                if (e.PropertyName == nameof(MixerItem.Muted)) _device.AudioEndpointVolume.Mute = Master.Muted;
            }
            catch { }
        };
        EnsureDevice();
    }

    private void EnsureDevice()
    {
        try
        {
            // Fetched on every call and compared by ID.
            var d = _enum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // A fetch of the same device is released again. When the default device changes, the old
            // notification is unhooked, the old device released and the rows are cleared, because
            // their sessions belong to the old device.
            if (d.ID == _deviceId) { d.Dispose(); return; }
            if (_device is not null) { _device.AudioEndpointVolume.OnVolumeNotification -= OnVolume; _device.Dispose(); }
            _device = d; _deviceId = d.ID; DeviceName = d.FriendlyName;
            d.AudioEndpointVolume.OnVolumeNotification += OnVolume;
            // Only the per-app rows are cleared; Master stays and is updated by the new device's
            // notifications.
            Items.Clear();
        }
        catch { _device = null; _deviceId = ""; }
    }

    private void OnVolume(AudioVolumeNotificationData d)
    {
        // Notifications arrive off the UI thread, so the Master update and the event are sent to
        // the dispatcher.
        _ui.BeginInvoke(() => { Master.Sync(d.MasterVolume, d.Muted, true); MasterChanged?.Invoke(d.MasterVolume, d.Muted); });
    }

    public void SetMaster(float v) { try { if (_device is not null) _device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(v, 0f, 1f); } catch { } }
    public float MasterVolume { get { try { return _device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0; } catch { return 0; } } }

    public void Refresh(bool onlyActive)
    {
        EnsureDevice();
        if (_device is null) return;
        try
        {
            var ep = _device.AudioEndpointVolume;
            Master.Sync(ep.MasterVolumeLevelScalar, ep.Mute, true);
            var mgr = _device.AudioSessionManager;
            mgr.RefreshSessions();
            var sess = mgr.Sessions;
            var groups = new Dictionary<string, List<AudioSessionControl>>();
            for (int i = 0; i < sess.Count; i++)
            {
                var s = sess[i];
                // Expired sessions are skipped, so a closed app loses its row once it has no other
                // sessions.
                if (s.State == AudioSessionState.AudioSessionStateExpired) continue;
                string key;
                if (s.IsSystemSoundsSession) key = "#system";
                else
                {
                    var path = Native.ProcessPath(s.GetProcessID);
                    if (path is null) continue;
                    // Lowercasing puts sessions whose paths differ only in case into the same row.
                    key = path.ToLowerInvariant();
                }
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = [];
                list.Add(s);
            }

            // Rows whose key no longer has any session are removed before new rows are added.
            foreach (var gone in Items.Where(i => !groups.ContainsKey(i.Key)).ToList()) Items.Remove(gone);
            foreach (var (key, list) in groups)
            {
                var item = Items.FirstOrDefault(i => i.Key == key);
                if (item is null) { var (name, icon) = Info(key); Items.Add(item = new MixerItem { Key = key, Name = name, Icon = icon }); }
                item.Sessions.Clear(); item.Sessions.AddRange(list);
                // The first session's volume and mute stand for the whole group; the row counts as
                // active if any of its sessions is.
                var v = list[0].SimpleAudioVolume;
                var active = list.Any(s => s.State == AudioSessionState.AudioSessionStateActive);
                item.Sync(v.Volume, v.Mute, active);
            }

            // Order: all rows other than "#system" first, active before inactive, then by name.
            var sorted = Items.OrderBy(i => i.Key == "#system").ThenByDescending(i => i.Active).ThenBy(i => i.Name).ToList();
            // Moving rows into place keeps the existing objects; each pass puts sorted[i] at index
            // i.
            for (int i = 0; i < sorted.Count; i++) { int from = Items.IndexOf(sorted[i]); if (from != i) Items.Move(from, i); }

            // Applied after sorting; the system sounds row is kept even when it is inactive.
            if (onlyActive) foreach (var x in Items.Where(i => !i.Active && i.Key is not "#system").ToList()) Items.Remove(x);
        }
        catch { }
    }

    public MixerItem? FindForApp(string aumid)
    {
        if (string.IsNullOrEmpty(aumid)) return null;
        // Refreshing with inactive rows kept lets an app that is silent right now still be found.
        Refresh(false);
        var full = aumid.ToLowerInvariant();
        var id = full;
        // Keeps the part after '!' and drops ".exe", e.g. "publisher.player_x!player.exe" gives
        // "player".
        if (id.Contains('!')) id = id[(id.IndexOf('!') + 1)..];
        if (id.EndsWith(".exe")) id = id[..^4];
        var named = Items.Where(i => i.Key is not "#system").Select(i => (Item: i, Name: Path.GetFileNameWithoutExtension(i.Key))).ToList();
        // An exact file-name match wins, then active rows; otherwise a substring match either way
        // is taken, and with no match the default tuple yields null.
        return named.OrderByDescending(x => x.Name == id).ThenByDescending(x => x.Item.Active)
            .FirstOrDefault(x => x.Name == id || full.Contains(x.Name) || x.Name.Contains(id)).Item;
    }

    private (string Name, ImageSource? Icon) Info(string key)
    {
        if (_appInfo.TryGetValue(key, out var ci)) return ci;
        (string, ImageSource?) r;
        if (key == "#system") r = ("System sounds", null);
        else
        {
            var name = Path.GetFileNameWithoutExtension(key);
            try
            {
                // Prefers the file's description; without one the file name is capitalized, e.g.
                // "player" becomes "Player", and if the lookup throws the plain file name stays.
                var desc = System.Diagnostics.FileVersionInfo.GetVersionInfo(key).FileDescription;
                if (!string.IsNullOrWhiteSpace(desc)) name = desc.Trim();
                else name = char.ToUpper(name[0]) + name[1..];
            }
            catch { }
            r = (name, Native.FileIcon(key));
        }
        // The result is cached even when the lookup failed, so the file is read only once per key.
        _appInfo[key] = r;
        return r;
    }
}
