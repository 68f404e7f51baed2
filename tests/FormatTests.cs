/*
 * Pins how download sizes and Discord shortcut names are turned into display text, by checking
 * fixed inputs against the exact strings expected.
 */
using BlendIsland.Services;
using Xunit;

namespace BlendIsland.Tests;

public class FormatTests
{
    [Fact]
    public void DownloadSizesUseTheLargestUnitUnder1024()
    {
        Assert.Equal("1023 B", DownloadWatcher.FormatSize(1023));
        // 1536 / 1024 = 1.5, so the size gets one decimal place in KB, while 1023 stays in whole
        // bytes.
        Assert.Equal("1.5 KB", DownloadWatcher.FormatSize(1536));
        Assert.Equal("5.0 MB", DownloadWatcher.FormatSize(5 * 1024 * 1024));
        Assert.Equal("2.5 GB", DownloadWatcher.FormatSize(2.5 * 1024 * 1024 * 1024));
    }

    [Fact]
    public void DiscordShortcutsDropTheDOfADigit()
    {
        // A D just before a digit is dropped, but the M in Ctrl+M stays.
        Assert.Equal("Ctrl+5", DiscordKeys.Pretty("Ctrl+D5"));
        Assert.Equal("5", DiscordKeys.Pretty("D5"));
        Assert.Equal("Ctrl+M", DiscordKeys.Pretty("Ctrl+M"));
    }
}
