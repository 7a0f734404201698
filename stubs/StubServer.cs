// A small working stand-in for the TradeLocker HTTP API, for runs and tests here, where no real
// TradeLocker server can be reached. It answers the calls that src/TradeLockerClient.cs makes, in the
// shapes that its parser reads, from state kept in memory and seeded from stub-data.json. Orders fill
// at once at the current ask or bid; prices do not move.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace TradeLockerStub;

public sealed record TickSizeBand(decimal LeftRangeLimit, decimal TickSize);
public sealed record TickCostBand(decimal LeftRangeLimit, decimal TickCost);
public sealed record Instrument(long TradableInstrumentId, string Name, long TradeRouteId, long InfoRouteId, string Type, string BaseCurrency, string QuotingCurrency,
    decimal LotSize, decimal LotStep, decimal MinLot, decimal MaxLot, TickSizeBand[] TickSize, TickCostBand[] TickCost, decimal Ask, decimal Bid);
public sealed class Account
{
    public long Id { get; set; }
    public int AccNum { get; set; }
    public string Name { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal Balance { get; set; }
}
public sealed record User(string Email, string Password, string Server, List<Account> Accounts);
public sealed record StubData(List<User> Users, List<Instrument> Instruments);

public static class StubServer
{
    /// <summary>
    /// Builds the server on the given loopback URL (port 0 picks a free one) with fresh state from
    /// the stub-data.json beside the program.
    /// </summary>
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stub-data.json")), JsonSerializerOptions.Web)!;
        new Broker(data).Map(app);
        return app;
    }
}

sealed class StubError(int status, string message) : Exception(message)
{
    public int Status => status;
}

sealed record Credentials(string Email, string Password, string Server);
sealed record Refresh(string RefreshToken);
sealed record OrderBody(decimal Qty, long RouteId, string Side, string Type, long TradableInstrumentId, string StrategyId, decimal? StopLoss, decimal? TakeProfit);
sealed record CloseBody(decimal Qty);
sealed record Order(string Id, long AccountId, long InstrumentId, string Side, string Type, string Status, decimal Qty, decimal FilledQty, decimal? Price,
    decimal? StopPrice, bool IsOpen, string PositionId, string StrategyId, DateTimeOffset CreatedAt);

sealed class Position
{
    public string Id { get; init; } = "";
    public long AccountId { get; init; }
    public required Instrument Instrument { get; init; }
    public string Side { get; init; } = "";
    public decimal Qty { get; set; }
    public decimal AvgPrice { get; init; }
    public string StrategyId { get; init; } = "";
    public DateTimeOffset OpenedAt { get; init; }
    public decimal? StopLoss { get; set; }
    public decimal? TakeProfit { get; set; }
    public string? StopLossId { get; set; }
    public string? TakeProfitId { get; set; }
}

sealed class Broker(StubData data)
{
    // Positions, orders and the account state are answered as arrays in these column orders.
    static readonly string[] PositionColumns = ["id", "tradableInstrumentId", "side", "qty", "avgPrice", "stopLossId", "takeProfitId", "unrealizedPl", "strategyId"];
    static readonly string[] OrderColumns = ["id", "tradableInstrumentId", "side", "type", "status", "qty", "filledQty", "price", "stopPrice", "isOpen", "positionId", "strategyId", "createdDate"];
    static readonly string[] AccountColumns = ["balance", "projectedBalance", "availableFunds", "openGrossPnL", "openNetPnL"];

    readonly object _sync = new();
    readonly Dictionary<string, User> _accessTokens = [];
    readonly Dictionary<string, User> _refreshTokens = [];
    readonly List<Position> _positions = [];
    readonly List<Order> _history = [];
    long _lastId = 1000;

