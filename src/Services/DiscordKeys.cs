/*
 * Keeps the app's copy of Discord's mute and deafen state. It changes that state in two ways: by
 * sending the configured shortcuts as synthetic keystrokes, and by watching real keystrokes
 * through a global low-level keyboard hook. Start installs the hook and Stop or Dispose removes
 * it. While the hook is installed, Hook checks each physical key-down against the mute and deafen
 * shortcuts in App.Settings and flips the same flags that ToggleMute and ToggleDeaf flip. PollCall
 * sets InCall from the Windows microphone consent registry, and every state change raises Changed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace BlendIsland.Services;

public sealed class DiscordKeys : IDisposable
{
    private const uint KEYUP = 2;
    /// <summary>
    /// Held in a field so the delegate handed to SetWindowsHookEx stays reachable and is not
    /// garbage-collected while the hook is installed.
    /// </summary>
    private readonly HookProc _proc;
    private IntPtr _hook;
    public bool Muted { get; private set; }
    public bool InCall { get; private set; }
    public bool Deaf { get; private set; }

    public event Action? Changed;

    public DiscordKeys() => _proc = Hook;

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint mapType);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vk, scan, flags, time; public UIntPtr extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort vk, scan; public uint flags, time; public UIntPtr extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint data, flags, time; public UIntPtr extra; }
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    private delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr mod, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string name);

    public static bool DiscordRunning => Process.GetProcessesByName("Discord").Length > 0;

    public void Start()
    {
        if (_hook != IntPtr.Zero) return;
        // Hook id 13 is WH_KEYBOARD_LL, and thread 0 makes it global; the check above stops a
        // second call from overwriting a live handle.
        _hook = SetWindowsHookEx(13, _proc, GetModuleHandle(null!), 0);
    }

    /// <summary>
    /// The handle is cleared even after unhooking, so Start can install a fresh hook later.
    /// </summary>
    public void Stop() { if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }

    public void ToggleMute()
    {
        Send(App.Settings.DiscordMuteKey);
        // Muting while deafened clears both flags instead of toggling Muted alone; FlipMuteIcon
        // and Hook apply the same rule.
        if (Deaf) { Deaf = false; Muted = false; }
        else Muted = !Muted;
        Changed?.Invoke();
    }
    public void ToggleDeaf()
    {
        Send(App.Settings.DiscordDeafKey);
        Deaf = !Deaf;
        Changed?.Invoke();
    }
    /// <summary>
    /// Clears only the local flags and sends no keys; InCall is left as it is.
    /// </summary>
    public void Reset() { Muted = Deaf = false; Changed?.Invoke(); }

    /// <summary>
    /// Same state change as ToggleMute, but no keystroke is sent.
    /// </summary>
    public void FlipMuteIcon()
    {
        if (Deaf) { Deaf = false; Muted = false; }
        else Muted = !Muted;
        Changed?.Invoke();
    }
    public void FlipDeafIcon()
    {
        Deaf = !Deaf;
        Changed?.Invoke();
    }

    /// <summary>
    /// Modifier names become flags and any other part is parsed as a Keys name, ignoring case; a
    /// lone digit gets a "D" prefix, so "Ctrl+Shift+5" yields D5 with Control|Shift. An unknown
    /// name returns false, and so does a shortcut made only of modifiers, because key stays 0.
    /// </summary>
    public static bool TryParse(string text, out Keys key, out Keys mods)
    {
        key = 0; mods = 0;
        foreach (var p in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            switch (p.ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= Keys.Control; break;
                case "shift": mods |= Keys.Shift; break;
                case "alt": mods |= Keys.Alt; break;
                default:
                    if (!Enum.TryParse(p.Length == 1 && char.IsDigit(p[0]) ? "D" + p : p, true, out key)) return false; break;
            }
        return key != 0;
    }

    public static void Send(string shortcut)
    {
        // Type 1 is INPUT_KEYBOARD; map type 0 turns the virtual key into its scan code.
        static INPUT Key(ushort vk, bool up) => new()
        {
            type = 1,
            u = new() { ki = new() { vk = vk, scan = (ushort)MapVirtualKey(vk, 0), flags = up ? KEYUP : 0 } },
        };
        // A shortcut that does not parse sends nothing.
        if (!TryParse(shortcut, out var k, out var m)) return;
        var mods = new List<ushort>();
        // Modifiers are sent as the left-hand keys: 0xA2 left Ctrl, 0xA0 left Shift, 0xA4 left
        // Alt.
        if (m.HasFlag(Keys.Control)) mods.Add(0xA2);
        if (m.HasFlag(Keys.Shift)) mods.Add(0xA0);
        if (m.HasFlag(Keys.Alt)) mods.Add(0xA4);
        var down = new List<INPUT>();
        foreach (var v in mods) down.Add(Key(v, false));
        down.Add(Key((ushort)k, false));
        var up = new List<INPUT> { Key((ushort)k, true) };
        // Releases are reversed, so "Ctrl+Shift+M" presses Ctrl, Shift, M and releases M, Shift,
        // Ctrl.
        for (var i = mods.Count - 1; i >= 0; i--) up.Add(Key(mods[i], true));
        var size = Marshal.SizeOf<INPUT>();
        SendInput((uint)down.Count, down.ToArray(), size);
        // The 40 ms pause keeps the keys held briefly before the release batch is sent.
        Thread.Sleep(40);
        SendInput((uint)up.Count, up.ToArray(), size);
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private IntPtr Hook(int code, IntPtr w, IntPtr l)
    {
        // Only WM_KEYDOWN (0x100) and WM_SYSKEYDOWN (0x104, keys pressed with Alt) are examined;
        // negative codes are passed on untouched.
        if (code >= 0 && (w == 0x100 || w == 0x104))
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(l);
            // Flag 0x10 marks injected input, so keystrokes from Send are ignored here and
            // ToggleMute does not flip the state twice.
            if ((k.flags & 0x10) == 0)
            {
                if (Matches(App.Settings.DiscordMuteKey))
                {
                    if (Deaf) { Deaf = false; Muted = false; }
                    else Muted = !Muted;
                    Changed?.Invoke();
                }
                else if (Matches(App.Settings.DiscordDeafKey))
                {
                    Deaf = !Deaf;
                    Changed?.Invoke();
                }
            }

            // The main key and the exact modifier set must both match, so an extra held Ctrl fails
            // the check; the generic modifier codes accept either side.
            bool Matches(string shortcut) =>
                TryParse(shortcut, out var key, out var mods) && (uint)key == k.vk
                && mods.HasFlag(Keys.Control) == Down(0x11)
                && mods.HasFlag(Keys.Shift) == Down(0x10)
                && mods.HasFlag(Keys.Alt) == Down(0x12);
        }
        // Every event is forwarded, so the keystroke still reaches Discord and other programs.
        return CallNextHookEx(_hook, code, w, l);
    }


    /// <summary>
    /// Changed fires only when InCall actually changes.
    /// </summary>
    public void PollCall()
    {
        var now = DiscordUsesMic();
        if (now == InCall) return;
        InCall = now;
        Changed?.Invoke();
    }

    /// <summary>
    /// Gathers the executable paths of running Discord processes, then looks for matching subkeys
    /// under the NonPackaged microphone consent key.
    /// </summary>
    private static bool DiscordUsesMic()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");
            if (key is null) return false;

            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcessesByName("Discord"))
            {
                // MainModule can throw for a process that cannot be inspected; that process is
                // skipped.
                try { if (p.MainModule?.FileName is { } f) paths.Add(f); } catch { }
                p.Dispose();
            }
            if (paths.Count == 0) return false;

            foreach (var name in key.GetSubKeyNames())
            {
                if (name.IndexOf("discord", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Subkey names use '#' in place of '\', so "C:#Apps#Discord.exe" is compared as
                // "C:\Apps\Discord.exe".
                if (!paths.Contains(name.Replace('#', '\\'))) continue;
                using var sub = key.OpenSubKey(name);
                // Stop == 0 with Start > 0 means the app is still holding the mic.
                if (sub?.GetValue("LastUsedTimeStop") is long stop && stop == 0
                    && sub.GetValue("LastUsedTimeStart") is long start && start > 0) return true;
            }
        }
        catch { }
        // Any failure in the registry or process code counts as not in a call.
        return false;
    }

    /// <summary>
    /// Drops the D from a trailing digit key for display: "Ctrl+D5" becomes "Ctrl+5" and "D7"
    /// becomes "7".
    /// </summary>
    public static string Pretty(string shortcut) =>
        Regex.Replace(shortcut, @"(^|\+)D(\d)$", "$1$2");

    public void Dispose() => Stop();
}
