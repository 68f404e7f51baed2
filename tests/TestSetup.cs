using System.Globalization;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the settings folder and the stand-in server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlendIsland.Tests;

static class TestSetup
{
    /// Fresh home for this run; AppSettings.Folder lands under it, never in the user's own.
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "blendisland-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that doesn't exist yet, so .config is made first.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Home, true);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (!AppSettings.Folder.StartsWith(Home + Path.DirectorySeparatorChar))
            throw new InvalidOperationException("settings folder not redirected: " + AppSettings.Folder);
        Directory.CreateDirectory(AppSettings.Folder);
    }
}
