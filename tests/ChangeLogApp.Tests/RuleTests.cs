/*
 * Checks the rules under the jobs. Most tests call the services directly in this process, using
 * AppRun only for its fresh folder; the last two start the app to see how it answers bad messages.
 */
using ChangeLogApp.Models;
using ChangeLogApp.Services;
using Microsoft.Data.Sqlite;

namespace ChangeLogApp.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    private readonly AppRun _app = new();
    private readonly DatabaseService _db = new();

    private static ChangelogEntryItem Item(string type, string description) => new() { Type = type, Description = description };

    [Fact]
    public void ItemsAreMappedTrimmedFilteredAndRenumberedOnUpdate()
    {
        // Add trims the version and title, and each item type is matched after trimming and
        // ignoring case. The unknown type and the blank description are both dropped, so one item
        // survives.
        _db.LoadDatabase(_app.PathOf("rules.chlog"));
        _db.AddEntry(new ChangelogEntry
        {
            Version = " 1.0 ",
            Title = " First ",
            Items = [Item(" type 2 ", " Two "), Item("Unknown", "Dropped"), Item(Strings.x(), "  ")]
        });

        var entry = Assert.Single(_db.GetAllEntries());
        Assert.Equal(("1.0", "First"), (entry.Version, entry.Title));
        var item = Assert.Single(entry.Items);
        Assert.Equal((Strings.Y(), "Two"), (item.Type, item.Description));

        // On update the blank middle item is dropped and the rest are renumbered without a gap:
        // SortOrder 0 and 1, not 0 and 2.
        entry.Items = [Item(Strings.x(), "A"), Item(Strings.y(), " "), Item(Strings.Z(), "C")];
        _db.UpdateEntry(entry);

        Assert.Equal([(0, "A"), (1, "C")], Assert.Single(_db.GetAllEntries()).Items.Select(i => (i.SortOrder, i.Description)));
    }

    [Fact]
    public void EntriesWithoutItemRowsShowTheirOwnTypeAndAreNewestFirst()
    {
        _db.LoadDatabase(_app.PathOf("rules.chlog"));
        // This entry has no items but its own Type and Description, which come back as one item
        // with the type mapped.
        _db.AddEntry(new ChangelogEntry { Date = new DateTime(2026, 1, 1), Title = "Legacy", Type = "type 3", Description = "Own text" });
        _db.AddEntry(new ChangelogEntry { Date = new DateTime(2026, 2, 1), Title = "Earlier", CreatedAt = new DateTime(2026, 2, 1, 8, 0, 0) });
        _db.AddEntry(new ChangelogEntry { Date = new DateTime(2026, 2, 1), Title = "Later", CreatedAt = new DateTime(2026, 2, 1, 9, 0, 0) });

        var entries = _db.GetAllEntries();

        // Newest date first; the two entries on the same date are ordered by CreatedAt, newest
        // first.
        Assert.Equal(["Later", "Earlier", "Legacy"], entries.Select(entry => entry.Title));
        var item = Assert.Single(entries[2].Items);
        Assert.Equal((Strings.y(), "Own text"), (item.Type, item.Description));
    }

    [Fact]
    public void OlderFileIsUpgradedAndKeepsItsRows()
    {
        var path = _app.PathOf("older.chlog");
        // Builds a file in an older layout: no Title column and no item rows, only the entry's own
        // Type and Description.
        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE Entries (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Date TEXT NOT NULL, Version TEXT NOT NULL,
                    Type TEXT NOT NULL, Description TEXT NOT NULL, CreatedAt TEXT NOT NULL);
                INSERT INTO Entries (Date, Version, Type, Description, CreatedAt)
                    VALUES ('2020-05-01 00:00:00', '0.9', 'Type 1', 'Old text', '2020-05-01 10:00:00');
                """;
            command.ExecuteNonQuery();
        }

        _db.LoadDatabase(path);
        _db.AddEntry(new ChangelogEntry { Date = new DateTime(2026, 1, 1), Title = "New", Items = [Item(Strings.Z(), "New text")] });

        var entries = _db.GetAllEntries();
        // After loading upgrades the file, the old row gets an empty title and keeps its text as a
        // single item.
        Assert.Equal(["New", ""], entries.Select(entry => entry.Title));
        Assert.Equal(["New text", "Old text"], entries.Select(entry => Assert.Single(entry.Items).Description));
    }

    [Fact]
    public void RecentFilesAreNewestFirstAtMostTenAndOncePerPath()
    {
        // RecentFilesService keeps its list under XDG_DATA_HOME, here the fresh folder, in
        // ChangeLogApp/recent_files.json.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _app.Home);
        var recent = new RecentFilesService();
        for (var i = 0; i < 12; i++)
            recent.AddOrUpdate(_app.PathOf($"file{i}.chlog"));
        // The twelve adds keep file11 down to file2, which is ten paths. FILE5.CHLOG matches file5
        // ignoring case, so it replaces that record with its own spelling and moves to the front.
        recent.AddOrUpdate(_app.PathOf("FILE5.CHLOG"));

        var paths = recent.GetRecentFiles().Select(file => file.FullPath).ToList();
        Assert.Equal(10, paths.Count);
        Assert.Equal([_app.PathOf("FILE5.CHLOG"), _app.PathOf("file11.chlog")], paths.Take(2));
        Assert.DoesNotContain(_app.PathOf("file5.chlog"), paths);
        Assert.DoesNotContain(_app.PathOf("file1.chlog"), paths);

        File.WriteAllText(Path.Combine(_app.Home, "ChangeLogApp", "recent_files.json"), "{ not a list");
        // A list file that is not valid JSON reads as no recent files rather than an error.
        Assert.Empty(recent.GetRecentFiles());
    }

    [Fact]
    public void EntryErrorsAnswerErrorOrChangeNothing()
    {
        _db.LoadDatabase(_app.PathOf("rules.chlog"));
        _db.AddEntry(new ChangelogEntry { Title = "Kept", Items = [Item(Strings.x(), "Kept")] });
        _db.UnloadDatabase();

        var lines = _app.Start($$"""{"action":"openFileByPath","path":"{{_app.PathOf("rules.chlog")}}"}""",
            """{"action":"updateEntry","data":{"id":99,"title":"Missing"}}""",
            """{"action":"deleteEntry"}""",
            """{"action":"deleteEntry","id":99}""");

        // The three bad messages after the open give only two lines: an error, and a state with
        // the one entry unchanged.
        Assert.Equal(3, lines.Count);
        Assert.NotNull(lines[1]["error"]);
        Assert.Equal("Kept", (string?)Assert.Single(lines[2]["entries"]!)["Title"]);
    }

    [Fact]
    public void ControllerAnswersBadMessagesAndActionsWithoutAFile()
    {
        // Each message gets exactly one line: an error for the unknown and malformed ones, and a
        // warning for backup and restore without an open file.
        var lines = _app.Start("""{"action":"unknown"}""", "not json", """{"action":"backup"}""", """{"action":"restore"}""");

        Assert.Equal(4, lines.Count);
        Assert.Equal("Unknown action: unknown", (string?)lines[0]["error"]);
        Assert.NotNull(lines[1]["error"]);
        Assert.All(lines.Skip(2), line => Assert.Equal(("warning", "Please open a file first."), ((string?)line["kind"], (string?)line["message"])));
    }
}
