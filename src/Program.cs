/*
 * Runs the copier as a line-based process. It reads the settings file named by the first argument,
 * logs in to TradeLocker, picks the configured account, and builds one CopyEngine over a journal,
 * a link store and an audit log in the data folder. It then reads JSON lines from standard input
 * until the input ends, routes snapshots to AcceptSnapshot and everything else to HandleAsync, and
 * writes one JSON line back for each.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaNia.Copier.Core;

/// <summary>
/// The settings file that the start reads. DataDirectory is taken relative to the settings file;
/// Execution falls back to ExecutionOptions.Default.
/// </summary>
public sealed record StartSettings(string BaseUrl, string Email, string Password, string Server, int AccountNumber, string DataDirectory,
    CopierSettings Copier, ExecutionOptions? Execution = null);

public static class Program
{
    /// <summary>
    /// Logs in, creates the copy engine, then answers each JSON line on standard input with one JSON
    /// line: a position snapshot with a LocalStatus, a trade event with its CopyResult.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Enums are read and written as names, both in the settings file and on the line protocol.
        var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        var settingsPath = Path.GetFullPath(args[0]);
        var folder = Path.GetDirectoryName(settingsPath)!;
        var start = JsonSerializer.Deserialize<StartSettings>(File.ReadAllText(settingsPath), json)!;
        var options = start.Execution ?? ExecutionOptions.Default;
        // The options are validated before any network call is made.
        options.Validate();
        var symbolMap = Path.Combine(folder, "symbol-map.json");
        // A symbol-map.json beside the settings file replaces the copier's SymbolOverrides as a
        // whole. Without that file, the settings' own overrides stay.
        var settings = File.Exists(symbolMap) ? start.Copier with { SymbolOverrides = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(symbolMap)) } : start.Copier;
        // Path.Combine returns DataDirectory unchanged when it is an absolute path.
        var data = Path.Combine(folder, start.DataDirectory);
        var audit = new AuditLogger(data);
        await using var client = new TradeLockerClient(new Uri(start.BaseUrl), audit);
        await client.LoginAsync(new TradeLockerCredentials(start.Email, start.Password, start.Server));
        var accounts = await client.GetAccountsAsync();
        var account = accounts.FirstOrDefault(x => x.AccountNumber == start.AccountNumber);
        if (account is null)
        {
            Console.Error.WriteLine($"Account number {start.AccountNumber} was not found. Accounts: {string.Join(", ", accounts.Select(x => $"{x.AccountNumber} ({x.Name})"))}");
            // Exit code 1 means the account number was not found. The known accounts go to
            // standard error.
            return 1;
        }
        var instruments = await client.GetInstrumentsAsync(account);
        using var journal = new ExecutionJournal(data);
        // The scope joins the client's environment key and the account id, so journal keys differ
        // across environments and accounts.
        ICopyEngine engine = new CopyEngine(client, account, instruments, settings, options, $"{client.EnvironmentKey}:{account.AccountId}",
            new PositionLinkStore(Path.Combine(data, "links.json")), journal, audit);
        string Status(bool mt5Connected, string message) =>
            JsonSerializer.Serialize(new LocalStatus(engine.State, client.IsAuthenticated, mt5Connected, account.Name, message, DateTimeOffset.UtcNow), json);
        // The first status line reports MT5 as not connected, because no snapshot has arrived yet.
        Console.WriteLine(Status(false, $"Copying to account {account.AccountNumber}."));
        while (Console.ReadLine() is { } line)
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                // A JSON object with a Positions property is taken as a snapshot. Any other line
                // is read as a trade event.
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("Positions", out _))
                {
                    var snapshot = document.RootElement.Deserialize<Mt5PositionSnapshot>(json)!;
                    engine.AcceptSnapshot(snapshot);
                    Console.WriteLine(Status(snapshot.TradingConnected, $"Snapshot of {snapshot.Positions.Count} positions accepted."));
                }
                else Console.WriteLine(JsonSerializer.Serialize(await engine.HandleAsync(document.RootElement.Deserialize<TradeEvent>(json)!), json));
            }
            catch (JsonException ex)
            {
                // Only JSON errors are answered on the output line. Any other exception thrown in
                // the loop leaves Main.
                Console.WriteLine(JsonSerializer.Serialize(new { Error = "Not a valid JSON line: " + ex.Message }));
            }
        }
        // The end of standard input ends the process with exit code 0.
        return 0;
    }
}
