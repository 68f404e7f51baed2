using System.IO;
using System.Windows.Threading;

namespace BlendIsland.Services;

/// Watches for in-progress browser downloads. Chromium-based browsers (Brave,
/// Vivaldi, Opera, Arc, Chrome, Edge) write an `<name>.<ext>.crdownload` file into the
/// configured download folders while downloading and rename it the moment the download
/// completes — so "a temp download file exists" is a direct, browser-agnostic signal.
///
/// Polling the folder for file size also yields the growth delta over time → a live
/// download speed. When a download finishes (temp file disappears and the real file
/// appears) we raise <see cref="Completed"/> with the finished path, which the island
/// turns into the "Download complete" notification.
public sealed class DownloadWatcher
{
    // Suffixes browsers use while a download is in flight.
    private static readonly string[] TempExt =
        { ".crdownload", ".part", ".partial", ".download", ".opdownload" };

    private readonly Dictionary<string, DownloadInfo> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _timer;
    private DateTime _last = DateTime.Now;

    public DownloadWatcher(Dispatcher ui)
    {
        // Ticks run on the given dispatcher, so Poll, both dictionaries and every event stay on
        // that thread.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => Poll(), ui);
    }

    /// Snapshot of every download currently in flight (folder + Store).
    public IEnumerable<DownloadInfo> Active => _store.Values.Concat(_active.Values);
    public event Action? Changed;
    public event Action<string>? Completed;       // finished folder download — path of the finished file
    public event Action<string>? StoreCompleted;  // finished Store download — store/app name

    public void Start()
    {
        if (_timer.IsEnabled) return;
        _active.Clear();
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        _active.Clear();
        _store.Clear();
        Changed?.Invoke();
    }

