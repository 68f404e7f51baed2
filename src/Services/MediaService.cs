using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;
using WinRT;

namespace BlendIsland.Services;

/// <summary>Tracks the system-wide media session (Spotify / browser / any app) via Windows GSMTC.</summary>
public sealed class MediaService {
    private readonly Dispatcher _ui;
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private GlobalSystemMediaTransportControlsSession? _session;
    private TimeSpan _pos;            // timeline position as of _posStamp
    private DateTimeOffset _posStamp;
    private readonly DispatcherTimer _picker;

    public string Title { get; private set; } = "";
    public string Artist { get; private set; } = "";
    public string Album { get; private set; } = "";
    public string SourceApp { get; private set; } = "";   // AppUserModelID ("Spotify.exe", "chrome.exe"…)
    public ImageSource? Art { get; private set; }
    public Color ArtColor { get; private set; } = Color.FromRgb(0x30, 0xD1, 0x58);
    public bool IsPlaying { get; private set; }
    public TimeSpan Duration { get; private set; }
    public bool HasMedia => _session != null && Title.Length > 0;

    /// <summary>Live playback position — extrapolated from GSMTC's timestamped readings while playing,
    /// since SMTC only reports position at sync points (play/pause/seek/track change).</summary>
    public TimeSpan Position {
        get {
            // Worked example: a reading of 30 s stamped 2 s ago gives 32 s while playing.
            var p = IsPlaying ? _pos + (DateTimeOffset.Now - _posStamp) : _pos;
            if (p < TimeSpan.Zero) p = TimeSpan.Zero;
            // A Duration of zero means the length is unknown, so no upper clamp is applied.
            if (Duration > TimeSpan.Zero && p > Duration) p = Duration;
            return p;
        }
    }

    public event Action<bool>? Changed;   // arg: did the track (title/artist) change

    public MediaService(Dispatcher ui) {
        _ui = ui;
        // The timer polls as a backstop alongside the manager events.
        _picker = new DispatcherTimer(TimeSpan.FromSeconds(1.5), DispatcherPriority.Background, (_, _) => PickSession(), ui);
    }

    public async Task InitAsync() {
        try {
            _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // Manager events are marshalled to the UI dispatcher, which owns all of this state.
            _mgr.SessionsChanged += (_, _) => _ui.BeginInvoke(new Action(PickSession));
            _mgr.CurrentSessionChanged += (_, _) => _ui.BeginInvoke(new Action(PickSession));
            PickSession();
            _picker.Start();
        } catch { /* no media features available on this system */ }
    }

