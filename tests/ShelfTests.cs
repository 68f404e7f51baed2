/*
 * Checks that a ShelfStore built with true starts with no items and also clears the list saved in
 * shelf.json. The file that list named stays on disk.
 */
using System.Text.Json;
using BlendIsland.Services;
using Xunit;

namespace BlendIsland.Tests;

public class ShelfTests
{
    [Fact]
    public void StartEmptyEmptiesTheSavedShelf()
    {
        var file = Path.Combine(AppSettings.Folder, "shelf.json");
        var shelved = Path.Combine(TestSetup.Home, "report.txt");
        File.WriteAllText(shelved, "x");
        File.WriteAllText(file, JsonSerializer.Serialize(new[] { shelved }));

        Assert.Empty(new ShelfStore(true).Items);
        Assert.Empty(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file))!);
        Assert.True(File.Exists(shelved));
    }
}