    private void Poll()
    {
        var now = DateTime.Now;
        // Clamped to 0.2 s so two ticks close together can't divide by a near-zero interval. A 1
        // MB growth over 0.01 s then reads as 5 MB/s, not 100 MB/s.
        var dt = Math.Max(0.2, (now - _last).TotalSeconds);
        _last = now;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ── Folder downloads: Chromium browsers write `<name>.<ext>.crdownload` ──
        foreach (var dir in App.Settings.DownloadFolders.Where(Directory.Exists))
        {
            IEnumerable<string> files;
            try
            {
                // ToList forces the directory read inside this try, so an enumeration error skips
                // the folder here. A lazy query would throw later, outside the catch, when
                // files.Contains runs.
                files = Directory.EnumerateFiles(dir)
                    .Where(f => TempExt.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
            }
            catch
            {
                continue; // unreadable folders (cloud, removed volume) — skip
            }

            foreach (var path in files)
            {
                long size;
                try { size = new FileInfo(path).Length; } catch { continue; }
                // Marked seen before the staleness check, so skipped stale files are never
                // mistaken for finished transfers.
                seen.Add(path);

                if (!_active.TryGetValue(path, out var d))
                {
                    // Only stream if written recently — ignores stale temp leftovers.
                    try { if (now - File.GetLastWriteTime(path) > TimeSpan.FromMinutes(2)) continue; }
                    catch { continue; }

                    // Brave's first temp file is `Unconfirmed NNNNNN.crdownload` and gets
                    // renamed once real. The finished file can't be derived from that name, so
                    // inherit the start time and size from the prior transfer.
                    var prior = _active.Values.FirstOrDefault(x => !files.Contains(x.TempPath)
                        && Path.GetFileName(x.TempPath).StartsWith("Unconfirmed", StringComparison.OrdinalIgnoreCase));
                    // The inherited Size, or else the size now, is the baseline for the next delta.
                    // Starting from 0 would count the whole file as one tick's growth and spike the speed.
                    d = new DownloadInfo { TempPath = path, Started = prior?.Started ?? now, Size = prior?.Size ?? size };
                    // The prior entry is dropped here so the vanished-transfer pass below doesn't
                    // also process it.
                    if (prior is not null) _active.Remove(prior.TempPath);
                    _active[path] = d;
                }

                var raw = Path.GetFileNameWithoutExtension(path);
                d.Name = raw.StartsWith("Unconfirmed", StringComparison.OrdinalIgnoreCase) ? "Downloading…" : raw;
                // Instantaneous speed, smoothed so the pill doesn't flicker.
                var inst = Math.Max(0, size - d.Size) / dt;
                // Exponential smoothing with 70 % old and 30 % new. A speed of exactly 0 counts as
                // no history, so the first reading is taken as is. Old 1000 B/s and inst 3000 B/s
                // give 1600 B/s.
                d.Speed = d.Speed == 0 ? inst : d.Speed * 0.7 + inst * 0.3;
                // LastGrowth moves only on real growth. A stalled file keeps its old timestamp.
                if (size > d.Size) d.LastGrowth = now;
                d.Size = size;
            }
        }

        // Any folder transfer whose temp file vanished finished: `foo.zip.crdownload`
        // became `foo.zip`. Announce that, and drop it.
        foreach (var d in _active.Values.Where(d => !seen.Contains(d.TempPath)).ToList())
        {
            _active.Remove(d.TempPath);
            // Strips only the last extension: `foo.zip.crdownload` becomes `foo.zip`. A temp file
            // that vanished with no finished file beside it, such as a cancel, raises nothing.
            var name = Path.Combine(Path.GetDirectoryName(d.TempPath)!,
                                    Path.GetFileNameWithoutExtension(d.TempPath));
            if (File.Exists(name)) Completed?.Invoke(name);
        }

        PollStore(dt);
        Changed?.Invoke();
    }

    // ── Microsoft Store ─────────────────────────────────────────────────────
    // Store .appx/.msix packages don't touch the folder watcher, so they're read
    // from the platform's own download manager: AppInstallManager.AppInstallItems →
    // GetCurrentStatus() → AppInstallStatus { BytesDownloaded, PercentComplete }.
    private readonly Dictionary<string, DownloadInfo> _store = new();
    private Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallManager? _installs;
    private bool _storeFailed;

    private void PollStore(double dt)
    {
        if (_storeFailed) return;
        try
        {
            // Created lazily inside the try, so a failing constructor also trips _storeFailed.
            _installs ??= new Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallManager();
            var seen = new HashSet<string>();

            foreach (var item in _installs.AppInstallItems)
            {
                var st = item.GetCurrentStatus();
                // Concatenated, so an item with an empty ProductId is still keyed by its family
                // name.
                var key = item.ProductId + item.PackageFamilyName;
                var state = st.InstallState;

                // Only transfers the user started (auto updates don't belong here).
                if (!item.IsUserInitiated) continue;

                var active = state is Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallState.AcquiringLicense
                              or Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallState.Downloading
                              or Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallState.RestoringData
                              or Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallState.Installing;
                if (!active) continue;

                seen.Add(key);
                var bytes = (long)st.BytesDownloaded;
                if (!_store.TryGetValue(key, out var d))
                    _store[key] = d = new DownloadInfo { TempPath = key, IsStore = true, Size = bytes,
                                                         Name = PrettyName(item.PackageFamilyName, item.ProductId) };

                var inst  = Math.Max(0, bytes - d.Size) / dt;     // download-speed signal
                d.Speed   = d.Speed == 0 ? inst : d.Speed * 0.7 + inst * 0.3;
                d.Size    = bytes;
                d.Percent = st.PercentComplete;
                // While the store is installing the package, hide "time left" — the
                // download itself is already finished, only install remains.
                if (state == Windows.ApplicationModel.Store.Preview.InstallControl.AppInstallState.Installing)
                    d.Speed = 0;
            }

            // Transfers the store stopped tracking — a user cancel disappears without
            // any Completed status, so only one that got at least halfway announces.
            foreach (var kv in _store.Where(kv => !seen.Contains(kv.Key)).ToList())
            {
                _store.Remove(kv.Key);
                // Example: a cancel at 30 % stays silent, while one dropped at 60 % is announced
                // as finished.
                if (kv.Value.Percent is >= 50) StoreCompleted?.Invoke(kv.Value.Name);
            }
        }
        catch { _storeFailed = true; } // platform API unavailable — never retry
    }

    // "Microsoft.WindowsCalculator_8wekyb3d8bbwe" -> "Windows Calculator" (PackageFamilyName fallback).
    private static string PrettyName(string family, string productId)
    {
        var n = family.Split('_')[0];
        if (n.Length == 0) return "Microsoft Store app";
        var dot = n.LastIndexOf('.');
        // A trailing dot leaves the name whole instead of producing an empty string.
        if (dot >= 0 && dot < n.Length - 1) n = n[(dot + 1)..];
        n = System.Text.RegularExpressions.Regex.Replace(n, "(?<=[a-z])(?=[A-Z])", " ");
        return n.Length > 0 ? n : productId;
    }

    public static string FormatSize(double bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Divides by 1024 until below 1024 or at TB. 500 gives "500 B" and 1536 gives "1.5 KB".
        while (bytes >= 1024 && i < u.Length - 1) { bytes /= 1024; i++; }
        return i == 0 ? $"{bytes:0} {u[i]}" : $"{bytes:0.0} {u[i]}";
    }
}