    // Prefer the session actually playing right now (most relevant), falling back to CurrentSession,
    // which on Windows can be a stale paused session.
    private void PickSession() {
        if (_mgr == null) return;
        GlobalSystemMediaTransportControlsSession? s = null;
        try {
            var sessions = _mgr.GetSessions();
            s = sessions.FirstOrDefault(se => se.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
            // When nothing is playing, stay on the attached session while it is still listed, else on
            // another of its app's, so pausing doesn't jump to whatever CurrentSession reports.
            if (s == null && _session != null)
                s = sessions.Contains(_session) ? _session : sessions.FirstOrDefault(se => se.SourceAppUserModelId == _session.SourceAppUserModelId);
            s ??= _mgr.GetCurrentSession();
        } catch { }
        // The same session object keeps the current subscription, so the 1.5 s poll doesn't reload
        // metadata on every tick, and staying without a session raises nothing. Another session,
        // even one of the same app, and a switch to or from null re-attach.
        if (s == _session) return;
        Attach(s);
    }

    private void Attach(GlobalSystemMediaTransportControlsSession? s) {
        if (_session != null) {
            // Unhook the old session first. The handlers also ignore sessions other than _session.
            _session.MediaPropertiesChanged -= OnProps;
            _session.PlaybackInfoChanged -= OnPlayback;
            _session.TimelinePropertiesChanged -= OnTimeline;
        }
        _session = s;
        if (s == null) {
            Title = Artist = Album = SourceApp = "";
            Art = null; IsPlaying = false;
            Duration = TimeSpan.Zero;
            // true, so listeners treat losing the session like a track change.
            Changed?.Invoke(true);
            return;
        }
        SourceApp = s.SourceAppUserModelId;
        s.MediaPropertiesChanged += OnProps;
        s.PlaybackInfoChanged += OnPlayback;
        s.TimelinePropertiesChanged += OnTimeline;
        _ = LoadPropsAsync(s);
        ReadPlayback(s);
        ReadTimeline(s);
    }

    private void OnProps(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs _) =>
        _ui.BeginInvoke(() => LoadPropsAsync(s));
    private void OnPlayback(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs _) =>
        _ui.BeginInvoke(() => { ReadPlayback(s); PickSession(); });
    private void OnTimeline(GlobalSystemMediaTransportControlsSession s, TimelinePropertiesChangedEventArgs _) =>
        _ui.BeginInvoke(() => ReadTimeline(s));

    private async Task LoadPropsAsync(GlobalSystemMediaTransportControlsSession s) {
        try {
            var p = await s.TryGetMediaPropertiesAsync();
            // The session may have been replaced while awaiting, so results for a detached session
            // are dropped.
            if (s != _session || p == null) return;
            // This is computed before the fields are overwritten. A null title from the app
            // compares unequal to the stored "" and counts as a change.
            bool trackChanged = p.Title != Title || p.Artist != Artist;
            Title = p.Title ?? "";
            Artist = p.Artist ?? "";
            Album = p.AlbumTitle ?? "";
            // Clear the old cover so it doesn't sit beside the new title while the thumbnail
            // loads.
            if (trackChanged) Art = null;
            Changed?.Invoke(trackChanged);
            if (p.Thumbnail != null) {
                using var ms = new MemoryStream();
                using (var stream = await p.Thumbnail.OpenReadAsync())
                using (var sr = stream.AsStreamForRead()) await sr.CopyToAsync(ms);
                // The same check again, because the thumbnail read is a second await.
                if (s != _session) return;
                Art = Decode(ms, 0);
                ArtColor = AverageColor(ms);
                Changed?.Invoke(false);
            }
        } catch { }
    }

    private static BitmapImage Decode(MemoryStream ms, int width) {
        // Rewind first, because the same buffer is decoded twice, once for the art and once for
        // the colour.
        ms.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream now, since the MemoryStream is disposed when
        // LoadPropsAsync returns. Freezing makes the image usable across threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        if (width > 0) bmp.DecodePixelWidth = width;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    // Cheap dominant-color estimate: average the (downscaled) artwork's pixels, then
    // boost the result to a usable brightness so dark covers still read as a color.
    private static Color AverageColor(MemoryStream ms) {
        try {
            // Decoding at 8 px wide keeps the pixel loop tiny. The height follows the aspect
            // ratio.
            var src = new FormatConvertedBitmap(Decode(ms, 8), PixelFormats.Bgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight;
            var px = new byte[w * h * 4];
            src.CopyPixels(px, w * 4, 0);
            double r = 0, g = 0, b = 0;
            int n = w * h;
            for (int i = 0; i < px.Length; i += 4) { b += px[i]; g += px[i + 1]; r += px[i + 2]; }
            r /= n; g /= n; b /= n;
            double m = Math.Max(r, Math.Max(g, b));
            // Worked example: an average of (50,20,10) gives m=50 and k=4, so the colour becomes
            // (200,80,40). A near-black average keeps k=1 instead of dividing by almost zero.
            // Bright averages are never darkened.
            double k = m < 1 ? 1 : Math.Max(1, 200.0 / m);   // brighten so the peak channel ≥200
            return Color.FromRgb(
                (byte)Math.Min(255, r * k),
                (byte)Math.Min(255, g * k),
                (byte)Math.Min(255, b * k));
        } catch { return Color.FromRgb(0x30, 0xD1, 0x58); }
    }

    private void ReadPlayback(GlobalSystemMediaTransportControlsSession s) {
        if (s != _session) return;
        try {
            bool playing = s.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            if (playing != IsPlaying) {
                _pos = Position; _posStamp = DateTimeOffset.Now;   // anchor before the playing state flips (extrapolation is gated on it)
                IsPlaying = playing;
                Changed?.Invoke(false);
            }
        } catch { }
    }

    private void ReadTimeline(GlobalSystemMediaTransportControlsSession s) {
        if (s != _session) return;
        try {
            var t = s.GetTimelineProperties();
            Duration = t.EndTime - t.StartTime;
            _pos = t.Position;
            _posStamp = t.LastUpdatedTime;
            // apps that never report LastUpdatedTime: anchor at read time, dropping any stale elapsed
            if (_posStamp == default || DateTimeOffset.Now - _posStamp > TimeSpan.FromHours(1)) _posStamp = DateTimeOffset.Now;
            Changed?.Invoke(false);
        } catch { }
    }

    public async void PlayPause() { try { if (_session != null) await _session.TryTogglePlayPauseAsync(); } catch { } }
    public async void Next() { try { if (_session != null) await _session.TrySkipNextAsync(); } catch { } }
    public async void Previous() { try { if (_session != null) await _session.TrySkipPreviousAsync(); } catch { } }
    public async void Seek(TimeSpan to) {
        try {
            if (_session == null) return;
            _pos = to; _posStamp = DateTimeOffset.Now;   // optimistic — keeps the ring/scrubber where the drag left it
            await _session.TryChangePlaybackPositionAsync(to.Ticks);
        } catch { }
    }
}
