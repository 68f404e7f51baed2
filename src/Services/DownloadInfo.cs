/*
 * Holds the live progress of one download (name, size, speed, optional percent) plus its temp path
 * and creation-time timestamps.
 */
namespace BlendIsland.Services;

public sealed class DownloadInfo
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public double Speed { get; set; }
    public double? Percent { get; set; }
    public DateTime Started { get; init; } = DateTime.Now;
    public string TempPath { get; init; } = "";
    public bool IsStore { get; init; }
    internal DateTime LastGrowth = DateTime.Now;
}
