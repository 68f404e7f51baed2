/*
 * Keeps a client connection to the "blend-island" named pipe, retrying every three seconds, and
 * copies the newline-separated JSON messages it receives into properties on the UI dispatcher.
 * Incoming "state" messages update Title, Artist, Lyric and Volume and then raise Changed, and a
 * "quit" message raises QuitRequested. Volume changes go back to the plugin as JSON lines through
 * a chain of tasks that writes them one at a time.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace BlendIsland.Services;

/// <summary>Optional link to the blend-island plugin (named pipe "blend-island"): lyrics + exact volume.</summary>
public sealed class BlendBridge
{
    private const string Pipe = "blend-island";
    private readonly Dispatcher _ui;
    public bool Connected { get; private set; }
    public string Title { get; private set; } = "";
    public string Artist { get; private set; } = "";
    public string Lyric { get; private set; } = "";
    public double? Volume { get; private set; }       // in-app 0..1, null = unknown (NAudio fallback)
    public event Action? Changed;
    public event Action? QuitRequested;               // plugin asked the app to quit
    private StreamWriter? _writer;
    private Task _sends = Task.CompletedTask;

    /// <summary>
    /// The connect loop starts at construction and keeps running for the life of the object; its
    /// task is discarded.
    /// </summary>
    public BlendBridge(Dispatcher ui) { _ui = ui; _ = Task.Run(Loop); }

    private async Task Loop()
    {
        for (;;)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Throws after 3000 ms if no server is listening, which lands in the catch and
                // leads to the retry delay below.
                await pipe.ConnectAsync(3000);
                using var rd = new StreamReader(pipe, new UTF8Encoding(false));
                // The writer is published only after a connection exists and cleared when it ends,
                // so Send drops messages while disconnected.
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                Set(() => Connected = true);
                while (await rd.ReadLineAsync() is { } line) Handle(line);
            }
            catch { }
            _writer = null;
            // Volume and Lyric are reset so callers fall back to other sources; Title and Artist
            // keep their old values, but Plays still returns false because it checks Connected.
            if (Connected) Set(() => { Connected = false; Volume = null; Lyric = ""; });
            await Task.Delay(3000);
        }
    }

    private void Handle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var o = doc.RootElement;
            var type = o.TryGetProperty("type", out var tp) ? tp.GetString() : null;
            // Only "quit" and "state" messages are acted on; malformed JSON is swallowed by the
            // catch.
            if (type == "quit") { _ui.BeginInvoke(() => QuitRequested?.Invoke()); return; }
            if (type != "state") return;
            string S(string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // Only a JSON number counts and it is clamped, so 1.4 becomes 1 while a string "0.5"
            // or a missing key gives null.
            double? vol = o.TryGetProperty("volume", out var vv) && vv.ValueKind == JsonValueKind.Number ? Math.Clamp(vv.GetDouble(), 0, 1) : null;
            var title = S("title"); var artist = S("artist"); var lyric = S("lyric");
            Set(() => { Title = title; Artist = artist; Lyric = lyric; Volume = vol; });
        }
        catch { }
    }

    /// <summary>
    /// The update and the Changed event run together on the UI thread, so handlers see the whole
    /// new set of values.
    /// </summary>
    private void Set(Action a) => _ui.BeginInvoke(() => { a(); Changed?.Invoke(); });
    public bool Plays(string title) => Connected && Title.Length > 0 && string.Equals(Title, title, StringComparison.OrdinalIgnoreCase);
    public void SetVolume(double v)
    {
        // Stored locally at once so readers see the new level without waiting for the next state
        // message.
        Volume = Math.Clamp(v, 0, 1);
        Send(JsonSerializer.Serialize(new { volume = Volume }));
    }
    private void Send(string json)
    {
        var w = _writer; if (w is null) return;
        // The writes run off the caller's thread, one after another in the order sent, so lines stay
        // whole and a drag ends at the level chosen last. Failed writes are dropped.
        lock (w) _sends = _sends.ContinueWith(_ => { try { w.WriteLine(json); } catch { } }, TaskScheduler.Default);
    }
}
