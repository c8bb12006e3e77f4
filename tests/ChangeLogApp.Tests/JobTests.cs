/*
 * Drives the program end to end, one test per job. Each test builds .chlog files through
 * DatabaseService and starts the app with JSON messages on its input; a plain line after newFile,
 * openFile, backup or restore is the path answered to the file dialog. The test then checks the
 * state and message lines printed back. Each test gets its own AppRun and so its own home folder.
 */
using System.Xml.Linq;
using ChangeLogApp.Models;
using ChangeLogApp.Services;
using Newtonsoft.Json.Linq;

namespace ChangeLogApp.Tests;

/// <summary>
/// One test a job, through the program as it is started and used.
/// </summary>
public class JobTests
{
    private readonly AppRun _app = new();

    /// <summary>
    /// A run can print several state lines, and the last one reflects every message sent.
    /// </summary>
    private static JObject LastState(List<JObject> lines) => lines.Last(line => (string?)line["action"] == "state");

    private static string[] Titles(JObject state) => state["entries"]!.Select(entry => (string)entry["Title"]!).ToArray();

    private static string[] RecentPaths(JObject state) => state["recentFiles"]!.Select(file => (string)file["FullPath"]!).ToArray();

    /// <summary>
    /// Creates or fills the file in this process; each title becomes an entry dated today with one
    /// item of the first type, whose description repeats the title.
    /// </summary>
    private string MakeFile(string name, params string[] titles)
    {
        var path = _app.PathOf(name);
        var db = new DatabaseService();
        db.LoadDatabase(path);
        foreach (var title in titles)
            db.AddEntry(new ChangelogEntry { Date = DateTime.Today, Title = title, Items = [new() { Type = Strings.x(), Description = title }] });
        db.UnloadDatabase();
        return path;
    }

    [Fact]
    public void GetStateWithNoFileOpen()
    {
        var state = Assert.Single(_app.Start("""{"action":"getState"}"""));

        Assert.Equal("state", (string?)state["action"]);
        Assert.False((bool)state["isFileOpen"]!);
        Assert.Empty((JArray)state["entries"]!);
    }

    [Fact]
    public void NewFileIsCreatedOpenedAndFirstAmongRecentFiles()
    {
        var older = MakeFile("older.chlog");

        // The older file is opened first only so that it is already in the recent list; the bare
        // path "release" is the dialog answer, and the app adds the .chlog extension.
        var state = LastState(_app.Start($$"""{"action":"openFileByPath","path":"{{older}}"}""",
            """{"action":"newFile"}""", _app.PathOf("release")));

        var created = _app.PathOf("release.chlog");
        Assert.True(File.Exists(created));
        Assert.True((bool)state["isFileOpen"]!);
        Assert.Equal("release", (string?)state["fileName"]);
        // Recent files are newest first, so the created file comes before the one opened earlier.
        Assert.Equal([created, older], RecentPaths(state));
    }

    [Fact]
    public void OpenFileThroughTheDialog()
    {
        var path = MakeFile("old.chlog", "Old");

        // Opening through the dialog prints only the resulting state, and fileName drops the
        // extension.
        var state = Assert.Single(_app.Start("""{"action":"openFile"}""", path));

        Assert.Equal("old", (string?)state["fileName"]);
        Assert.Equal(["Old"], Titles(state));
    }

    [Fact]
    public void OpenFileByPathAndAPathThatNoLongerExists()
    {
        var path = MakeFile("old.chlog", "Old");
        var open = $$"""{"action":"openFileByPath","path":"{{path}}"}""";

        var state = Assert.Single(_app.Start(open));
        Assert.Equal(["Old"], Titles(state));
        Assert.Equal([path], RecentPaths(state));

        // Both runs share one home folder, so the second run still has the path in its recent
        // list. With the file gone, it answers a message and then a state with no file open and
        // the path removed.
        File.Delete(path);
        var lines = _app.Start(open);
        Assert.Equal("File no longer exists.", (string?)lines[0]["message"]);
        Assert.False((bool)lines[1]["isFileOpen"]!);
        Assert.Empty(RecentPaths(lines[1]));
    }

    [Fact]
    public void CloseFile()
    {
        var path = MakeFile("old.chlog", "Old");

        var state = LastState(_app.Start($$"""{"action":"openFileByPath","path":"{{path}}"}""", """{"action":"closeFile"}"""));

        Assert.False((bool)state["isFileOpen"]!);
        Assert.Empty(Titles(state));
        // Closing keeps the file among recent files, unlike deleteFile below.
        Assert.Equal([path], RecentPaths(state));
    }

