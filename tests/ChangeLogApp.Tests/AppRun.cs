/*
 * Runs the built program as a separate mono process per call, feeding each string as one input
 * line and keeping only the JSON objects it prints. All calls on one instance share the same home
 * folder, so files and recent-file lists written by one run are seen by the next.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace ChangeLogApp.Tests;

/// <summary>
/// Starts the built ChangeLogApp.exe under mono with HOME and XDG_DATA_HOME in a fresh folder,
/// writes its input lines and returns the JSON lines that it prints.
/// </summary>
public sealed class AppRun
{
    public string Home { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public string Exe { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChangeLogApp.exe");

    public string PathOf(string name) => Path.Combine(Home, name);

    public List<JObject> Start(params string[] lines) => StartWith("", lines);

    public List<JObject> StartWith(string argument, params string[] lines)
    {
        var info = new ProcessStartInfo("mono", $"\"{Exe}\" {argument}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["XDG_DATA_HOME"] = Home;

        using var process = Process.Start(info)!;
        // Stderr is drained in the background before any input is written, so a full error pipe
        // cannot stall the child while this side waits on its output.
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(string.Join("\n", lines) + "\n");
        // Closing input is what ends the program: its message reader closes the form once input
        // runs out.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "ChangeLogApp did not end: " + errors.Result);
        return output.Split('\n').Where(line => line.StartsWith("{")).Select(JObject.Parse).ToList();
    }
}
