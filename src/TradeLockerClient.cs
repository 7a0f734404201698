/*
 * Wraps a TradeLocker-style REST API. LoginAsync stores a bearer token on the shared HttpClient,
 * and every later call except login and token refresh goes through SendJsonAsync. SendJsonAsync
 * sends one request at a time with a gap between requests, adds the accNum header, and retries on
 * 401, 429 and 5xx responses under fixed rules. Responses are read loosely, because the payload
 * may sit at the root or under "d". Rows may be objects or positional arrays, so the column ids
 * from trade/config are fetched once and cached to map array cells to names. Calling
 * GetInstrumentsAsync first fills the name cache that GetOpenPositionsAsync uses to label
 * positions.
 */
namespace DralaNia.Copier.Core;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json;

/// <summary>
/// Owns the HttpClient it creates and disposes it in DisposeAsync.
/// </summary>
public sealed class TradeLockerClient : ITradeLockerClient, IAsyncDisposable
{
    /// <summary>
    /// Holds the base address and, once LoginAsync or RefreshAsync has run, the default
    /// Authorization header that every request inherits.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults write camelCase property names, so anonymous bodies such as new { qty = ... }
    /// and the credentials object go out with lower-case first letters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly AuditLogger _audit;
    /// <summary>
    /// Written only by GetInstrumentsAsync and keyed by tradableInstrumentId. Positions whose
    /// instrument was never listed get a "#id" label instead of a name.
    /// </summary>
    private readonly ConcurrentDictionary<long, string> _instrumentNames = new();
    /// <summary>
    /// Position and account column lists are keyed by account number and never cleared. An empty
    /// list is cached too, so a config without that section is not fetched again.
    /// </summary>
    private readonly ConcurrentDictionary<int, string[]> _positionColumns = new();
    private readonly ConcurrentDictionary<int, string[]> _accountColumns = new();
    /// <summary>
    /// Keyed by "accountId:endpoint" so that open orders and order history keep separate column
    /// layouts.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> _orderColumns = new();
    /// <summary>
    /// A one-slot gate, so only one request is sent at a time and _nextRequest is read and written
    /// by one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _requests = new(1, 1);
    /// <summary>
    /// The earliest time the next request may be sent. Its default value lies in the past, so the
    /// first request goes out without waiting.
    /// </summary>
    private DateTimeOffset _nextRequest;
    private string? _accessToken;
    private string? _refreshToken;

    /// <summary>
    /// With a handler, the HttpClient wraps it; otherwise it uses the default handler. Relative
    /// request paths are resolved against baseUri, so that URI needs a trailing slash for the paths
    /// to be appended rather than replace its last segment.
    /// </summary>
    public TradeLockerClient(Uri baseUri, AuditLogger audit, HttpMessageHandler? handler = null)
    {
        _audit = audit;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUri;
        // The 20-second timeout applies to each attempt separately, not to a whole retry sequence.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DralaNia-Copier/0.15.0");
    }

