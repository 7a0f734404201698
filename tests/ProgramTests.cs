/*
 * Runs the built copier as a separate dotnet process against the stub and feeds it event lines on
 * standard input. Each line of standard output is parsed as JSON. RunAsync copies the shipped
 * settings.json, points BaseUrl at the stub and applies the test's change. It then writes the
 * result into a fresh folder whose path is the program's only argument.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DralaNia.Copier.Core.Tests;

public class ProgramTests
{
    /// <summary>
    /// Runs the program on the shipped settings, pointed at the stub and a fresh data folder.
    /// </summary>
    static async Task<(int Code, JsonElement[] Lines, string Error, string Folder)> RunAsync(Action<JsonNode> change, IEnumerable<string> input)
    {
        await using var stub = await Harness.StartStubAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")))!;
        settings["BaseUrl"] = stub.Urls.First() + "/";
        change(settings);
        File.WriteAllText(Path.Combine(folder, "settings.json"), settings.ToJsonString());
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "DralaNia.Copier.Core.dll"), Path.Combine(folder, "settings.json")])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        // Both output streams are being read before any input is written, so a full pipe cannot
        // stall the child while the test is still writing.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        foreach (var line in input) await process.StandardInput.WriteLineAsync(line);
        // Closing input marks the end of events, which lets the program exit so WaitForExitAsync
        // returns.
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        // Any stdout line that is not JSON makes Parse throw and fails the test.
        var lines = (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(x => JsonDocument.Parse(x).RootElement).ToArray();
        return (process.ExitCode, lines, await error, folder);
    }

    [Fact]
    public async Task The_start_answers_each_line_of_the_example_events()
    {
        var events = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "events.jsonl"));
        var (code, lines, error, folder) = await RunAsync(_ => { }, events.Append("not json"));
        Assert.Equal(0, code);
        // Two status lines plus one error line for "not json" leave events.Length − 1 answers, so
        // one line of the example file produces no output of its own.
        Assert.Equal(events.Length + 2, lines.Length);
        Assert.True(lines[0].GetProperty("TradeLockerConnected").GetBoolean(), error);
        Assert.Equal("Active", lines[0].GetProperty("State").GetString());
        Assert.True(lines[1].GetProperty("Mt5Connected").GetBoolean());
        Assert.All(lines[2..^1], x => Assert.True(x.GetProperty("Success").GetBoolean(), x.GetProperty("Message").GetString()));
        Assert.Equal(["Open", "Heartbeat", "ModifyStops", "PartialClose", "Close"], lines[2..^1].Select(x => x.GetProperty("Action").GetString()));
        // lines[3] is the heartbeat, and its zero mismatches follow from the earlier open having
        // been linked.
        Assert.Equal("0 position mismatches.", lines[3].GetProperty("Message").GetString());
        Assert.True(lines[^1].TryGetProperty("Error", out _));
        // Data files land in a data folder under the settings folder, and the audit file is named
        // for the current UTC day.
        Assert.All(["links.json", "execution-v1.json", $"audit-{DateTime.UtcNow:yyyy-MM-dd}.jsonl"], x => Assert.True(File.Exists(Path.Combine(folder, "data", x)), x));
    }

    [Fact]
    public async Task An_unknown_account_number_stops_the_start_naming_the_accounts()
    {
        var (code, lines, error, _) = await RunAsync(x => x["AccountNumber"] = 9, []);
        // Exit code 1 and no stdout mean the start stopped before reporting any status.
        Assert.Equal(1, code);
        Assert.Empty(lines);
        // The error lists each account the stub offers by number and name.
        Assert.Contains("1 (Stub USD), 2 (Stub EUR)", error);
    }
}
