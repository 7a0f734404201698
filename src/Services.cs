/*
 * Wraps a remote trading REST service and maps source symbols onto its instruments. SymbolMapper
 * picks an instrument for a source symbol from a fixed override table, then a normalized exact
 * name, then the closest partial name. TradeLockerClient logs in once, sets a shared bearer
 * header, and sends every later call through SendJsonAsync, which retries, refreshes the token and
 * parses JSON. The client caches instrument names and per-account position column layouts, so
 * calling GetInstrumentsAsync before GetOpenPositionsAsync gives positions readable symbol names
 * instead of "#id". Order, close, modify, login and API errors are written to the audit log.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DralaNia.Copier.Core;

public sealed partial class SymbolMapper
{
    /// <summary>
    /// Candidate instruments the mapper searches, in the order given; that order breaks ties in the
    /// partial-name match.
    /// </summary>
    private readonly IReadOnlyList<TradeLockerInstrument> _instruments;
    /// <summary>
    /// Source symbol to target instrument name. The default table ignores case; a supplied table
    /// keeps its own comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _overrides;

    public SymbolMapper(IReadOnlyList<TradeLockerInstrument> instruments, IReadOnlyDictionary<string, string>? overrides = null)
    {
        _instruments = instruments;
        _overrides = overrides ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries three steps in turn: the override entry, then equal normalized names, then the partial
    /// match. An override whose target name is not in the list falls through to the normalized
    /// steps instead of failing.
    /// </summary>
    public TradeLockerInstrument Map(string sourceSymbol)
    {
        if (_overrides.TryGetValue(sourceSymbol, out var target))
        {
            var configured = _instruments.FirstOrDefault(x => x.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (configured is not null) return configured;
        }

        var source = Normalize(sourceSymbol);
        var exact = _instruments.FirstOrDefault(x => Normalize(x.Name) == source);
        if (exact is not null) return exact;

        // Keeps instruments whose normalized name contains the source or is contained in it, then
        // takes the smallest length gap. For example, "GER40" against "GER40CASH" and "GER" has
        // gaps of 4 and 2, so "GER" wins. OrderBy is stable, so equal gaps keep list order. A
        // source that normalizes to empty matches every name, so the shortest name wins.
        var candidate = _instruments
            .Where(x => Normalize(x.Name).Contains(source, StringComparison.OrdinalIgnoreCase) ||
                source.Contains(Normalize(x.Name), StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => Math.Abs(Normalize(x.Name).Length - source.Length))
            .FirstOrDefault();
        // Thrown only when no step matched; the message points the user to an explicit entry in
        // the symbol map file.
        return candidate ?? throw new InvalidOperationException($"銘柄 {sourceSymbol} に対応するTradeLocker銘柄が見つかりません。symbol-map.jsonで明示指定してください。");
    }

    public static string Normalize(string value)
    {
        // Upper-cases the value and strips everything but A-Z and 0-9, so "eur/usd.m" becomes
        // "EURUSDM".
        var normalized = NonAlphaNumeric().Replace(value.ToUpperInvariant(), string.Empty);
        // The first known code found inside the stripped text replaces it entirely, so order
        // matters: "EURUSDM" becomes "EURUSD", and "US100CASH" becomes "US100".
        foreach (var known in new[] { "EURUSD", "GBPUSD", "USDJPY", "AUDUSD", "USDCAD", "USDCHF", "NZDUSD", "XAUUSD", "XAGUSD", "BTCUSD", "ETHUSD", "NAS100", "US100", "US30", "SPX500", "US500" })
        {
            if (normalized.Contains(known, StringComparison.Ordinal)) { normalized = known; break; }
        }
        // Folds index aliases into one name, so "US100" and "NAS100" compare equal, as do "US500"
        // and "SPX500".
        return normalized switch { "US100" => "NAS100", "US500" => "SPX500", _ => normalized };
    }

    [GeneratedRegex("[^A-Z0-9]")]
    private static partial Regex NonAlphaNumeric();
}

public sealed class TradeLockerClient : ITradeLockerClient, IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly AuditLogger _audit;
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// Tradable instrument id to name, filled by GetInstrumentsAsync and read when labelling
    /// positions.
    /// </summary>
    private readonly Dictionary<long, string> _instrumentNames = new();
    /// <summary>
    /// Position column ids per account number, fetched once from the trade config and never
    /// refreshed.
    /// </summary>
    private readonly Dictionary<int, string[]> _positionColumns = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public TradeLockerClient(Uri baseUri, AuditLogger audit, HttpMessageHandler? handler = null)
    {
        _audit = audit;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUri;
        // The timeout applies to each send, so one SendJsonAsync call with retries can take
        // several times this long.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DralaNia-Copier/0.11.0");
    }

    /// <summary>
    /// True once a non-blank access token is held; a failed refresh can set the token back to null.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_accessToken);

    public async Task LoginAsync(TradeLockerCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Login bypasses SendJsonAsync, so a failed login is not retried or refreshed.
        using var response = await _http.PostAsJsonAsync("auth/jwt/token", credentials, JsonOptions, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        await EnsureSuccessAsync(response, body, "TradeLockerログイン");
        using var json = JsonDocument.Parse(body);
        // FindString searches the whole response tree, so the token is found whether it is at the
        // root or nested.
        _accessToken = FindString(json.RootElement, "accessToken") ?? throw new TradeLockerException("TradeLocker応答にaccessTokenがありません。");
        _refreshToken = FindString(json.RootElement, "refreshToken");
        // Every later request on this HttpClient carries this header; RefreshAsync overwrites it.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        // Only the email and server are logged, not the whole credentials object.
        await _audit.WriteAsync("auth.login", new { ok = true, credentials.Email, credentials.Server }, cancellationToken);
    }

    public async Task<IReadOnlyList<TradeLockerAccount>> GetAccountsAsync(CancellationToken cancellationToken = default)
    {
        using var json = await SendJsonAsync(HttpMethod.Get, "auth/jwt/all-accounts", null, null, cancellationToken);
        // Looks for "accounts" at the root, then under "d"; if neither is an array, the result is
        // empty rather than an error.
        var accountsNode = TryProperty(json.RootElement, "accounts") ?? TryProperty(TryProperty(json.RootElement, "d") ?? json.RootElement, "accounts");
        if (accountsNode is not { ValueKind: JsonValueKind.Array }) return Array.Empty<TradeLockerAccount>();
        // Each field is read leniently: numbers may arrive as JSON numbers or strings, and missing
        // fields fall back to 0 or "". The name falls back to "Account #" plus the id.
        return accountsNode.Value.EnumerateArray().Select(x => new TradeLockerAccount(
            Long(x, "id"), Int(x, "accNum"), String(x, "name", $"Account #{String(x, "id", "")}"), String(x, "currency", ""), String(x, "status", ""),
            Decimal(x, "accountBalance", Decimal(x, "aaccountBalance", 0)))).ToArray();
    }

    public async Task<IReadOnlyList<TradeLockerInstrument>> GetInstrumentsAsync(TradeLockerAccount account, CancellationToken cancellationToken = default)
    {
        using var json = await SendJsonAsync(HttpMethod.Get, $"trade/accounts/{account.AccountId}/instruments", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var instrumentsNode = TryProperty(data, "instruments") ?? data;
        if (instrumentsNode.ValueKind != JsonValueKind.Array) return Array.Empty<TradeLockerInstrument>();
        var result = new List<TradeLockerInstrument>();
        foreach (var item in instrumentsNode.EnumerateArray())
        {
            // Uses the first route of type TRADE; without one, the instrument's own "routeId" is
            // used, and that defaults to 0.
            var route = TryProperty(item, "routes") is { ValueKind: JsonValueKind.Array } routes
                ? routes.EnumerateArray().FirstOrDefault(x => String(x, "type", "").Equals("TRADE", StringComparison.OrdinalIgnoreCase))
                : default;
            // The id falls back from "tradableInstrumentId" to "id". Lot fields default to size 1,
            // step 0.01, min 0.01 and max 100 when absent or unparseable.
            result.Add(new TradeLockerInstrument(
                Long(item, "tradableInstrumentId", Long(item, "id")),
                String(item, "name", String(item, "symbol", "")),
                route.ValueKind == JsonValueKind.Object ? Long(route, "id") : Long(item, "routeId"),
                Decimal(item, "lotSize", 1), Decimal(item, "lotStep", 0.01m), Decimal(item, "minLot", 0.01m), Decimal(item, "maxLot", 100)));
        }
        // Overwrites the cached name for each id, so instruments from several accounts share one
        // cache.
        foreach (var instrument in result) _instrumentNames[instrument.TradableInstrumentId] = instrument.Name;
        return result;
    }

    public async Task<IReadOnlyList<TradeLockerPosition>> GetOpenPositionsAsync(TradeLockerAccount account, CancellationToken cancellationToken = default)
    {
        // The column layout is needed because position rows may be plain arrays whose meaning
        // depends on the configured column order.
        var columns = await GetPositionColumnsAsync(account, cancellationToken);
        using var json = await SendJsonAsync(HttpMethod.Get, $"trade/accounts/{account.AccountId}/positions", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var positionsNode = TryProperty(data, "positions") ?? data;
        if (positionsNode.ValueKind != JsonValueKind.Array) return Array.Empty<TradeLockerPosition>();
        var result = new List<TradeLockerPosition>();
        foreach (var item in positionsNode.EnumerateArray())
        {
            var id = PositionField(item, columns, "id");
            // Rows without an id are dropped; this includes every array row when no column layout
            // was found.
            if (string.IsNullOrWhiteSpace(id)) continue;
            var instrumentId = ParseLong(PositionField(item, columns, "tradableInstrumentId"));
            // Any side other than "sell", including a missing one, becomes Buy. Unparseable
            // quantity or price become 0, and a blank strategy id becomes null.
            result.Add(new TradeLockerPosition(
                id, instrumentId, _instrumentNames.GetValueOrDefault(instrumentId, instrumentId > 0 ? $"#{instrumentId}" : "UNKNOWN"),
                string.Equals(PositionField(item, columns, "side"), "sell", StringComparison.OrdinalIgnoreCase) ? TradeSide.Sell : TradeSide.Buy,
                ParseDecimal(PositionField(item, columns, "qty")), ParseDecimal(PositionField(item, columns, "avgPrice")),
                NullIfWhiteSpace(PositionField(item, columns, "strategyId"))));
        }
        return result;
    }

    private async Task<string[]> GetPositionColumnsAsync(TradeLockerAccount account, CancellationToken cancellationToken)
    {
        // An empty layout is cached too, so a config without columns is not fetched again for that
        // account.
        if (_positionColumns.TryGetValue(account.AccountNumber, out var cached)) return cached;
        using var json = await SendJsonAsync(HttpMethod.Get, "trade/config", null, account.AccountNumber, cancellationToken);
        var data = TryProperty(json.RootElement, "d") ?? json.RootElement;
        var columns = TryProperty(data, "positionsConfig") is { } config ? TryProperty(config, "columns") : null;
        // Keeps the non-blank column ids in order; their positions are the indexes used by
        // PositionField.
        string[] names = columns is { ValueKind: JsonValueKind.Array }
            ? [.. columns.Value.EnumerateArray().Select(x => String(x, "id", "")).Where(x => !string.IsNullOrWhiteSpace(x))]
            : Array.Empty<string>();
        _positionColumns[account.AccountNumber] = names;
        return names;
    }

    public async Task<TradeLockerInstrument> GetInstrumentDetailsAsync(TradeLockerAccount account, TradeLockerInstrument instrument, CancellationToken cancellationToken = default)
    {
        using var json = await SendJsonAsync(HttpMethod.Get, $"trade/instruments/{instrument.TradableInstrumentId}?routeId={instrument.TradeRouteId}&locale=en", null, account.AccountNumber, cancellationToken);
        var d = TryProperty(json.RootElement, "d") ?? json.RootElement;
        // Returns a copy with only the lot fields replaced; any field missing from the response
        // keeps its earlier value.
        return instrument with
        {
            LotSize = Decimal(d, "lotSize", instrument.LotSize),
            LotStep = Decimal(d, "lotStep", instrument.LotStep),
            MinLot = Decimal(d, "minLot", instrument.MinLot),
            MaxLot = Decimal(d, "maxLot", instrument.MaxLot)
        };
    }

    public async Task<PlaceOrderResult> PlaceMarketOrderAsync(PlaceOrderRequest request, CancellationToken cancellationToken = default)
    {
        // Builds an immediate-or-cancel market order. The side is sent lower-case, and strategyId
        // is sent even when null.
        var payload = new Dictionary<string, object?>
        {
            ["qty"] = request.Quantity,
            ["routeId"] = request.Instrument.TradeRouteId,
            ["side"] = request.Side.ToString().ToLowerInvariant(),
            ["validity"] = "IOC",
            ["type"] = "market",
            ["tradableInstrumentId"] = request.Instrument.TradableInstrumentId,
            ["strategyId"] = request.StrategyId
        };
        // Stop loss and take profit are sent as absolute prices, and only when given.
        if (request.StopLoss is not null) { payload["stopLoss"] = request.StopLoss; payload["stopLossType"] = "absolute"; }
        if (request.TakeProfit is not null) { payload["takeProfit"] = request.TakeProfit; payload["takeProfitType"] = "absolute"; }
        using var json = await SendJsonAsync(HttpMethod.Post, $"trade/accounts/{request.Account.AccountId}/orders", payload, request.Account.AccountNumber, cancellationToken);
        // An order id is required; the position id may be missing, and the caller then gets null
        // and can use ResolvePositionIdAsync.
        var orderId = FindString(json.RootElement, "orderId") ?? throw new TradeLockerException("注文応答にorderIdがありません。");
        await _audit.WriteAsync("trade.open", new { request.Account.AccountId, Symbol = request.Instrument.Name, request.Side, request.Quantity, orderId, request.StrategyId }, cancellationToken);
        return new PlaceOrderResult(orderId, FindString(json.RootElement, "positionId"));
    }

    /// <summary>
    /// Polls open positions up to 6 times, waiting 350, 700, 1050, 1400 and 1750 ms between polls
    /// (5250 ms in all), and returns null if nothing matches.
    /// </summary>
    public async Task<string?> ResolvePositionIdAsync(TradeLockerAccount account, PositionLink link, CancellationToken cancellationToken = default)
    {
        for (var attempt = 0; attempt < 6; attempt++)
        {
            using var json = await SendJsonAsync(HttpMethod.Get, $"trade/accounts/{account.AccountId}/positions", null, account.AccountNumber, cancellationToken);
            // First looks for an object-shaped position whose strategyId equals the link's and
            // takes its positionId.
            var direct = FindString(json.RootElement, "positionId", x => FindString(x, "strategyId") == link.StrategyId);
            if (direct is not null) return direct;
            var positions = TryProperty(json.RootElement, "d") ?? json.RootElement;
            var positionsNode = TryProperty(positions, "positions");
            if (positionsNode is { ValueKind: JsonValueKind.Array })
                foreach (var row in positionsNode.Value.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Array) continue;
                    var values = row.EnumerateArray().Select(CellString).ToArray();
                    // For array rows, any cell equal to the strategy id or order id counts as a
                    // match, and the first cell that parses as an integer is returned as the
                    // position id.
                    if (values.Contains(link.StrategyId) || values.Contains(link.OrderId)) return values.FirstOrDefault(IsIntegerLike);
                }
            if (attempt < 5) await Task.Delay(350 * (attempt + 1), cancellationToken);
        }
        return null;
    }

    public async Task ClosePositionAsync(TradeLockerAccount account, string positionId, decimal quantity, string strategyId, CancellationToken cancellationToken = default)
    {
        // The strategy id is URI-escaped because it travels in the query string.
        var path = $"trade/positions/{positionId}?strategyId={Uri.EscapeDataString(strategyId)}";
        // allowEmpty lets an empty success body parse as "{}" instead of failing JSON parsing.
        using var _ = await SendJsonAsync(HttpMethod.Delete, path, new { qty = quantity }, account.AccountNumber, cancellationToken, allowEmpty: true);
        await _audit.WriteAsync("trade.close", new { account.AccountId, positionId, quantity, strategyId }, cancellationToken);
    }

    public async Task ModifyPositionAsync(TradeLockerAccount account, string positionId, decimal? stopLoss, decimal? takeProfit, string strategyId, CancellationToken cancellationToken = default)
    {
        var path = $"trade/positions/{positionId}?strategyId={Uri.EscapeDataString(strategyId)}";
        // Both prices go in the body, so a null one is sent as an explicit null.
        using var _ = await SendJsonAsync(HttpMethod.Patch, path, new { stopLoss, takeProfit }, account.AccountNumber, cancellationToken, allowEmpty: true);
        await _audit.WriteAsync("trade.modify", new { account.AccountId, positionId, stopLoss, takeProfit, strategyId }, cancellationToken);
    }

    private async Task<JsonDocument> SendJsonAsync(HttpMethod method, string path, object? body, int? accNum, CancellationToken cancellationToken, bool allowEmpty = false)
    {
        // Up to 4 attempts. A new request is built each time because an HttpRequestMessage cannot
        // be sent twice.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
            // The account number goes in an "accNum" header on account-scoped calls only.
            if (accNum is not null) request.Headers.TryAddWithoutValidation("accNum", accNum.Value.ToString());
            using var response = await _http.SendAsync(request, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            // A 401 is retried once, and only on the first attempt, and only if the refresh
            // succeeds; otherwise it falls through to EnsureSuccessAsync and throws.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && await RefreshAsync(cancellationToken)) continue;
            // For 429 and 5xx, the first three attempts back off 250, 500 and 1000 ms. On the
            // fourth attempt the status reaches EnsureSuccessAsync and throws.
            if ((response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500) && attempt < 3)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * Math.Pow(2, attempt)), cancellationToken);
                continue;
            }
            await EnsureSuccessAsync(response, responseBody, path);
            // The caller owns the returned JsonDocument and must dispose it, as every caller here
            // does with using.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(responseBody) && allowEmpty ? "{}" : responseBody);
        }
        throw new TradeLockerException($"TradeLockerへの接続を再試行しましたが失敗しました: {path}");
    }

    private async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        // Without a refresh token no refresh is tried, so a 401 is reported as-is.
        if (string.IsNullOrWhiteSpace(_refreshToken)) return false;
        using var response = await _http.PostAsJsonAsync("auth/jwt/refresh", new { refreshToken = _refreshToken }, JsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode) return false;
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        _accessToken = FindString(json.RootElement, "accessToken");
        // Keeps the old refresh token when the response omits a new one.
        _refreshToken = FindString(json.RootElement, "refreshToken") ?? _refreshToken;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        // Reports success only if a usable access token came back; the header has been replaced
        // either way.
        return !string.IsNullOrWhiteSpace(_accessToken);
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, string body, string operation)
    {
        if (response.IsSuccessStatusCode) return;
        // The audit entry keeps at most 2000 characters of the body; the exception carries the
        // full body and status.
        await _audit.WriteAsync("api.error", new { operation, status = (int)response.StatusCode, body = body[..Math.Min(body.Length, 2000)] });
        throw new TradeLockerException($"{operation} に失敗しました (HTTP {(int)response.StatusCode})", (int)response.StatusCode, body);
    }

    /// <summary>
    /// Returns null for non-object nodes instead of throwing, so lookups can be chained across
    /// response shapes.
    /// </summary>
    private static JsonElement? TryProperty(JsonElement node, string name) => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) ? value : null;
    /// <summary>
    /// Only string and number values are read; booleans, nulls, objects and arrays give the
    /// fallback.
    /// </summary>
    private static string String(JsonElement node, string name, string fallback) => TryProperty(node, name) is { } value ? CellString(value) ?? fallback : fallback;
    private static long Long(JsonElement node, string name, long fallback = 0) => long.TryParse(String(node, name, ""), out var value) ? value : fallback;
    private static int Int(JsonElement node, string name, int fallback = 0) => int.TryParse(String(node, name, ""), out var value) ? value : fallback;
    private static decimal Decimal(JsonElement node, string name, decimal fallback) => decimal.TryParse(String(node, name, ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Object rows are read by property name; array rows by the index of a case-insensitive match
    /// in the column list. An unknown column or a short row gives null.
    /// </summary>
    private static string? PositionField(JsonElement row, IReadOnlyList<string> columns, string name)
    {
        if (row.ValueKind == JsonValueKind.Object) return String(row, name, "");
        if (row.ValueKind != JsonValueKind.Array) return null;
        var index = -1;
        for (var i = 0; i < columns.Count; i++) if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
        return index >= 0 && index < row.GetArrayLength() ? CellString(row[index]) : null;
    }
    private static long ParseLong(string? value) => long.TryParse(value, out var parsed) ? parsed : 0;
    private static decimal ParseDecimal(string? value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50" and then parses with invariant
    /// culture.
    /// </summary>
    private static string? CellString(JsonElement value) => value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null };
    private static bool IsIntegerLike(string? value) => value is not null && long.TryParse(value, out _);

    /// <summary>
    /// Depth-first search that returns the first matching property's string or number value. The
    /// filter decides only whether a given object's own property may match; the search still goes
    /// into its children either way.
    /// </summary>
    private static string? FindString(JsonElement node, string property, Func<JsonElement, bool>? objectFilter = null)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            if ((objectFilter is null || objectFilter(node)) && node.TryGetProperty(property, out var value)) return CellString(value);
            foreach (var prop in node.EnumerateObject()) if (FindString(prop.Value, property, objectFilter) is { } found) return found;
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray()) if (FindString(item, property, objectFilter) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Disposing the HttpClient also disposes a handler passed to the constructor, since it was
    /// created with the default that owns the handler.
    /// </summary>
    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }
}