    public string EnvironmentKey => _http.BaseAddress!.Host;
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_accessToken);

    /// <summary>
    /// Posts straight to the HttpClient, so login gets no gate, no spacing, no retry and no accNum
    /// header. Tokens are found anywhere in the response tree. A missing access token throws; a
    /// missing refresh token only turns off RefreshAsync.
    /// </summary>
    public async Task LoginAsync(TradeLockerCredentials credentials, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("auth/jwt/token", credentials, JsonOptions, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        await EnsureSuccessAsync(response, body, "TradeLockerログイン");
        using var json = JsonDocument.Parse(body);
        _accessToken = FindString(json.RootElement, "accessToken") ?? throw new TradeLockerException("TradeLocker応答にaccessTokenがありません。");
        _refreshToken = FindString(json.RootElement, "refreshToken");
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        // Only the email and server reach the audit log, never the rest of the credentials.
        await _audit.WriteAsync("auth.login", new { ok = true, credentials.Email, credentials.Server }, cancellationToken);
    }

    /// <summary>
    /// Returns an empty list, not an error, when no accounts array is found at the root or under
    /// "d".
    /// </summary>
    public async Task<IReadOnlyList<TradeLockerAccount>> GetAccountsAsync(CancellationToken cancellationToken = default)
    {
        using var json = await SendJsonAsync(HttpMethod.Get, "auth/jwt/all-accounts", null, null, cancellationToken: cancellationToken);
        var source = TryProperty(json.RootElement, "accounts") ?? TryProperty(TryProperty(json.RootElement, "d") ?? json.RootElement, "accounts");
        if (source is not { ValueKind: JsonValueKind.Array }) return [];
        // Each text field falls back to "" when missing, and the name falls back to "Account #"
        // plus the id. For example, id 901 with no name gives "Account #901". The balance ends at
        // 0 when neither balance field parses.
        return source.Value.EnumerateArray().Select(x => new TradeLockerAccount(Long(x, "id"), Int(x, "accNum"), String(x, "name", "Account #" + String(x, "id")), String(x, "currency"), String(x, "status"), Decimal(x, "accountBalance", Decimal(x, "aaccountBalance", 0)))).ToArray();
    }

    /// <summary>
    /// Fills the instrument name cache as a side effect of returning the list.
    /// </summary>
    public async Task<IReadOnlyList<TradeLockerInstrument>> GetInstrumentsAsync(TradeLockerAccount account, CancellationToken cancellationToken = default)
    {
        using var json = await SendJsonAsync(HttpMethod.Get, $"trade/accounts/{account.AccountId}/instruments", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var instruments = TryProperty(data, "instruments") ?? data;
        if (instruments.ValueKind != JsonValueKind.Array) return [];
        var parsed = new List<TradeLockerInstrument>();
        foreach (var row in instruments.EnumerateArray())
        {
            var routes = TryProperty(row, "routes");
            // The TRADE route id is used for orders and the INFO route id for quotes and details.
            // An instrument with no INFO route gets 0, which GetInstrumentDetailsAsync and
            // GetQuoteAsync both reject.
            var trade = routes is { ValueKind: JsonValueKind.Array } ? routes.Value.EnumerateArray().FirstOrDefault(x => String(x, "type").Equals("TRADE", StringComparison.OrdinalIgnoreCase)) : default;
            var info = routes is { ValueKind: JsonValueKind.Array } ? routes.Value.EnumerateArray().FirstOrDefault(x => String(x, "type").Equals("INFO", StringComparison.OrdinalIgnoreCase)) : default;
            // When a lot field is missing or fails to parse, a default is used: lotSize 1, lotStep
            // 0.01, minLot 0.01, maxLot 100. The id falls back from tradableInstrumentId to id,
            // and the name from name to symbol.
            parsed.Add(new TradeLockerInstrument(Long(row, "tradableInstrumentId", Long(row, "id")), String(row, "name", String(row, "symbol")), trade.ValueKind == JsonValueKind.Object ? Long(trade, "id") : Long(row, "routeId"), Decimal(row, "lotSize", 1), Decimal(row, "lotStep", 0.01m), Decimal(row, "minLot", 0.01m), Decimal(row, "maxLot", 100), info.ValueKind == JsonValueKind.Object ? Long(info, "id") : 0, String(row, "type")));
        }
        foreach (var instrument in parsed) _instrumentNames[instrument.TradableInstrumentId] = instrument.Name;
        return parsed;
    }

    /// <summary>
    /// Returns all positions or throws. One bad row rejects the whole snapshot, so callers never
    /// see a partial list.
    /// </summary>
    public async Task<IReadOnlyList<TradeLockerPosition>> GetOpenPositionsAsync(TradeLockerAccount account, CancellationToken cancellationToken = default)
    {
        // The columns are fetched first because rows may be positional arrays that only the column
        // list can decode.
        var columns = await GetPositionColumnsAsync(account, cancellationToken);
        using var json = await SendJsonAsync(HttpMethod.Get, $"trade/accounts/{account.AccountId}/positions", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var rows = TryProperty(data, "positions") ?? data;
        if (rows.ValueKind != JsonValueKind.Array) throw new TradeLockerException("Positions response is incomplete.");
        var positions = new List<TradeLockerPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var id = PositionField(row, columns, "id");
            if (string.IsNullOrWhiteSpace(id)) throw new TradeLockerException("Position ID is missing; snapshot rejected.");
            var instrumentId = ParseLong(PositionField(row, columns, "tradableInstrumentId"));
            var rawSide = PositionField(row, columns, "side");
            // A row must have a positive instrument id, a side of buy or sell in any letter case,
            // and qty and avgPrice that parse and are above zero. A missing number throws through
            // RequiredDecimal before this comparison is made.
            if (instrumentId <= 0 || rawSide?.ToLowerInvariant() is not ("buy" or "sell") || RequiredDecimal(PositionField(row, columns, "qty")) <= 0 || RequiredDecimal(PositionField(row, columns, "avgPrice")) <= 0) throw new TradeLockerException("Invalid position; snapshot rejected.");
            var side = string.Equals(rawSide, "sell", StringComparison.OrdinalIgnoreCase) ? TradeSide.Sell : TradeSide.Buy;
            var name = _instrumentNames.GetValueOrDefault(instrumentId, instrumentId > 0 ? $"#{instrumentId}" : "UNKNOWN");
            // A stop-loss or take-profit id of "", "0" or missing becomes null, and so does a
            // blank strategyId. A missing unrealizedPl stays null rather than 0.
            positions.Add(new TradeLockerPosition(id, instrumentId, name, side, RequiredDecimal(PositionField(row, columns, "qty")), RequiredDecimal(PositionField(row, columns, "avgPrice")), NullIfWhiteSpace(PositionField(row, columns, "strategyId")), NullableDecimal(PositionField(row, columns, "unrealizedPl")), ProtectionId(PositionField(row, columns, "stopLossId")), ProtectionId(PositionField(row, columns, "takeProfitId"))));
        }
        return positions;
    }

    /// <summary>
    /// If the config has no positionsConfig columns, the empty result is cached. After that, object
    /// rows still work, but any array row yields a null id and is rejected.
    /// </summary>
    private async Task<string[]> GetPositionColumnsAsync(TradeLockerAccount account, CancellationToken cancellationToken)
    {
        if (_positionColumns.TryGetValue(account.AccountNumber, out var columns)) return columns;
        using var json = await SendJsonAsync(HttpMethod.Get, "trade/config", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var config = TryProperty(data, "positionsConfig");
        var names = config is not null && TryProperty(config.Value, "columns") is { ValueKind: JsonValueKind.Array } rows ? rows.EnumerateArray().Select(x => String(x, "id")).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() : [];
        _positionColumns[account.AccountNumber] = names;
        return names;
    }

#pragma warning disable CA1062
    /// <summary>
    /// Treats "", "0" and null alike as "no protection order attached".
    /// </summary>
    private static string? ProtectionId(string? value) => value is null or "" or "0" ? null : value;

    /// <summary>
    /// Returns a copy of the instrument with fields from the INFO route. Each field keeps its old
    /// value when the response lacks it. Tick size and tick cost bands are always replaced, and
    /// become empty if the response has none.
    /// </summary>
    public async Task<TradeLockerInstrument> GetInstrumentDetailsAsync(TradeLockerAccount account, TradeLockerInstrument instrument, CancellationToken cancellationToken = default)
    {
        if (instrument.InfoRouteId <= 0) throw new TradeLockerException(instrument.Name + " has no INFO route for quotes and risk data.");
        using var json = await SendJsonAsync(HttpMethod.Get, $"trade/instruments/{instrument.TradableInstrumentId}?routeId={instrument.InfoRouteId}&locale=en", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        return instrument with { LotSize = Decimal(data, "lotSize", instrument.LotSize), LotStep = Decimal(data, "lotStep", instrument.LotStep), MinLot = Decimal(data, "minLot", instrument.MinLot), MaxLot = Decimal(data, "maxLot", instrument.MaxLot), Type = String(data, "type", instrument.Type), BaseCurrency = String(data, "baseCurrency", instrument.BaseCurrency), QuotingCurrency = String(data, "quotingCurrency", instrument.QuotingCurrency), TickSizes = ParseTickSizes(data), TickCosts = ParseTickCosts(data) };
    }

    /// <summary>
    /// accountDetailsData is a positional array that lines up with the column ids from
    /// accountDetailsConfig. The call throws when either one is missing.
    /// </summary>
    public async Task<TradeLockerAccountState> GetAccountStateAsync(TradeLockerAccount account, CancellationToken cancellationToken = default)
    {
        var columns = await GetAccountColumnsAsync(account, cancellationToken);
        using var document = await SendJsonAsync(HttpMethod.Get, $"trade/accounts/{account.AccountId}/state", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(document.RootElement, "d") ?? document.RootElement;
        if (TryProperty(data, "accountDetailsData") is not { ValueKind: JsonValueKind.Array } values || columns.Length == 0) throw new TradeLockerException("TradeLocker account state did not include configured balance fields.");
        // Matches names without regard to case. For example, columns ["id","balance"] with values
        // [7, "1000.5"] make Value("balance") return 1000.5. An unknown column, a cell beyond the
        // array's end or an unparseable cell gives 0.
        decimal Value(string name) { var index = Array.FindIndex(columns, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)); return index < 0 || index >= values.GetArrayLength() ? 0 : ParseDecimal(CellString(values[index])); }
        // Contains uses exact, case-sensitive matching. When an exact id is present, the value
        // comes from Value; otherwise the result is null rather than 0.
        decimal? Optional(string name) => columns.Contains(name) ? Value(name) : null;
        return new TradeLockerAccountState(Value("balance"), Value("projectedBalance"), Value("availableFunds"), Optional("openGrossPnL"), Optional("openNetPnL"));
    }

    /// <summary>
    /// Quotes come from the INFO route. "ap" is read as ask and "bp" as bid.
    /// </summary>
    public async Task<TradeLockerQuote> GetQuoteAsync(TradeLockerAccount account, TradeLockerInstrument instrument, CancellationToken cancellationToken = default)
    {
        if (instrument.InfoRouteId <= 0) throw new TradeLockerException(instrument.Name + " has no INFO route for quotes.");
        var path = $"trade/quotes?tradableInstrumentId={instrument.TradableInstrumentId}&routeId={instrument.InfoRouteId}";
        using var json = await SendJsonAsync(HttpMethod.Get, path, null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var quote = new TradeLockerQuote(Decimal(data, "ap", 0), Decimal(data, "bp", 0));
        // Throws when either price is zero or negative or when the ask is below the bid, so
        // callers only get a positive quote whose ask is not below its bid.
        if (quote.Ask <= 0 || quote.Bid <= 0 || quote.Ask < quote.Bid) throw new TradeLockerException("TradeLocker returned an invalid quote for " + instrument.Name + ".");
        return quote;
    }

    /// <summary>
    /// Candidates are found by name, and each one then costs a details request and a quote request.
    /// Any exception from those calls ends the search, for example a candidate with no INFO route.
    /// </summary>
    public async Task<decimal> GetCurrencyConversionRateAsync(TradeLockerAccount account, string fromCurrency, string toCurrency, IReadOnlyList<TradeLockerInstrument> instruments, CancellationToken cancellationToken = default)
    {
        fromCurrency = fromCurrency.Trim().ToUpperInvariant();
        toCurrency = toCurrency.Trim().ToUpperInvariant();
        if (fromCurrency == toCurrency) return 1m;
        // The equality check comes first, so two equal codes of any length still return 1.
        if (fromCurrency.Length != 3 || toCurrency.Length != 3) throw new TradeLockerException($"Cannot safely convert {fromCurrency} to {toCurrency}.");
        var pairA = fromCurrency + toCurrency;
        var pairB = toCurrency + fromCurrency;
        // Only letters are kept from the name. For example, from USD to JPY, an instrument named
        // "USD/JPY.x" becomes "USDJPYX", which starts with "USDJPY" and is kept.
        var candidates = instruments.Where(x => { var letters = new string(x.Name.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray()); return letters.StartsWith(pairA, StringComparison.Ordinal) || letters.StartsWith(pairB, StringComparison.Ordinal); }).ToArray();
        foreach (var candidate in candidates)
        {
            var details = await GetInstrumentDetailsAsync(account, candidate, cancellationToken);
            if (!details.Type.Equals("FOREX", StringComparison.OrdinalIgnoreCase)) continue;
            var quote = await GetQuoteAsync(account, details, cancellationToken);
            // For a direct pair the ask is returned, for example 150.2 JPY per USD. The inverse
            // pair returns 1 divided by the bid. A FOREX candidate whose base and quote currencies
            // match neither order is skipped.
            if (details.BaseCurrency.Equals(fromCurrency, StringComparison.OrdinalIgnoreCase) && details.QuotingCurrency.Equals(toCurrency, StringComparison.OrdinalIgnoreCase)) return quote.Ask;
            if (details.BaseCurrency.Equals(toCurrency, StringComparison.OrdinalIgnoreCase) && details.QuotingCurrency.Equals(fromCurrency, StringComparison.OrdinalIgnoreCase)) return 1m / quote.Bid;
        }
        throw new TradeLockerException($"No verified TradeLocker FX conversion instrument was found for {fromCurrency}/{toCurrency}.");
    }

    /// <summary>
    /// Works like GetPositionColumnsAsync but reads accountDetailsConfig, and it too caches an
    /// empty result.
    /// </summary>
    private async Task<string[]> GetAccountColumnsAsync(TradeLockerAccount account, CancellationToken cancellationToken)
    {
        if (_accountColumns.TryGetValue(account.AccountNumber, out var columns)) return columns;
        using var document = await SendJsonAsync(HttpMethod.Get, "trade/config", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(document.RootElement, "d") ?? document.RootElement;
        var config = TryProperty(data, "accountDetailsConfig");
        var names = config is not null && TryProperty(config.Value, "columns") is { ValueKind: JsonValueKind.Array } rows ? rows.EnumerateArray().Select(x => String(x, "id")).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() : [];
        _accountColumns[account.AccountNumber] = names;
        return names;
    }

    /// <summary>
    /// Sends an IOC market order. Stop loss and take profit go as absolute prices, and only when
    /// they are given. The strategyId tag is what ResolvePositionIdAsync later matches on. As a
    /// POST, the order is never retried.
    /// </summary>
    public async Task<PlaceOrderResult> PlaceMarketOrderAsync(PlaceOrderRequest request, CancellationToken cancellationToken = default)
    {
        var body = new Dictionary<string, object?> { ["qty"] = request.Quantity, ["routeId"] = request.Instrument.TradeRouteId, ["side"] = request.Side.ToString().ToLowerInvariant(), ["validity"] = "IOC", ["type"] = "market", ["tradableInstrumentId"] = request.Instrument.TradableInstrumentId, ["strategyId"] = request.StrategyId };
        if (request.StopLoss is not null) { body["stopLoss"] = request.StopLoss; body["stopLossType"] = "absolute"; }
        if (request.TakeProfit is not null) { body["takeProfit"] = request.TakeProfit; body["takeProfitType"] = "absolute"; }
        using var json = await SendJsonAsync(HttpMethod.Post, $"trade/accounts/{request.Account.AccountId}/orders", body, request.Account.AccountNumber, cancellationToken);
        // The orderId may sit at any depth of the response. The positionId may be absent, and the
        // result then carries null.
        var orderId = FindString(json.RootElement, "orderId") ?? throw new TradeLockerException("注文応答にorderIdがありません。");
        await _audit.WriteAsync("trade.open", new { request.Account.AccountId, request.Instrument.Name, request.Side, request.Quantity, orderId, request.StrategyId }, cancellationToken);
        return new PlaceOrderResult(orderId, FindString(json.RootElement, "positionId"));
    }

    /// <summary>
    /// Takes up to six position snapshots, with waits of 350, 700, 1050, 1400 and 1750 ms between
    /// them. That is about 5.25 s of waiting before null is returned, and there is no wait after
    /// the last snapshot.
    /// </summary>
    public async Task<string?> ResolvePositionIdAsync(TradeLockerAccount account, PositionLink link, CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var positions = await GetOpenPositionsAsync(account, cancellationToken);
            // A position matches on an exact strategy id, or on the linked position id when the
            // link has one.
            var match = positions.FirstOrDefault(x => string.Equals(x.StrategyId, link.StrategyId, StringComparison.Ordinal) || (!string.IsNullOrWhiteSpace(link.PositionId) && x.PositionId == link.PositionId));
            if (match is not null) return match.PositionId;
            if (attempt < 5) await Task.Delay(350 * (attempt + 1), cancellationToken);
        }
        return null;
    }

    public async Task<IReadOnlyList<TradeLockerOrder>> GetOrdersAsync(TradeLockerAccount account, bool history, DateTimeOffset? from = null, CancellationToken cancellationToken = default)
    {
        var endpoint = history ? "ordersHistory" : "orders";
        var columnKey = $"{account.AccountId}:{endpoint}";
        // Unlike the position and account columns, a missing order config section throws and is
        // not cached, so the next call fetches it again.
        if (!_orderColumns.TryGetValue(columnKey, out var columns))
        {
            using var config = await SendJsonAsync(HttpMethod.Get, "trade/config", null, account.AccountNumber, cancellationToken);
            var root = TryProperty(config.RootElement, "d") ?? config.RootElement;
            var section = TryProperty(root, endpoint + "Config");
            if (section is null) throw new TradeLockerException("Order column configuration is missing.");
            var list = TryProperty(section.Value, "columns");
            if (list is null) throw new TradeLockerException("Order columns are missing.");
            // Blank ids are not filtered out here, so each name keeps the same index as its cell
            // in the rows.
            columns = list.Value.EnumerateArray().Select(x => String(x, "id")).ToArray();
            _orderColumns[columnKey] = columns;
        }
        // The from filter applies only to history, as Unix milliseconds. The account id is
        // formatted with the invariant culture so the path never picks up local digit grouping.
        var path = "trade/accounts/" + account.AccountId.ToString(CultureInfo.InvariantCulture) + "/" + endpoint + (history && from is not null ? "?from=" + from.Value.ToUnixTimeMilliseconds() : "");
        using var document = await SendJsonAsync(HttpMethod.Get, path, null, account.AccountNumber, cancellationToken);
        var data = TryProperty(document.RootElement, "d") ?? document.RootElement;
        var rows = TryProperty(data, endpoint) ?? throw new TradeLockerException("Order list is missing.");
        if (rows.ValueKind != JsonValueKind.Array) throw new TradeLockerException("Order list is invalid.");
        var orders = new List<TradeLockerOrder>();
        foreach (var row in rows.EnumerateArray())
        {
            var id = CellValue(row, columns, "id");
            if (string.IsNullOrWhiteSpace(id)) throw new TradeLockerException("Order ID is missing.");
            var isOpen = CellValue(row, columns, "isOpen");
            // An order without a readable isOpen flag rejects the whole list, because open and
            // close orders cannot be told apart without it.
            if (isOpen is not ("true" or "false" or "1" or "0")) throw new TradeLockerException("Order direction marker is missing.");
            var position = CellValue(row, columns, "positionId");
            // A positionId of "0" or "" becomes null, and a missing status or type becomes "". A
            // missing qty or filledQty throws through RequiredDecimal.
            orders.Add(new TradeLockerOrder(id, position is null or "" or "0" ? null : position, NullIfWhiteSpace(CellValue(row, columns, "strategyId")), CellValue(row, columns, "status") ?? "", RequiredDecimal(CellValue(row, columns, "qty")), RequiredDecimal(CellValue(row, columns, "filledQty")), history, isOpen is "true" or "1", CellValue(row, columns, "type") ?? "", NullableDecimal(CellValue(row, columns, "stopPrice")), NullableDecimal(CellValue(row, columns, "price"))));
        }
        return orders;
    }

    /// <summary>
    /// Deletes the given quantity of the position. The strategyId is escaped into the query string.
    /// An empty response body is accepted, and as a DELETE the call is never retried.
    /// </summary>
    public async Task ClosePositionAsync(TradeLockerAccount account, string positionId, decimal quantity, string strategyId, CancellationToken cancellationToken = default)
    {
        var path = $"trade/positions/{positionId}?strategyId={Uri.EscapeDataString(strategyId)}";
        using var _ = await SendJsonAsync(HttpMethod.Delete, path, new { qty = quantity }, account.AccountNumber, cancellationToken, allowEmpty: true);
        await _audit.WriteAsync("trade.close", new { account.AccountId, positionId, quantity, strategyId }, cancellationToken);
    }

    /// <summary>
    /// Only the flagged fields go into the body, so a flagged null is sent as JSON null. With
    /// neither flag set, the method returns without a request or an audit entry.
    /// </summary>
    public async Task ModifyPositionAsync(TradeLockerAccount account, string positionId, decimal? stopLoss, bool modifyStopLoss, decimal? takeProfit, bool modifyTakeProfit, string strategyId, CancellationToken cancellationToken = default)
    {
        var path = $"trade/positions/{positionId}?strategyId={Uri.EscapeDataString(strategyId)}";
        var body = new Dictionary<string, object?>();
        if (modifyStopLoss) body["stopLoss"] = stopLoss;
        if (modifyTakeProfit) body["takeProfit"] = takeProfit;
        if (body.Count == 0) return;
        using var _ = await SendJsonAsync(HttpMethod.Patch, path, body, account.AccountNumber, cancellationToken, allowEmpty: true);
        await _audit.WriteAsync("trade.modify", new { account.AccountId, positionId, stopLoss, modifyStopLoss, takeProfit, modifyTakeProfit, strategyId }, cancellationToken);
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it. A request gets up to four
    /// attempts.
    /// </summary>
    private async Task<JsonDocument> SendJsonAsync(HttpMethod method, string path, object? body, int? accNum, CancellationToken cancellationToken, bool allowEmpty = false)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // A new request message is built on each attempt, because an HttpRequestMessage cannot
            // be sent twice.
            using var request = new HttpRequestMessage(method, path);
            if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
            if (accNum is not null) request.Headers.TryAddWithoutValidation("accNum", accNum.Value.ToString(CultureInfo.InvariantCulture));
            await _requests.WaitAsync(cancellationToken);
            HttpResponseMessage response;
#pragma warning disable CA1031
            try
            {
                // The wait happens inside the gate, so queued callers line up behind the pause as
                // well.
                var wait = _nextRequest - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
                response = await _http.SendAsync(request, cancellationToken);
                // Enforces a gap of at least 250 ms after every response, whatever its status.
                _nextRequest = DateTimeOffset.UtcNow.AddMilliseconds(250);
                // On 429 the next send is pushed to the Retry-After date, or to now plus its
                // delta, or to now plus 5 s when neither is given.
                if (response.StatusCode == HttpStatusCode.TooManyRequests) _nextRequest = response.Headers.RetryAfter?.Date ?? DateTimeOffset.UtcNow.Add(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(5));
            }
            finally { _requests.Release(); }
            // The body is read after the gate is released, so a slow download does not block other
            // callers.
            using (response)
            {
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only a GET that gets 401 on its first attempt refreshes the token and retries. A
                // 401 on any other method, or after a refresh, goes to EnsureSuccessAsync and
                // throws.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && method == HttpMethod.Get && await RefreshAsync(cancellationToken)) continue;
                // GET and HEAD retry 429 and 5xx responses on attempts 0 to 2, with backoffs of
                // 250, 500 and 1000 ms plus any time still left on _nextRequest. The result of
                // attempt 3 is final.
                if ((method == HttpMethod.Get || method == HttpMethod.Head) && (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500) && attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(250 * Math.Pow(2, attempt)), cancellationToken);
                    continue;
                }
                await EnsureSuccessAsync(response, responseBody, path);
                // An empty body is turned into "{}" only when allowEmpty is set; otherwise parsing
                // it throws.
                return JsonDocument.Parse(string.IsNullOrWhiteSpace(responseBody) && allowEmpty ? "{}" : responseBody);
            }
        }
        throw new TradeLockerException("TradeLockerへの接続を再試行しましたが失敗しました: " + path);
#pragma warning restore CA1031
    }

    /// <summary>
    /// Uses the HttpClient directly, outside the gate and spacing. It returns false instead of
    /// throwing when there is no refresh token or the server refuses. It keeps the old refresh
    /// token when the response omits a new one.
    /// </summary>
    private async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_refreshToken)) return false;
        using var response = await _http.PostAsJsonAsync("auth/jwt/refresh", new { refreshToken = _refreshToken }, JsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode) return false;
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        _accessToken = FindString(json.RootElement, "accessToken");
        _refreshToken = FindString(json.RootElement, "refreshToken") ?? _refreshToken;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return !string.IsNullOrWhiteSpace(_accessToken);
    }

    /// <summary>
    /// The audit entry keeps only the first 2000 characters of the body, while the exception
    /// carries the status and the full body. The audit write uses no cancellation token, so a
    /// cancelled call still logs the error.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, string body, string operation)
    {
        if (response.IsSuccessStatusCode) return;
        await _audit.WriteAsync("api.error", new { operation, status = (int)response.StatusCode, body = body[..Math.Min(body.Length, 2000)] }, default);
        throw new TradeLockerException($"{operation} に失敗しました (HTTP {(int)response.StatusCode})", (int)response.StatusCode, body);
    }

    /// <summary>
    /// Returns null both for a missing property and for a node that is not an object, so chained
    /// lookups need no type checks.
    /// </summary>
    private static JsonElement? TryProperty(JsonElement node, string name) => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) ? value : null;
    /// <summary>
    /// Numbers come back as raw text and booleans as "true" or "false". Null, object and array
    /// values give the fallback.
    /// </summary>
    private static string String(JsonElement node, string name, string fallback = "") => TryProperty(node, name) is { } value ? CellString(value) ?? fallback : fallback;
    /// <summary>
    /// Parses with the default integer style, so raw text such as "12.0" or "1e3" falls back
    /// instead of being truncated.
    /// </summary>
    private static long Long(JsonElement node, string name, long fallback = 0) => long.TryParse(String(node, name), out var value) ? value : fallback;
    private static int Int(JsonElement node, string name, int fallback = 0) => int.TryParse(String(node, name), out var value) ? value : fallback;
    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts thousands separators and exponents, so
    /// "1,000.5" reads as 1000.5.
    /// </summary>
    private static decimal Decimal(JsonElement node, string name, decimal fallback) => decimal.TryParse(String(node, name), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// Drops bands with a size of zero or less and sorts by lower range limit, so callers can scan
    /// upward to find the band for a price. ParseTickCosts below works the same way.
    /// </summary>
    private static IReadOnlyList<TickSizeBand> ParseTickSizes(JsonElement node) => TryProperty(node, "tickSize") is { ValueKind: JsonValueKind.Array } rows ? rows.EnumerateArray().Select(x => new TickSizeBand(Decimal(x, "leftRangeLimit", 0), Decimal(x, "tickSize", 0))).Where(x => x.TickSize > 0).OrderBy(x => x.LeftRangeLimit).ToArray() : [];
    private static IReadOnlyList<TickCostBand> ParseTickCosts(JsonElement node) => TryProperty(node, "tickCost") is { ValueKind: JsonValueKind.Array } rows ? rows.EnumerateArray().Select(x => new TickCostBand(Decimal(x, "leftRangeLimit", 0), Decimal(x, "tickCost", 0))).Where(x => x.TickCost > 0).OrderBy(x => x.LeftRangeLimit).ToArray() : [];

    /// <summary>
    /// Object rows are read by name; for them a missing field gives "" rather than null. Array rows
    /// are read by the position of the name in columns, without regard to case. For example,
    /// columns ["id","side"] and row ["77","buy"] give "buy" for side. Other row kinds, and unknown
    /// or out-of-range columns, give null.
    /// </summary>
    private static string? PositionField(JsonElement row, IReadOnlyList<string> columns, string name)
    {
        if (row.ValueKind == JsonValueKind.Object) return String(row, name);
        if (row.ValueKind != JsonValueKind.Array) return null;
        var column = -1;
        for (var i = 0; i < columns.Count; i++)
            if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase)) { column = i; break; }
        return column < 0 || column >= row.GetArrayLength() ? null : CellString(row[column]);
    }

    /// <summary>
    /// Returns 0 when the value is missing or unparseable, and callers treat 0 as an invalid id.
    /// </summary>
    private static long ParseLong(string? value) => long.TryParse(value, out var result) ? result : 0;
    private static decimal ParseDecimal(string? value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;
    /// <summary>
    /// Keeps "missing" and "zero" apart, whereas ParseDecimal merges them into 0.
    /// </summary>
    private static decimal? NullableDecimal(string? value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : null;
    private static decimal RequiredDecimal(string? value) => NullableDecimal(value) ?? throw new TradeLockerException("Required numeric API field is missing.");
    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
    private static string? CellValue(JsonElement row, string[] columns, string name)
    {
        return PositionField(row, columns, name);
    }
    /// <summary>
    /// Numbers are returned as raw text, so decimal precision is not lost to a double conversion.
    /// </summary>
    private static string? CellString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null
    };
    private static bool IsIntegerLike(string? value) => value is not null && long.TryParse(value, out _);

    /// <summary>
    /// Searches depth-first in document order: an object's own property is checked before its
    /// children. For example, {"d":{"orderId":42}} yields "42". When objectFilter is given, it only
    /// limits which objects may supply the property; their children are still searched.
    /// </summary>
    private static string? FindString(JsonElement node, string property, Func<JsonElement, bool>? objectFilter = null)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            if ((objectFilter is null || objectFilter(node)) && node.TryGetProperty(property, out var value)) return CellString(value);
            foreach (var child in node.EnumerateObject()) if (FindString(child.Value, property, objectFilter) is { } found) return found;
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in node.EnumerateArray()) if (FindString(child, property, objectFilter) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// The HttpClient also disposes a handler passed to the constructor, so that handler must not
    /// be reused afterwards.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
#pragma warning restore CA1062
}