    [Fact]
    public void DeleteFile()
    {
        var path = MakeFile("old.chlog", "Old");

        var state = LastState(_app.Start($$"""{"action":"openFileByPath","path":"{{path}}"}""", """{"action":"deleteFile"}"""));

        Assert.False(File.Exists(path));
        Assert.False((bool)state["isFileOpen"]!);
        Assert.Empty(RecentPaths(state));
    }

    [Fact]
    public void AddEntryWithItems()
    {
        var state = LastState(_app.Start("""{"action":"newFile"}""", _app.PathOf("first"),
            """{"action":"addEntry","data":{"date":"2026-12-01","version":"1.0","title":"First","items":[{"type":"Type 1","description":"One"},{"type":"Type 2","description":"Two"}]}}"""));

        var entry = Assert.Single(state["entries"]!);
        // The date comes back with a zero time of day, and the items keep the order they were sent
        // in.
        Assert.Equal("2026-12-01 00:00:00", (string?)entry["Date"]);
        Assert.Equal("1.0", (string?)entry["Version"]);
        Assert.Equal(["Type 1: One", "Type 2: Two"], entry["Items"]!.Select(item => $"{item["Type"]}: {item["Description"]}"));
    }

    [Fact]
    public void UpdateEntryReplacesItsItems()
    {
        var path = MakeFile("old.chlog", "Old");

        // Id 1 is the only entry MakeFile put in the fresh file; the single new item replaces the
        // old one instead of being added to it.
        var state = LastState(_app.Start($$"""{"action":"openFileByPath","path":"{{path}}"}""",
            """{"action":"updateEntry","data":{"id":1,"date":"2026-12-02","version":"1.1","title":"New","items":[{"type":"Type 3","description":"Three"}]}}"""));

        var entry = Assert.Single(state["entries"]!);
        Assert.Equal("New", (string?)entry["Title"]);
        Assert.Equal("Three", (string?)Assert.Single(entry["Items"]!)["Description"]);
    }

    [Fact]
    public void DeleteEntry()
    {
        var path = MakeFile("old.chlog", "First", "Second");

        // Id 1 is the first title added, so only the second remains.
        var state = LastState(_app.Start($$"""{"action":"openFileByPath","path":"{{path}}"}""", """{"action":"deleteEntry","id":1}"""));

        Assert.Equal(["Second"], Titles(state));
    }

    [Fact]
    public void BackupCopiesTheOpenFile()
    {
        var path = MakeFile("old.chlog", "Saved");
        var copy = _app.PathOf("copy.chlog");

        // The third line is the dialog answer naming the copy's path.
        var lines = _app.Start($$"""{"action":"openFileByPath","path":"{{path}}"}""", """{"action":"backup"}""", copy);

        Assert.Equal("Backup saved successfully", (string?)lines.Last()["message"]);
        var db = new DatabaseService();
        db.LoadDatabase(copy);
        Assert.Equal("Saved", Assert.Single(db.GetAllEntries()).Title);
        db.UnloadDatabase();
    }

    [Fact]
    public void RestoreBringsBackTheEntriesOfTheBackup()
    {
        var path = MakeFile("old.chlog", "Now");
        var backup = MakeFile("backup.chlog", "Then");

        // Restore reads the chosen backup into the open file: its name stays, and its entries
        // become the backup's.
        var state = LastState(_app.Start($$"""{"action":"openFileByPath","path":"{{path}}"}""", """{"action":"restore"}""", backup));

        Assert.Equal("old", (string?)state["fileName"]);
        Assert.Equal(["Then"], Titles(state));
    }

    [Fact]
    public void FileOnTheCommandLineIsOpenedAndTheAssociationRegistered()
    {
        var path = MakeFile("release.chlog", "Old");

        // The quoted path is the program argument; the empty line written for input produces
        // nothing.
        var state = Assert.Single(_app.StartWith($"\"{path}\""));

        Assert.True((bool)state["isFileOpen"]!);
        Assert.Equal("release", (string?)state["fileName"]);
        // Under mono the current-user registry is kept as folders of values.xml files in HOME with
        // lower-case key names, so the ProgId is lower-cased to find its command key.
        var classes = Path.Combine(_app.Home, ".mono", "registry", "CurrentUser", "software", "classes");
        var progId = XElement.Load(Path.Combine(classes, ".chlog", "values.xml")).Value;
        var command = XElement.Load(Path.Combine(classes, progId.ToLowerInvariant(), "shell", "open", "command", "values.xml")).Value;
        Assert.Contains(_app.Exe, command);
    }

    [Fact]
    public void OpenUrlIgnoresOtherSchemes()
    {
        // A file URL gets no answer at all, so the only line is the reply to getState.
        var state = Assert.Single(_app.Start("""{"action":"openUrl","url":"file:///etc/passwd"}""", """{"action":"getState"}"""));

        Assert.Equal("state", (string?)state["action"]);
    }
}
