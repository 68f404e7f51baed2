using BlendIsland.Services;
using Xunit;

namespace BlendIsland.Tests;

public class TodoTests
{
    static TodoStore Fresh()
    {
        // Deleting the file first keeps tasks from earlier tests out of the new store.
        File.Delete(Path.Combine(AppSettings.Folder, "todo.json"));
        return new TodoStore();
    }

    [Fact]
    public void TasksAreSavedAndReadBack()
    {
        var store = Fresh();
        var nine = DateTime.Today.AddHours(9);
        store.Add(new TodoItem { Text = "Call Ana", Start = nine, End = nine.AddHours(1) });
        store.Add(new TodoItem { Text = "Pay rent" });
        store.Items[1].Done = true;     // saved through the item's change event

        // A new store reads the file, which shows that both Add and the later Done change were
        // written.
        var back = new TodoStore().Items;
        Assert.Equal(new[] { "Call Ana", "Pay rent" }, back.Select(i => i.Text));
        Assert.Equal((nine, nine.AddHours(1)), (back[0].Start, back[0].End));
        Assert.True(back[1].Done);
    }

    [Fact]
    public void TaskFinishedBeforeTodayIsDroppedOnLoad()
    {
        var store = Fresh();
        // Setting Done keeps the stamp from yesterday, so this task counts as finished before
        // today and is dropped on reload. The task finished today stays.
        store.Add(new TodoItem { Text = "old", DoneAt = DateTime.Today.AddDays(-1), Done = true });
        store.Add(new TodoItem { Text = "today", Done = true });
        store.Add(new TodoItem { Text = "open" });
        Assert.Equal(new[] { "today", "open" }, new TodoStore().Items.Select(i => i.Text));
    }

    [Fact]
    public void DoneKeepsItsFirstStampAndUncheckingClearsIt()
    {
        var first = new DateTime(2024, 5, 1, 8, 0, 0);
        var t = new TodoItem { DoneAt = first };
        // Done keeps a stamp that is already set. Unchecking clears it, and checking again gives a
        // newer stamp.
        t.Done = true;
        Assert.Equal(first, t.DoneAt);
        t.Done = false;
        Assert.Null(t.DoneAt);
        t.Done = true;
        Assert.True(t.DoneAt > first);
    }

    [Fact]
    public void TimeTextShowsStartAndOrEnd()
    {
        var start = DateTime.Today.AddHours(9).AddMinutes(5);
        var end = DateTime.Today.AddHours(17).AddMinutes(30);
        // Times show as 24-hour hours and minutes. With only End the text reads "until", and with
        // neither time it is empty.
        Assert.Equal("09:05 – 17:30", new TodoItem { Start = start, End = end }.TimeText);
        Assert.Equal("09:05", new TodoItem { Start = start }.TimeText);
        Assert.Equal("until 17:30", new TodoItem { End = end }.TimeText);
        Assert.Equal("", new TodoItem().TimeText);
    }
}
