using BlendIsland.Services;
using BlendIsland.Stubs;
using Xunit;

namespace BlendIsland.Tests;

/// Runs LyricsService against the LRCLIB stand-in. LyricsService caches per artist and title,
/// so each test asks for a track of its own.
public class LyricsTests
{
    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "lrclib-data.json");
    static LrcLibStub _stub;

    // Set before LyricsService is first touched: it reads the address once.
    static LyricsTests()
    {
        _stub = new LrcLibStub(Data);
        Environment.SetEnvironmentVariable("BLENDISLAND_LRCLIB", _stub.Url);
    }

    static Task<LyricsResult> Get(string title, string artist, int seconds) =>
        LyricsService.GetAsync(title, artist, TimeSpan.FromSeconds(seconds));

    [Fact]
    public async Task SyncedLyricsAreParsedAndSorted()
    {
        var r = await Get("Night Drive", "Neon Harbor", 180);
        Assert.True(r.Synced);
        Assert.Equal(new[] { "First line", "Second line", "Third line" }, r.Lines!.Select(l => l.Text));
        Assert.Equal(new[] { 5, 20.5, 62.25 }, r.Lines!.Select(l => l.Time.TotalSeconds));
    }

    [Fact]
    public async Task PlainLyricsAreSpreadOverTheTrack()
    {
        var r = await Get("Paper Boats", "Lena Moss", 100);
        Assert.False(r.Synced);
        Assert.Equal(new[] { "One", "Two", "Three", "Four" }, r.Lines!.Select(l => l.Text));
        // From 6 % of the track on, 90 % of it shared among the lines.
        Assert.Equal(new[] { 6, 28.5, 51, 73.5 }, r.Lines!.Select(l => l.Time.TotalSeconds));
    }

    [Fact]
    public async Task ArtistDashSongIsSearchedAsArtistAndSong()
    {
        var r = await Get("Mira Vale - Hollow Sky (Official Video)", "MiraValeVEVO", 210);
        Assert.Equal("Under a hollow sky", Assert.Single(r.Lines!).Text);
    }

    [Fact]
    public async Task FreeTextSearchRunsWhenTheFirstFindsNothing()
    {
        // No track is named "Slow Rivers" exactly; the words find "Slow Rivers (Live)".
        var r = await Get("Slow Rivers", "Quiet Ones", 300);
        Assert.Equal("Slow rivers run", Assert.Single(r.Lines!).Text);
    }

    [Fact]
    public async Task FailuresAreNotCached()
    {
        var port = _stub.Port;
        _stub.Dispose();                                // nobody listening
        Assert.True((await Get("Static Bloom", "Ivy Lane", 150)).Failed);

        _stub = new LrcLibStub(Data, port);
        File.Move(Data, Data + ".away");                // the stand-in answers 500
        try { Assert.True((await Get("Static Bloom", "Ivy Lane", 150)).Failed); }
        finally { File.Move(Data + ".away", Data); }

        var up = await Get("Static Bloom", "Ivy Lane", 150);
        Assert.False(up.Failed);
        Assert.Equal("Static in bloom", Assert.Single(up.Lines!).Text);
    }

    [Fact]
    public void IndexAtFindsTheLineOnScreen()
    {
        var lines = new List<LyricLine> { new(TimeSpan.FromSeconds(5), "a"), new(TimeSpan.FromSeconds(20), "b") };
        Assert.Equal(-1, LyricsService.IndexAt(lines, TimeSpan.FromSeconds(2)));
        Assert.Equal(0, LyricsService.IndexAt(lines, TimeSpan.FromSeconds(19)));
        Assert.Equal(1, LyricsService.IndexAt(lines, TimeSpan.FromSeconds(20)));
    }
}
