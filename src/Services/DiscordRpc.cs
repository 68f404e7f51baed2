/*
 * Speaks Discord's local IPC protocol. Start or Authorize runs a background Loop that connects to
 * the first pipe that answers, authenticates with stored or newly exchanged OAuth2 tokens, and
 * subscribes to voice and notification events. It then waits until the pipe drops and retries
 * after a delay. Command tags each request with a nonce and parks its waiter in _pending until
 * ReadLoop passes the matching reply to Handle. Unsolicited DISPATCH frames update the voice state
 * and the notification list, and Raise marshals every state change to the UI dispatcher.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;

namespace BlendIsland.Services;

/// <summary>
/// Discord RPC client over the local \\.\pipe\discord-ipc-N named pipe.
/// Runs the OAuth2 authorization once (voice + notification scopes), then tracks
/// mute / deafen / the selected voice channel and forwards incoming message
/// notifications.
/// </summary>
public sealed class DiscordRpc
{
    public string Status { get; private set; } = "Disabled";
    public bool Connected { get; private set; }
    public bool Authenticated { get; private set; }
    public bool Mute { get; private set; }
    public bool Deaf { get; private set; }
    public string? VoiceChannel { get; private set; }
    public string? UserName { get; private set; }
    public event Action? StateChanged;
    public event Action<DiscordNotification>? Notification;
    /// <summary>
    /// Newest-first list capped at five entries; Handle only changes it on the UI dispatcher
    /// thread.
    /// </summary>
    public List<DiscordNotification> Recent { get; } = new();

    private readonly Dispatcher _ui;
    private NamedPipeClientStream? _pipe;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Completed by the READY dispatch that follows the handshake; ConnectPipe creates a new one
    /// per connection and waits up to five seconds for it.
    /// </summary>
    private TaskCompletionSource<bool>? _ready;
    /// <summary>
    /// Serializes frame writes so two concurrent writers, such as a UI toggle and a ping reply from
    /// ReadLoop, never interleave bytes on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Nonce to reply waiter; entries are removed by Handle on a reply, by Command on timeout, or
    /// all at once by Disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    private bool _running;

    public DiscordRpc(Dispatcher ui) => _ui = ui;
    private AppSettings S => App.Settings;

    /// <summary>Connect in the background and keep reconnecting while enabled.</summary>
    public void Start()
    {
        if (_running) return;
        _running = true;
        _cts = new();
        _ = Task.Run(() => Loop(_cts.Token));
    }

    public void Stop()
    {
        _running = false;
        _cts?.Cancel();
        Disconnect("Disabled");
    }

    /// <summary>Run the one-time authorization from Settings and connect.</summary>
    public void Authorize()
    {
        // Stop cancels any running loop, so only this interactive loop can send the AUTHORIZE
        // prompt.
        Stop();
        _running = true;
        _cts = new();
        _ = Task.Run(() => Loop(_cts.Token, interactive: true));
    }

    public void Logout()
    {
        // With both tokens empty, the restarted non-interactive Loop stops at the "press Connect"
        // status instead of reconnecting.
        S.DiscordAccessToken = S.DiscordRefreshToken = "";
        S.Save();
        Stop();
        if (S.DiscordEnabled) Start();
    }

    private async Task Loop(CancellationToken ct, bool interactive = false)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(S.DiscordClientId))
                {
                    SetStatus("Add your Client ID in Settings");
                    await Task.Delay(3000, ct);
                    continue;
                }
                if (!interactive && string.IsNullOrEmpty(S.DiscordAccessToken))
                {
                    SetStatus("Not connected — press Connect in Settings");
                    await Task.Delay(3000, ct);
                    continue;
                }
                await ConnectPipe(ct);
                await Auth(interactive, ct);
                // Cleared after the first successful authorization so reconnects reuse the saved
                // token instead of prompting again.
                interactive = false;
                await Subscribe();
                SetStatus("Connected");
                while (Connected && !ct.IsCancellationRequested) await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Disconnect(ex.Message);
                // A failed interactive attempt is not repeated; the user has to press Connect
                // again.
                interactive = false;
            }
            try { await Task.Delay(8000, ct); } catch { break; }
        }
    }

    private async Task ConnectPipe(CancellationToken ct)
    {
        Disconnect("Connecting…");
        // Tries discord-ipc-0 through discord-ipc-9 at 250 ms each and keeps the first that
        // connects, so giving up takes about 2.5 seconds at worst.
        for (int i = 0; i < 10; i++)
        {
            var p = new NamedPipeClientStream(".", $"discord-ipc-{i}",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await p.ConnectAsync(250, ct); _pipe = p; break; }
            catch { p.Dispose(); }
        }
        if (_pipe == null) throw new IOException("Discord is not running");
        Connected = true;
        _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The reader starts before the handshake because READY only arrives through ReadLoop and
        // Handle.
        _ = Task.Run(() => ReadLoop(_pipe, ct));
        await Write(0, new JsonObject { ["v"] = 1, ["client_id"] = S.DiscordClientId.Trim() });
        if (await Task.WhenAny(_ready.Task, Task.Delay(5000, ct)) != _ready.Task)
            throw new IOException("Discord did not answer");
    }

    private async Task Auth(bool interactive, CancellationToken ct)
    {
        if (!interactive && !string.IsNullOrEmpty(S.DiscordAccessToken))
        {
            // Refreshes ahead of time when the token expires within five minutes, e.g. three
            // minutes left triggers a refresh before AUTHENTICATE.
            if (S.DiscordTokenExpires < DateTime.UtcNow.AddMinutes(5)
                && !string.IsNullOrEmpty(S.DiscordRefreshToken))
                await Exchange("refresh_token", S.DiscordRefreshToken);
            // Any AUTHENTICATE failure gets one refresh and one retry; a second failure propagates
            // to Loop, which disconnects and retries later.
            try { await Authenticate(); return; }
            catch
            {
                // Access grant revoked — refresh once and retry.
                if (string.IsNullOrEmpty(S.DiscordRefreshToken)) throw;
                await Exchange("refresh_token", S.DiscordRefreshToken);
                await Authenticate();
                return;
            }
        }
        if (!interactive) throw new IOException("Not authorized");
        SetStatus("Approve BlendIsland in Discord…");
        // Two minutes gives the user time to approve the prompt in the Discord client; the
        // returned code is then exchanged over HTTPS for tokens.
        var r = await Command("AUTHORIZE", new JsonObject
        {
            ["client_id"] = S.DiscordClientId.Trim(),
            ["scopes"] = new JsonArray("rpc", "rpc.voice.read", "rpc.voice.write", "rpc.notifications.read")
        }, TimeSpan.FromMinutes(2));
        var code = r.GetProperty("code").GetString()!;
        await Exchange("authorization_code", code);
        await Authenticate();
    }

    private async Task Exchange(string grant, string value)
    {
        var form = new Dictionary<string, string>
        {
            ["client_id"] = S.DiscordClientId.Trim(),
            ["client_secret"] = S.DiscordClientSecret.Trim(),
            ["grant_type"] = grant,
            [grant == "refresh_token" ? "refresh_token" : "code"] = value
        };
        if (!string.IsNullOrWhiteSpace(S.DiscordRedirectUri))
            form["redirect_uri"] = S.DiscordRedirectUri.Trim();
        using var resp = await Http.PostAsync("https://discord.com/api/oauth2/token",
            new FormUrlEncodedContent(form));
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new IOException("Token exchange failed: " + text);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var access = root.GetProperty("access_token").GetString()!;
        // A missing refresh_token is saved as an empty string, which turns off the
        // refresh-and-retry path in Auth.
        var refresh = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() ?? "" : "";
        var expires = DateTime.UtcNow.AddSeconds(
            root.TryGetProperty("expires_in", out var ei) ? ei.GetInt32() : 3600);
        // Awaiting the UI-thread write ensures the following Authenticate reads the new access
        // token.
        await _ui.InvokeAsync(() =>
        {
            S.DiscordAccessToken = access;
            S.DiscordRefreshToken = refresh;
            S.DiscordTokenExpires = expires;
            S.Save();
        });
    }

    private async Task Authenticate()
    {
        var r = await Command("AUTHENTICATE", new JsonObject
        {
            ["access_token"] = S.DiscordAccessToken
        });
        Authenticated = true;
        // A global_name that is null or not a string falls back to username.
        if (r.TryGetProperty("user", out var user))
            UserName = user.TryGetProperty("global_name", out var gn) && gn.ValueKind == JsonValueKind.String
                ? gn.GetString()
                : user.GetProperty("username").GetString();
    }

    private async Task Subscribe()
    {
        var vs = await Command("GET_VOICE_SETTINGS", new JsonObject());
        ReadVoice(vs);
        await Command("SUBSCRIBE", new JsonObject(), "VOICE_SETTINGS_UPDATE");
        await Command("SUBSCRIBE", new JsonObject(), "VOICE_CHANNEL_SELECT");
        // A failed notification subscription is ignored; voice tracking still works without it.
        try { await Command("SUBSCRIBE", new JsonObject(), "NOTIFICATION_CREATE"); } catch { /* scope optional */ }
        await RefreshChannel();
    }

    private async Task RefreshChannel()
    {
        try
        {
            var ch = await Command("GET_SELECTED_VOICE_CHANNEL", new JsonObject());
            // A null or non-object reply, or one without a name, means no channel is selected.
            VoiceChannel = ch.ValueKind == JsonValueKind.Object
                && ch.TryGetProperty("name", out var n) ? n.GetString() : null;
            if (VoiceChannel == "") VoiceChannel = "Call";
        }
        catch { VoiceChannel = null; }
        Raise();
    }

    private void ReadVoice(JsonElement d)
    {
        // Only fields present in the payload change, so a partial update keeps the other flag.
        if (d.TryGetProperty("mute", out var m)) Mute = m.GetBoolean();
        if (d.TryGetProperty("deaf", out var dp)) Deaf = dp.GetBoolean();
        Raise();
    }

    /// <summary>
    /// async void with exceptions caught inside, since no caller awaits it; the new state is taken
    /// from Discord's reply rather than flipped locally.
    /// </summary>
    public async void ToggleMute()
    {
        if (!Authenticated) return;
        try
        {
            var r = await Command("SET_VOICE_SETTINGS", new JsonObject { ["mute"] = !Mute });
            ReadVoice(r);
        }
        catch { }
    }

    public async void ToggleDeaf()
    {
        if (!Authenticated) return;
        try
        {
            var r = await Command("SET_VOICE_SETTINGS", new JsonObject { ["deaf"] = !Deaf });
            ReadVoice(r);
        }
        catch { }
    }

    /// <summary>
    /// Overload that takes the event before the timeout and forwards with the arguments reordered.
    /// </summary>
    private Task<JsonElement> Command(string cmd, JsonObject? args, string? evt = null, TimeSpan? timeout = null)
        => Command(cmd, args, timeout, evt);

    private async Task<JsonElement> Command(string cmd, JsonObject? args,
        TimeSpan? timeout, string? evt = null)
    {
        var nonce = Guid.NewGuid().ToString();
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a reply arriving at once still finds its waiter.
        _pending[nonce] = tcs;
        var msg = new JsonObject { ["cmd"] = cmd, ["args"] = args, ["nonce"] = nonce };
        if (evt != null) msg["evt"] = evt;
        await Write(1, msg);
        // Defaults to 10 seconds. After a timeout, a late reply no longer matches a nonce and is
        // dropped by Handle.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(10)));
        _pending.TryRemove(nonce, out _);
        if (done != tcs.Task) throw new IOException("Discord timeout (" + cmd + ")");
        // Rethrows an ERROR reply or Disconnect's exception as this command's failure.
        return await tcs.Task;
    }

    private async Task Write(int op, JsonObject payload)
    {
        // The pipe is captured once; if Disconnect disposes it mid-write, the write throws instead
        // of hitting a null reference.
        var pipe = _pipe ?? throw new IOException("Not connected");
        var body = System.Text.Encoding.UTF8.GetBytes(payload.ToJsonString());
        // Frame layout is a 4-byte opcode, a 4-byte body length in machine byte order, then UTF-8
        // JSON; e.g. a 20-byte body gives a 28-byte frame.
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        await _writeLock.WaitAsync();
        try { await pipe.WriteAsync(frame); await pipe.FlushAsync(); }
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoop(NamedPipeClientStream pipe, CancellationToken ct)
    {
        var header = new byte[8];
        try
        {
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                // ReadExactlyAsync throws at end of stream, which ends the loop through the catch.
                await pipe.ReadExactlyAsync(header, ct);
                int op = BitConverter.ToInt32(header, 0);
                int len = BitConverter.ToInt32(header, 4);
                var buf = new byte[len];
                await pipe.ReadExactlyAsync(buf, ct);
                // Opcode 3 is a ping, and its body is echoed back as an opcode 4 pong.
                if (op == 3) { await Write(4, JsonNode.Parse(buf)!.AsObject()); continue; }
                if (op == 2) break; // close
                // Other opcodes are skipped only after their body is read, which keeps the stream
                // aligned on frame boundaries.
                if (op != 1) continue;
                using var doc = JsonDocument.Parse(buf);
                // Clone detaches the element from the document that is disposed at the end of this
                // iteration.
                Handle(doc.RootElement.Clone());
            }
        }
        catch { }
        // Only the reader of the current pipe disconnects, so a stale reader cannot tear down a
        // newer connection.
        if (_pipe == pipe) Disconnect("Discord disconnected");
    }

    private void Handle(JsonElement msg)
    {
        var cmd = msg.TryGetProperty("cmd", out var c) ? c.GetString() : null;
        var evt = msg.TryGetProperty("evt", out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;
        var data = msg.TryGetProperty("data", out var d) ? d : default;
        // A reply with a known nonce completes its waiter and is not also handled as an event.
        if (msg.TryGetProperty("nonce", out var nn) && nn.ValueKind == JsonValueKind.String
            && _pending.TryRemove(nn.GetString()!, out var tcs))
        {
            if (evt == "ERROR")
                tcs.TrySetException(new IOException(
                    data.ValueKind == JsonValueKind.Object && data.TryGetProperty("message", out var m)
                        ? m.GetString()! : "Discord error"));
            else
                tcs.TrySetResult(data);
            return;
        }
        if (cmd != "DISPATCH") return;
        switch (evt)
        {
            case "READY": _ready?.TrySetResult(true); break;
            case "VOICE_SETTINGS_UPDATE": ReadVoice(data); break;
            // Not awaited because its reply must be read by this same ReadLoop; awaiting here
            // would stall the reader until the command timed out.
            case "VOICE_CHANNEL_SELECT": _ = RefreshChannel(); break;
            case "NOTIFICATION_CREATE":
                var note = new DiscordNotification(Str(data, "title"), Str(data, "body"),
                    data.TryGetProperty("icon_url", out var ic) ? ic.GetString() : null,
                    DateTime.Now);
                _ui.BeginInvoke(() =>
                {
                    Recent.Insert(0, note);
                    // Drops the oldest entry once a sixth arrives.
                    if (Recent.Count > 5) Recent.RemoveAt(Recent.Count - 1);
                    Notification?.Invoke(note);
                    StateChanged?.Invoke();
                });
                break;
        }
    }

    /// <summary>
    /// Returns an empty string for a non-object element or a missing or non-string property.
    /// </summary>
    private static string Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Can run repeatedly; without a pipe it only resets the flags and status. Waiters are failed
    /// before the clear so none waits until its timeout.
    /// </summary>
    private void Disconnect(string status)
    {
        var p = _pipe;
        _pipe = null;
        try { p?.Dispose(); } catch { }
        foreach (var t in _pending.Values) t.TrySetException(new IOException(status));
        _pending.Clear();
        Connected = Authenticated = false;
        VoiceChannel = null;
        SetStatus(status);
    }

    private void SetStatus(string s) { Status = s; Raise(); }
    /// <summary>
    /// BeginInvoke queues the event on the UI thread without blocking the background caller.
    /// </summary>
    private void Raise() => _ui.BeginInvoke(() => StateChanged?.Invoke());
}