    public void Map(WebApplication app)
    {
        app.MapPost("auth/jwt/token", (Credentials c) => Answer(null, _ =>
            Tokens(data.Users.FirstOrDefault(x => x.Email == c.Email && x.Password == c.Password && x.Server == c.Server) ?? throw new StubError(401, "Wrong email, password or server."))));
        app.MapPost("auth/jwt/refresh", (Refresh r) => Answer(null, _ =>
            Tokens(_refreshTokens.Remove(r.RefreshToken, out var user) ? user : throw new StubError(401, "Unknown refresh token."))));
        app.MapGet("auth/jwt/all-accounts", (HttpRequest r) => Answer(r, user => new
        {
            accounts = user!.Accounts.Select(a => new { id = a.Id.ToString(), accNum = a.AccNum.ToString(), a.Name, a.Currency, a.Status, accountBalance = a.Balance })
        }));
        app.MapGet("trade/config", (HttpRequest r) => Scoped(r, null, _ => new
        {
            d = new { positionsConfig = Columns(PositionColumns), accountDetailsConfig = Columns(AccountColumns), ordersConfig = Columns(OrderColumns), ordersHistoryConfig = Columns(OrderColumns) }
        }));
        app.MapGet("trade/accounts/{id:long}/instruments", (HttpRequest r, long id) => Scoped(r, id, _ => new
        {
            d = new { instruments = data.Instruments.Select(i => new { i.TradableInstrumentId, i.Name, i.Type, routes = new[] { new { id = i.TradeRouteId, type = "TRADE" }, new { id = i.InfoRouteId, type = "INFO" } } }) }
        }));
        app.MapGet("trade/instruments/{id:long}", (HttpRequest r, long id, long routeId) => Scoped(r, null, _ => new { d = Find(id, x => x.InfoRouteId == routeId) }));
        app.MapGet("trade/quotes", (HttpRequest r, long tradableInstrumentId, long routeId) => Scoped(r, null, _ =>
        {
            var i = Find(tradableInstrumentId, x => x.InfoRouteId == routeId);
            return new { d = new { ap = i.Ask, bp = i.Bid } };
        }));
        app.MapGet("trade/accounts/{id:long}/positions", (HttpRequest r, long id) => Scoped(r, id, a => new
        {
            d = new { positions = Open(a).Select(p => new object?[] { p.Id, p.Instrument.TradableInstrumentId, p.Side, p.Qty, p.AvgPrice, p.StopLossId ?? "0", p.TakeProfitId ?? "0", Profit(p, p.Qty, a.Currency), p.StrategyId }) }
        }));
        app.MapGet("trade/accounts/{id:long}/orders", (HttpRequest r, long id) => Scoped(r, id, a => new
        {
            d = new { orders = Open(a).SelectMany(Protection).Select(Row) }
        }));
        app.MapGet("trade/accounts/{id:long}/ordersHistory", (HttpRequest r, long id, long? from) => Scoped(r, id, a => new
        {
            d = new { ordersHistory = _history.Where(o => o.AccountId == a.Id && (from is null || o.CreatedAt.ToUnixTimeMilliseconds() >= from)).Select(Row) }
        }));
        app.MapGet("trade/accounts/{id:long}/state", (HttpRequest r, long id) => Scoped(r, id, a =>
        {
            var pnl = Open(a).Sum(p => Profit(p, p.Qty, a.Currency));
            return new { d = new { accountDetailsData = new[] { a.Balance, a.Balance + pnl, a.Balance + pnl, pnl, pnl } } };
        }));
        app.MapPost("trade/accounts/{id:long}/orders", (HttpRequest r, long id, OrderBody b) => Scoped(r, id, a =>
        {
            var i = Find(b.TradableInstrumentId, x => x.TradeRouteId == b.RouteId);
            // Only market orders are taken here. The TradeLocker API also accepts limit and stop
            // orders, which this stub rejects with 400.
            if (b.Type != "market" || b.Side is not ("buy" or "sell")) throw new StubError(400, "Only buy and sell market orders are taken.");
            if (b.Qty < i.MinLot || b.Qty > i.MaxLot || b.Qty % i.LotStep != 0) throw new StubError(400, $"Quantity {b.Qty} is outside the lot limits of {i.Name}.");
            var p = new Position { Id = NextId(), AccountId = a.Id, Instrument = i, Side = b.Side, Qty = b.Qty, AvgPrice = b.Side == "buy" ? i.Ask : i.Bid, StrategyId = b.StrategyId, OpenedAt = DateTimeOffset.UtcNow };
            (p.StopLoss, p.StopLossId) = Level(b.StopLoss, null);
            (p.TakeProfit, p.TakeProfitId) = Level(b.TakeProfit, null);
            _positions.Add(p);
            return new { d = new { orderId = Fill(p, b.Side, b.Qty, true, b.StrategyId).Id, positionId = p.Id } };
        }));
        app.MapDelete("trade/positions/{id}", (HttpRequest r, string id, string? strategyId, [FromBody] CloseBody b) => Scoped(r, null, a =>
        {
            var p = Held(a, id);
            var qty = b.Qty <= 0 || b.Qty >= p.Qty ? p.Qty : b.Qty;
            a.Balance += Profit(p, qty, a.Currency);
            p.Qty -= qty;
            if (p.Qty == 0) _positions.Remove(p);
            return new { d = new { orderId = Fill(p, p.Side == "buy" ? "sell" : "buy", qty, false, strategyId ?? p.StrategyId).Id } };
        }));
        app.MapPatch("trade/positions/{id}", (HttpRequest r, string id, [FromBody] JsonElement body) => Scoped(r, null, a =>
        {
            var p = Held(a, id);
            // Only the levels present in the body change; a null clears one.
            if (body.TryGetProperty("stopLoss", out var stopLoss)) (p.StopLoss, p.StopLossId) = Level(stopLoss.ValueKind == JsonValueKind.Number ? stopLoss.GetDecimal() : null, p.StopLossId);
            if (body.TryGetProperty("takeProfit", out var takeProfit)) (p.TakeProfit, p.TakeProfitId) = Level(takeProfit.ValueKind == JsonValueKind.Number ? takeProfit.GetDecimal() : null, p.TakeProfitId);
            return new { s = "ok" };
        }));
    }

