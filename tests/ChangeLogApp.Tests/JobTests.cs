using Newtonsoft.Json.Linq;

namespace ChangeLogApp.Tests;

public class JobTests
{
    private readonly AppRun _app = new();

    [Fact]
    public void GetStateWithNoFileOpen()
    {
        var state = Assert.Single(_app.Start("""{"action":"getState"}"""));

        Assert.Equal("state", (string?)state["action"]);
        Assert.False((bool)state["isFileOpen"]!);
        Assert.Empty((JArray)state["entries"]!);
    }
}
