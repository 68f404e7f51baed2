using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BlendIsland.Services;

/// A single timestamped lyric line.
public sealed record LyricLine(TimeSpan Time, string Text);

/// Result of a lookup: synced lines ready for display, whether they came down
/// with timestamps, and whether the service was reachable at all.
public sealed record LyricsResult(List<LyricLine>? Lines, bool Synced, bool Failed);

/// Fetches lyrics from LRCLIB (free, no API key): prefers synced lyrics, then
/// falls back to plain lyrics evenly spread across the track. Results are cached
/// per track, and per-track cleanup strips the usual title noise
/// ("(Official Video)", "ft. …") before searching.
public static class LyricsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly string Base = Environment.GetEnvironmentVariable("BLENDISLAND_LRCLIB") ?? "https://lrclib.net";
    private static readonly Dictionary<string, LyricsResult> Cache = new();
    /// <summary>
    /// Needs numeric minutes and seconds, so tags like [ar:…] are skipped. Extra timestamps on one
    /// line stay in the text.
    /// </summary>
    private static readonly Regex LineRx = new(@"^\[(\d+):(\d+(?:\.\d+)?)\](.*)$",
                                               RegexOptions.Compiled);
    private static readonly Regex NoiseRx = new(
        @"[\(\[][^\)\]]*(official|video|audio|lyric|visuali[sz]er|prod\.?|teledysk|clip|hd|4k|mv)[^\)\]]*[\)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static LyricsService() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("BlendIsland/1.0 (Windows dynamic island)");

    public static async Task<LyricsResult> GetAsync(string title, string artist, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(title)) return new(null, false, false);
        // Keyed on the raw inputs, before Clean, so repeat calls skip the cleanup and the network.
        var key = artist + "|" + title;
        if (Cache.TryGetValue(key, out var hit)) return hit;

        var (t, a) = Clean(title, artist);
        try
        {
            var res = await Search($"track_name={E(t)}&artist_name={E(a)}", duration);
            // The free-text query runs only when the first search answered with nothing. A failed
            // first search is returned as is.
            if (res.Lines is null && !res.Failed)     // endpoint answered, nothing found
                res = await Search($"q={E((a + " " + t).Trim())}", duration);
            // A failure is left uncached so the next call retries the network.
            if (!res.Failed) Cache[key] = res;        // never cache a network failure
            return res;
        }
        catch { return new(null, false, true); }
    }

    /// "Artist - Title" titles happen; obvious decorations get stripped too.
    private static (string Title, string Artist) Clean(string title, string artist)
    {
        var t = NoiseRx.Replace(title, "").Trim();
        var a = artist.Replace(" - Topic", "").Replace("VEVO", "").Trim();
        var dash = t.IndexOf(" - ", StringComparison.Ordinal);
        // The text before the dash replaces the artist entirely. "Artist - Song (Official Video)"
        // gives artist "Artist" and title "Song".
        if (dash > 0)
        {
            a = t[..dash].Trim();
            t = t[(dash + 3)..].Trim();
        }
        foreach (var kw in new[] { " ft.", " feat.", " ft ", " x " })
        {
            var i = a.IndexOf(kw, StringComparison.OrdinalIgnoreCase);
            // Cuts at a feature marker, so "A ft. B" becomes "A". A match at index 0 is left
            // alone.
            if (i > 0) a = a[..i];
        }
        return (t, a.Trim());
    }

    private static string E(string s) => Uri.EscapeDataString(s);

    /// Queries /search, steers toward the candidate whose duration matches the
    /// track, and returns the first usable variant (synced first, then plain).
    private static async Task<LyricsResult> Search(string query, TimeSpan duration)
    {
        using var resp = await Http.GetAsync(Base + "/api/search?" + query);
        if (!resp.IsSuccessStatusCode) return new(null, false, true);

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        // Hits with no numeric duration, or all hits when the duration is unknown, sort with key
        // 0. That puts them ahead of any mismatched hit, and OrderBy keeps API order among ties.
        var hits = doc.RootElement.EnumerateArray()
            .OrderBy(x => duration > TimeSpan.Zero
                          && x.TryGetProperty("duration", out var d)
                          && d.ValueKind == JsonValueKind.Number
                          ? Math.Abs(d.GetDouble() - duration.TotalSeconds) : 0)
            .ToList();

        // Synced lyrics from any hit win over plain lyrics from a closer match.
        var synced = hits.Select(x => Str(x, "syncedLyrics")).FirstOrDefault(x => x is not null);
        if (synced is not null) return new(Parse(synced), true, false);

        var plain = hits.Select(x => Str(x, "plainLyrics")).FirstOrDefault(x => x is not null);
        if (plain is null) return new(null, false, false);
        var lines = plain.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return new(null, false, false);
        // Fake timing: spread the lines evenly over 90 % of the track, starting at 6 %.
        var dur = duration > TimeSpan.Zero ? duration.TotalSeconds : 200d;
        var start = dur * 0.06;
        var step = dur * 0.9 / lines.Count;
        return new(lines.Select((l, i) => new LyricLine(TimeSpan.FromSeconds(start + i * step), l)).ToList(),
                   false, false);
    }

    private static List<LyricLine> Parse(string lrc)
    {
        var lines = new List<LyricLine>();
        foreach (var raw in lrc.Split('\n'))
        {
            var m = LineRx.Match(raw.Trim());
            if (!m.Success) continue;
            var t = TimeSpan.FromMinutes(int.Parse(m.Groups[1].Value))
                  + TimeSpan.FromSeconds(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            lines.Add(new LyricLine(t, m.Groups[3].Value.Trim()));
        }
        // IndexAt stops at the first later line, so lines must stay sorted ascending.
        return lines.OrderBy(l => l.Time).ToList();
    }

    /// Index of the line that should be on screen at the given playback time.
    public static int IndexAt(List<LyricLine> lines, TimeSpan pos)
    {
        // Returns -1 when playback is before the first line or the list is empty.
        int idx = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Time <= pos) idx = i; else break;
        }
        return idx;
    }

    internal static string? Str(JsonElement x, string p) =>
        x.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Trim().Length > 0
            ? v.GetString() : null;
}