    /// <summary>
    /// Answers under one lock; a call other than login and refresh needs a valid bearer token.
    /// </summary>
    IResult Answer(HttpRequest? request, Func<User?, object> answer)
    {
        lock (_sync)
        {
            try
            {
                var header = request?.Headers.Authorization.ToString() ?? "";
                var user = request is null ? null : _accessTokens.GetValueOrDefault(header.StartsWith("Bearer ") ? header[7..] : "") ?? throw new StubError(401, "A valid bearer token is required.");
                return Results.Ok(answer(user));
            }
            catch (StubError e)
            {
                return Results.Json(new { s = "error", errmsg = e.Message }, statusCode: e.Status);
            }
        }
    }

    /// <summary>
    /// Account-scoped calls need the accNum header of an account of the caller, and a path account id must be that account's.
    /// </summary>
    IResult Scoped(HttpRequest request, long? accountId, Func<Account, object> answer) => Answer(request, user =>
    {
        var account = user!.Accounts.FirstOrDefault(x => request.Headers["accNum"] == x.AccNum.ToString()) ?? throw new StubError(403, "accNum names no account of this user.");
        return accountId is null || accountId == account.Id ? answer(account) : throw new StubError(403, "The account id does not belong to accNum.");
    });

    object Tokens(User user)
    {
        // Tokens here are random GUIDs that never expire, unlike TradeLocker's JWT access tokens,
        // which do.
        var (access, refresh) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        _accessTokens[access] = user;
        _refreshTokens[refresh] = user;
        return new { accessToken = access, refreshToken = refresh };
    }

    static object Columns(string[] names) => new { columns = names.Select(x => new { id = x }) };

    Instrument Find(long id, Func<Instrument, bool> route) =>
        data.Instruments.FirstOrDefault(x => x.TradableInstrumentId == id && route(x)) ?? throw new StubError(404, $"No instrument {id} on that route.");

    IEnumerable<Position> Open(Account a) => _positions.Where(p => p.AccountId == a.Id);

    Position Held(Account a, string id) => Open(a).FirstOrDefault(p => p.Id == id) ?? throw new StubError(404, $"Position {id} is not open.");

    string NextId() => (++_lastId).ToString();

    (decimal?, string?) Level(decimal? price, string? orderId) => price is null ? (null, null) : (price, orderId ?? NextId());

    Order Fill(Position p, string side, decimal qty, bool isOpen, string strategyId)
    {
        var order = new Order(NextId(), p.AccountId, p.Instrument.TradableInstrumentId, side, "market", "Filled", qty, qty, side == "buy" ? p.Instrument.Ask : p.Instrument.Bid,
            null, isOpen, p.Id, strategyId, DateTimeOffset.UtcNow);
        _history.Add(order);
        return order;
    }

    /// <summary>
    /// A position's stop loss and take profit stand as working stop and limit orders.
    /// </summary>
    static IEnumerable<Order> Protection(Position p)
    {
        var side = p.Side == "buy" ? "sell" : "buy";
        if (p.StopLossId is not null) yield return new Order(p.StopLossId, p.AccountId, p.Instrument.TradableInstrumentId, side, "stop", "Working", p.Qty, 0, null, p.StopLoss, false, p.Id, p.StrategyId, p.OpenedAt);
        if (p.TakeProfitId is not null) yield return new Order(p.TakeProfitId, p.AccountId, p.Instrument.TradableInstrumentId, side, "limit", "Working", p.Qty, 0, p.TakeProfit, null, false, p.Id, p.StrategyId, p.OpenedAt);
    }

    static object?[] Row(Order o) =>
        [o.Id, o.InstrumentId, o.Side, o.Type, o.Status, o.Qty, o.FilledQty, o.Price, o.StopPrice, o.IsOpen, o.PositionId, o.StrategyId, o.CreatedAt.ToUnixTimeMilliseconds()];

    /// <summary>
    /// Profit of closing qty at the current bid (a buy) or ask (a sell), in the account's currency.
    /// </summary>
    decimal Profit(Position p, decimal qty, string currency) =>
        (p.Side == "buy" ? p.Instrument.Bid - p.AvgPrice : p.AvgPrice - p.Instrument.Ask) * qty * p.Instrument.LotSize * Rate(p.Instrument.QuotingCurrency, currency);

    decimal Rate(string from, string to)
    {
        if (from == to) return 1;
        if (data.Instruments.FirstOrDefault(x => x.Type == "FOREX" && x.BaseCurrency == from && x.QuotingCurrency == to) is { } direct) return direct.Bid;
        if (data.Instruments.FirstOrDefault(x => x.Type == "FOREX" && x.BaseCurrency == to && x.QuotingCurrency == from) is { } inverse) return 1 / inverse.Ask;
        // Crosses go through USD.
        return from != "USD" && to != "USD" ? Rate(from, "USD") * Rate("USD", to) : throw new StubError(500, $"No rate from {from} to {to}.");
    }
}
