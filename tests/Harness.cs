/*
 * Builds each test's world: a stub TradeLocker server on a free loopback port and a fresh
 * temporary data folder. Over them it sets up a logged-in client, a journal, a link store and a
 * copy engine. StartAsync must log in and pick account number 1 before building the engine,
 * because the engine takes that account and its instruments. Tests then drive Engine and read
 * state back through PositionsAsync, StopsAsync, Copy and Links.
 */
using DralaNia.Copier.Core;
using Microsoft.AspNetCore.Builder;
using TradeLockerStub;

namespace DralaNia.Copier.Core.Tests;

/// <summary>
/// A TradeLocker stub on a free loopback port and a copy engine joined to it as Program joins them.
/// An intercept sees each request the client sends and may fail it, before or after the stub answers.
/// </summary>
sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// Credentials and server the stub accepts; the wrong-password test reuses Email and Server.
    /// </summary>
    public const string Email = "trader@example.com", Password = "stub-password", Server = "STUB-DEMO";

    Harness(WebApplication stub, TradeLockerClient client, TradeLockerAccount account, CopyEngine engine, ExecutionJournal journal, PositionLinkStore links, string data) =>
        (Stub, Client, Account, Engine, Journal, Links, Data) = (stub, client, account, engine, journal, links, data);

    public WebApplication Stub { get; }
    public TradeLockerClient Client { get; }
    public TradeLockerAccount Account { get; }
    public CopyEngine Engine { get; }
    public ExecutionJournal Journal { get; }
    public PositionLinkStore Links { get; }
    public string Data { get; }

    public static async Task<WebApplication> StartStubAsync()
    {
        // Port 0 lets the operating system choose a free port; callers read stub.Urls after the
        // start to learn the bound address.
        var stub = StubServer.Create("http://127.0.0.1:0");
        await stub.StartAsync();
        return stub;
    }

    public static async Task<Harness> StartAsync(CopierSettings settings, ExecutionOptions? options = null,
        Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? intercept = null)
    {
        var stub = await StartStubAsync();
        var data = Directory.CreateTempSubdirectory().FullName;
        var audit = new AuditLogger(data);
        // The trailing slash keeps relative API paths under the base address. The intercept
        // handler sits beneath the client, so every request it sends passes through it.
        var client = new TradeLockerClient(new Uri(stub.Urls.First() + "/"), audit, new Intercept(intercept));
        await client.LoginAsync(new(Email, Password, Server));
        var account = (await client.GetAccountsAsync()).Single(x => x.AccountNumber == 1);
        var journal = new ExecutionJournal(data);
        var links = new PositionLinkStore(Path.Combine(data, "links.json"));
        var engine = new CopyEngine(client, account, await client.GetInstrumentsAsync(account), settings, options ?? ExecutionOptions.Default,
            $"{client.EnvironmentKey}:{account.AccountId}", links, journal, audit);
        return new Harness(stub, client, account, engine, journal, links, data);
    }

    public Task<IReadOnlyList<TradeLockerPosition>> PositionsAsync() => Client.GetOpenPositionsAsync(Account);

    /// <summary>
    /// The stop loss and take profit that stand on TradeLocker as the position's stop and limit orders.
    /// </summary>
    public async Task<(decimal? StopLoss, decimal? TakeProfit)> StopsAsync(string positionId)
    {
        var orders = (await Client.GetOrdersAsync(Account, false)).Where(x => x.PositionId == positionId).ToArray();
        // Stop loss is the stop order's trigger price and take profit is the limit order's price;
        // a level with no such order reads as null.
        return (orders.FirstOrDefault(x => x.Type == "stop")?.StopPrice, orders.FirstOrDefault(x => x.Type == "limit")?.Price);
    }

    /// <summary>
    /// Single fails the test unless the journal holds exactly one managed copy, so it suits tests
    /// with one source position.
    /// </summary>
    public ManagedCopy Copy() => Journal.Read().Copies.Single();

    /// <summary>
    /// The defaults describe a buy of EURUSD at 1.085 with stop 1.080 and take profit 1.095 on MT5
    /// position 900. They also set a 5,000 balance with 50, or 1%, at risk.
    /// </summary>
    public static TradeEvent Event(string id, TradeEventType type, decimal volume, decimal price = 1.085m, decimal? stopLoss = 1.080m, long position = 900) =>
        new(id, type, position, "EURUSD", TradeSide.Buy, volume, price, stopLoss, 1.095m, 5000m, 5001, "MT5-Demo", DateTimeOffset.UtcNow,
            SourceRiskAmount: 50m, SourceRiskPercent: 1m);

    public static bool IsOrder(HttpRequestMessage request) => request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath.EndsWith("/orders");

    public async ValueTask DisposeAsync()
    {
        // The journal closes first, releasing its hold on the data folder, before the client and
        // the stub go.
        Journal.Dispose();
        await Client.DisposeAsync();
        await Stub.DisposeAsync();
    }

    sealed class Intercept(Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? intercept) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            intercept is null ? base.SendAsync(request, cancellationToken) : intercept(request, () => base.SendAsync(request, cancellationToken));
    }
}
