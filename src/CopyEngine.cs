/*
 * Turns MT5 trade events into TradeLocker calls for one account and records each step in the
 * execution journal, so a repeated or retried event resumes rather than sends again. HandleAsync
 * admits an event into the journal inbox under its scoped event id, dispatches on its type, and
 * removes it from the inbox only when the result is retryable. OpenAsync plans a ManagedCopy
 * through PlanAsync. SendOpenAsync saves each OrderAttempt before the network call, and Complete
 * records the answer. CloseAsync keeps a close goal across retries. Failures go through Fail,
 * which picks the copy's next stage, and changes to a copy reach the journal through Save.
 */
using System.Text.Json;

namespace DralaNia.Copier.Core;

/// <summary>
/// Copies MT5 trade events onto one TradeLocker account. Every event but a heartbeat enters the
/// journal's inbox before anything is sent, and every send is written as an OrderAttempt first, so
/// that a retry never sends an order twice.
/// </summary>
public sealed class CopyEngine : ICopyEngine
{
    private readonly ITradeLockerClient _client;
    private readonly TradeLockerAccount _account;
    private readonly IReadOnlyList<TradeLockerInstrument> _instruments;
    private readonly CopierSettings _settings;
    private readonly ExecutionOptions _options;
    /// <summary>
    /// Prefix of every inbox key and copy key made by Key, so equal ids under different scopes give
    /// different keys.
    /// </summary>
    private readonly string _scope;
    private readonly PositionLinkStore _links;
    private readonly ExecutionJournal _journal;
    private readonly AuditLogger _audit;
    /// <summary>
    /// Latest snapshot from AcceptSnapshot. HeartbeatAsync takes it and leaves null, and a newer
    /// snapshot that arrives before the next heartbeat replaces an unread one.
    /// </summary>
    private Mt5PositionSnapshot? _snapshot;

    public CopyEngine(ITradeLockerClient client, TradeLockerAccount account, IReadOnlyList<TradeLockerInstrument> instruments, CopierSettings settings,
        ExecutionOptions options, string scope, PositionLinkStore links, ExecutionJournal journal, AuditLogger audit)
    {
        _client = client;
        _account = account;
        _instruments = instruments;
        _settings = settings;
        _options = options;
        _scope = scope;
        _links = links;
        _journal = journal;
        _audit = audit;
    }

    public CopierState State => CopierState.Active;

    public void AcceptSnapshot(Mt5PositionSnapshot snapshot) => _snapshot = snapshot;

    public async Task<CopyResult> HandleAsync(TradeEvent tradeEvent, CancellationToken cancellationToken = default)
    {
        CopyResult result;
        try
        {
            // Heartbeats skip the inbox, so every heartbeat runs even when its event id repeats.
            // For any other event, accepted becomes the result of TryAdd, which is false when the
            // scoped event id is already in the inbox.
            var accepted = tradeEvent.Type == TradeEventType.Heartbeat;
            if (!accepted)
                _journal.Update(x => accepted = x.Inbox.TryAdd(Key(tradeEvent.EventId), new AcceptedEvent(_scope, tradeEvent, _settings, _options, DateTimeOffset.UtcNow)));
            // A duplicate reports success, so it is not counted as a failure. The default arm
            // sends Close and every type not named above to CloseAsync.
            result = !accepted ? Result(tradeEvent, true, "", 0, $"Event {tradeEvent.EventId} is a duplicate; nothing was sent.") : tradeEvent.Type switch
            {
                TradeEventType.Heartbeat => await HeartbeatAsync(tradeEvent, cancellationToken),
                TradeEventType.Open => await OpenAsync(tradeEvent, cancellationToken),
                TradeEventType.ModifyStops => await ModifyAsync(tradeEvent, cancellationToken),
                _ => await CloseAsync(tradeEvent, cancellationToken),
            };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets a requested cancellation propagate to the caller. Any other
            // exception, such as GetLink's for a position that was never copied, becomes a failed,
            // non-retryable result.
            result = Result(tradeEvent, false, "", 0, ex.Message);
        }
        // A retryable event leaves the inbox again, so that the sender can send it once more.
        if (result.Retryable) _journal.Update(x => x.Inbox.Remove(Key(tradeEvent.EventId)));
        // Every result is audited, duplicates and heartbeats included, after the inbox has been
        // updated.
        await _audit.WriteAsync("copy.result", result, cancellationToken);
        return result;
    }

    private async Task<CopyResult> OpenAsync(TradeEvent e, CancellationToken ct)
    {
        var copy = FindCopy(e.SourcePositionId);
        // Only a copy that waits for a retry is taken up again.
        if (copy is { Stage: ExecutionStage.Synced }) return Result(e, true, copy.DestinationSymbol, 0, "The position was copied already; nothing was sent.");
        // Any stage other than Synced and RetryWaiting, for example Blocked after a price check,
        // refuses the open without sending and repeats the stored Detail.
        if (copy is { Stage: not ExecutionStage.RetryWaiting }) return Result(e, false, copy.DestinationSymbol, 0, copy.Detail);
        copy ??= new ManagedCopy { Key = Key(e.SourcePositionId), Scope = _scope, Source = e, Settings = _settings, Options = _options, Started = DateTimeOffset.UtcNow };
        try
        {
            if (copy.Instrument is null) await PlanAsync(copy, e, ct);
            var attempt = await SendOpenAsync(copy, e, ct);
            // The position id comes from the order's answer, else from the positions that carry its strategyId.
            var positionId = string.IsNullOrEmpty(attempt.PositionId)
                ? await _client.ResolvePositionIdAsync(_account, new PositionLink(e.SourcePositionId, attempt.OrderId!, "", attempt.Token, copy.DestinationSymbol), ct)
                : attempt.PositionId;
            // Fail then chooses between RetryWaiting and Expired. The saved attempt already holds
            // the order id, so a retry goes straight back to resolving the position instead of
            // placing another order.
            if (positionId is null) throw new RetryableCopyException($"The position of order {attempt.OrderId} did not appear.");
            copy.PositionIds.Add(positionId);
            copy.EverFilled = true;
            copy.Stage = ExecutionStage.Synced;
            Save(copy, $"Copied as position {positionId}.");
            // The link keeps the source and filled volumes that CloseAsync later uses to scale
            // partial closes.
            await _links.SaveAsync(new PositionLink(e.SourcePositionId, attempt.OrderId!, positionId, attempt.Token, copy.DestinationSymbol, e.Volume, attempt.Filled, e.EventId), ct);
            return Result(e, true, copy.DestinationSymbol, attempt.Filled, copy.Detail);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // An open failure that cannot pass leaves the copy Blocked, and OpenAsync refuses
            // every later open of a Blocked copy.
            return Fail(copy, e, ex, copy.Options.Open, copy.OpenAttempts, copy.Started, ExecutionStage.Blocked);
        }
    }

    private async Task PlanAsync(ManagedCopy copy, TradeEvent e, CancellationToken ct)
    {
        // The MT5 symbol is mapped through the overrides and the account's instrument list before
        // TradeLocker is asked for the instrument's details.
        var instrument = await _client.GetInstrumentDetailsAsync(_account, new SymbolMapper(_instruments, _settings.SymbolOverrides).Map(e.Symbol), ct);
        copy.DestinationSymbol = instrument.Name;
        copy.StopLoss = _settings.CopyStopLoss ? e.StopLoss : null;
        copy.TakeProfit = _settings.CopyTakeProfit ? e.TakeProfit : null;
        if (_settings.RiskMode == RiskMode.StopLossRiskRatio)
        {
            var state = await _client.GetAccountStateAsync(_account, ct);
            var quote = await _client.GetQuoteAsync(_account, instrument, ct);
            copy.ConversionRate = await _client.GetCurrencyConversionRateAsync(_account, instrument.QuotingCurrency, _account.Currency, _instruments, ct);
            // In this mode the sizer's quantity and stop replace the volume and the stop chosen
            // above, even when CopyStopLoss is off, and the copy is marked RiskVerified.
            var sizing = StopLossRiskSizer.Calculate(e, state, instrument, quote, copy.ConversionRate);
            (copy.DesiredVolume, copy.StopLoss, copy.RiskBudget, copy.RiskVerified) = (sizing.Quantity, sizing.StopLoss, sizing.TargetRiskAmount, true);
        }
        else copy.DesiredVolume = LotRounder.Calculate(e, _settings, _account, instrument);
        // Set last, so that a plan cut short is made again on the retry.
        copy.Instrument = instrument;
    }

    private async Task<OrderAttempt> SendOpenAsync(ManagedCopy copy, TradeEvent e, CancellationToken ct)
    {
        var last = copy.Attempts.LastOrDefault();
        // An attempt whose answer was lost is looked up by its token; an order found is that attempt's order.
        if (last is { OrderId: null } && (await _client.GetOrdersAsync(_account, true, last.SentAt, ct)).FirstOrDefault(x => x.StrategyId == last.Token) is { } found)
            return Complete(copy, last with { OrderId = found.Id, PositionId = found.PositionId ?? "", Filled = found.FilledQuantity, Final = true });
        // An attempt that holds an order id is returned as it is, so a retry never places that
        // order again. An attempt whose order was not found by its token falls through, and a new
        // attempt goes out under a new token.
        if (last is { OrderId: not null }) return last;
        // Once CanSend refuses, this exception reaches Fail. Fail's own CanSend check then fails
        // as well, so the copy ends Expired.
        if (!copy.Options.Open.CanSend(copy.OpenAttempts, copy.Started, DateTimeOffset.UtcNow)) throw new RetryableCopyException("The open retry window has passed.");
        var quote = await _client.GetQuoteAsync(_account, copy.Instrument!, ct);
        var price = e.Side == TradeSide.Buy ? quote.Ask : quote.Bid;
        // Example: an MT5 price of 1.1000 and a 0.5 percent limit allow 0.0055. An ask of 1.1060
        // is 0.0060 away, so the order is refused. Fail treats this InvalidOperationException as
        // lasting and leaves the copy Blocked.
        if (Math.Abs(price - e.Price) > e.Price * copy.Options.MaxPriceDeviationPercent / 100m)
            throw new InvalidOperationException($"The TradeLocker price {price} is more than {copy.Options.MaxPriceDeviationPercent}% away from the MT5 price {e.Price}; nothing was sent.");
        // The token is sent as the order's strategyId and combines the source position with the
        // attempt number, for example DN123-2 for the second attempt on position 123.
        var attempt = new OrderAttempt($"DN{e.SourcePositionId}-{copy.OpenAttempts + 1}", "Open", "", copy.DesiredVolume, 0, copy.DesiredVolume, DateTimeOffset.UtcNow,
            StopLoss: copy.StopLoss, TakeProfit: copy.TakeProfit);
        copy.Attempts.Add(attempt);
        copy.OpenAttempts++;
        copy.Stage = ExecutionStage.Checking;
        // The attempt is journaled in stage Checking before the order goes out, so if the answer
        // is lost, the next try looks the order up by its token instead of placing another.
        Save(copy, "The order was sent.");
        var placed = await _client.PlaceMarketOrderAsync(new PlaceOrderRequest(_account, copy.Instrument!, e.Side, copy.DesiredVolume, copy.StopLoss, copy.TakeProfit, attempt.Token), ct);
        // This path records the whole desired volume as filled, while the lookup path above takes
        // the filled quantity that the order reports.
        return Complete(copy, attempt with { OrderId = placed.OrderId, PositionId = placed.PositionId ?? "", Filled = copy.DesiredVolume, Final = true });
    }

    private OrderAttempt Complete(ManagedCopy copy, OrderAttempt attempt)
    {
        copy.Attempts[^1] = attempt;
        Save(copy, $"Order {attempt.OrderId} filled {attempt.Filled}.");
        return attempt;
    }

    private async Task<CopyResult> CloseAsync(TradeEvent e, CancellationToken ct)
    {
        // GetLink runs outside the try, so an event for a position that was never copied fails in
        // HandleAsync as a non-retryable result and no copy is changed.
        var link = GetLink(e);
        // Without a journaled copy, one is built from the link, so the close can still be tracked
        // and retried.
        var copy = FindCopy(e.SourcePositionId) ?? new ManagedCopy { Key = Key(e.SourcePositionId), Scope = _scope, Options = _options, DestinationSymbol = link.Symbol, Stage = ExecutionStage.Synced };
        var full = e.Type == TradeEventType.Close;
        try
        {
            // The open volume is 0 when the position is no longer listed, which leaves nothing to
            // send.
            var open = (await _client.GetOpenPositionsAsync(_account, ct)).FirstOrDefault(x => x.PositionId == link.PositionId)?.Volume ?? 0;
            // A retry keeps the goal of its first try and closes only what still stands above it.
            if (copy.CloseGoal is null)
            {
                // A full close takes all that is open. A partial close scales the event volume by
                // the link's destination-to-source initial volume ratio and rounds down. Example:
                // source 2.0, destination 1.0 and an event of 0.5 give 0.25, which becomes 0.2
                // with a lot step of 0.1.
                var volume = full || open == 0 ? open : LotRounder.RoundDownAllowZero(link.DestinationInitialVolume * e.Volume / link.SourceInitialVolume, copy.Instrument?.LotStep ?? 0, open);
                // Returns success without saving the copy, and the goal stays unset.
                if (volume <= 0) return Result(e, true, link.Symbol, 0, "Nothing to close; nothing was sent.");
                (copy.CloseGoal, copy.CloseStarted, copy.CloseAttempts) = (open - volume, DateTimeOffset.UtcNow, 0);
            }
            // Example: with a goal of 0.8, a retry that finds 0.9 still open closes only 0.1, and
            // one that finds 0.8 or less sends nothing.
            var quantity = Math.Max(0, open - copy.CloseGoal.Value);
            if (quantity > 0)
            {
                // The window runs from CloseStarted, which is set when the goal is first fixed and
                // not at each retry.
                if (!copy.Options.Close.CanSend(copy.CloseAttempts, copy.CloseStarted!.Value, DateTimeOffset.UtcNow)) throw new RetryableCopyException("The close retry window has passed.");
                copy.Attempts.Add(new OrderAttempt(link.StrategyId, e.Type.ToString(), link.PositionId, quantity, open, copy.CloseGoal.Value, DateTimeOffset.UtcNow));
                copy.CloseAttempts++;
                Save(copy, "The close was sent.");
                await _client.ClosePositionAsync(_account, link.PositionId, quantity, link.StrategyId, ct);
                copy.Attempts[^1] = copy.Attempts[^1] with { Filled = quantity, Final = true };
            }
            (copy.CloseGoal, copy.CloseStarted) = (null, null);
            // A partial close leaves the copy Synced but sets HaltIncrease, and nothing in this
            // class clears it again.
            copy.Stage = full ? ExecutionStage.SourceClosed : ExecutionStage.Synced;
            copy.HaltIncrease |= !full;
            Save(copy, $"Closed {quantity} of position {link.PositionId}.");
            return Result(e, true, link.Symbol, quantity, copy.Detail);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A close failure that cannot pass keeps the copy's present stage instead of blocking
            // it.
            return Fail(copy, e, ex, copy.Options.Close, copy.CloseAttempts, copy.CloseStarted ?? DateTimeOffset.UtcNow, copy.Stage);
        }
    }

    private async Task<CopyResult> ModifyAsync(TradeEvent e, CancellationToken ct)
    {
        // ModifyAsync has no catch of its own, so every failure here, from a missing link to an
        // HTTP error, becomes a non-retryable result in HandleAsync.
        var link = GetLink(e);
        var stopLoss = e.StopLoss;
        // In SL risk mode the stop keeps its MT5 distance, measured from the destination's entry.
        if (_settings.RiskMode == RiskMode.StopLossRiskRatio && stopLoss is not null)
        {
            var position = (await _client.GetOpenPositionsAsync(_account, ct)).FirstOrDefault(x => x.PositionId == link.PositionId)
                ?? throw new InvalidOperationException($"Position {link.PositionId} is not open on TradeLocker.");
            stopLoss = StopLossRiskSizer.MapStopByDistance(e.Price, stopLoss.Value, e.Side, position.AveragePrice, FindCopy(e.SourcePositionId)!.Instrument!);
        }
        // Both copy flags go to the client along with the levels, so a stop mapped above is still
        // sent with CopyStopLoss as it stands.
        await _client.ModifyPositionAsync(_account, link.PositionId, stopLoss, _settings.CopyStopLoss, e.TakeProfit, _settings.CopyTakeProfit, link.StrategyId, ct);
        return Result(e, true, link.Symbol, 0, $"Stops of position {link.PositionId} sent.");
    }

    private async Task<CopyResult> HeartbeatAsync(TradeEvent e, CancellationToken ct)
    {
        // Exchange takes the snapshot and leaves null, so each snapshot is reconciled by one
        // heartbeat only, and later heartbeats report nothing to reconcile.
        var snapshot = Interlocked.Exchange(ref _snapshot, null);
        if (snapshot is null) return Result(e, true, "", 0, "No snapshot to reconcile.");
        var mismatches = PositionReconciler.FindMismatches(snapshot.Positions, await _client.GetOpenPositionsAsync(_account, ct), _links.GetAll());
        // Mismatches are only audited, and nothing is sent to correct them.
        if (mismatches.Count > 0) await _audit.WriteAsync("reconcile.mismatch", mismatches, ct);
        return Result(e, true, "", 0, $"{mismatches.Count} position mismatches.");
    }

    /// <summary>
    /// A failure that may pass (HTTP 429 or 5xx, a timeout, a lost connection) waits for a retry
    /// while the policy allows one, and expires after; any other failure takes the given stage.
    /// </summary>
    private CopyResult Fail(ManagedCopy copy, TradeEvent e, Exception ex, RetryPolicy policy, int attempts, DateTimeOffset started, ExecutionStage otherwise)
    {
        // Status 429 and any status of 500 or more count as passing. A TaskCanceledException here
        // is never the caller's cancellation, because the callers' filters let that through.
        var mayPass = ex is RetryableCopyException or HttpRequestException or TaskCanceledException or TradeLockerException { StatusCode: 429 or >= 500 };
        var retry = mayPass && policy.CanSend(attempts, started, DateTimeOffset.UtcNow);
        // Example: a 503 inside the window gives RetryWaiting and a retryable result, and
        // HandleAsync then frees the inbox entry. The same 503 past the window gives Expired, and
        // a 400 gives the stage the caller chose.
        copy.Stage = retry ? ExecutionStage.RetryWaiting : mayPass ? ExecutionStage.Expired : otherwise;
        // The close goal is cleared unless a retry follows, so a later close event fixes a fresh
        // one.
        if (!retry) (copy.CloseGoal, copy.CloseStarted) = (null, null);
        Save(copy, ex.Message);
        return Result(e, false, copy.DestinationSymbol, 0, ex.Message, retry);
    }

    private PositionLink GetLink(TradeEvent e) =>
        _links.Get(e.SourcePositionId) ?? throw new InvalidOperationException($"MT5 position {e.SourcePositionId} was never copied.");

    private ManagedCopy? FindCopy(long sourcePositionId) => _journal.Read().Copies.FirstOrDefault(x => x.Key == Key(sourcePositionId));

    private void Save(ManagedCopy copy, string detail)
    {
        copy.Detail = detail;
        copy.UpdatedAt = DateTimeOffset.UtcNow;
        // The journal keeps its own copy, so that later changes here reach it only through Save.
        var saved = JsonSerializer.Deserialize<ManagedCopy>(JsonSerializer.Serialize(copy))!;
        // Removing by key before adding leaves exactly one journaled copy per key after each Save.
        _journal.Update(x => { x.Copies.RemoveAll(c => c.Key == copy.Key); x.Copies.Add(saved); });
    }

    /// <summary>
    /// For example, scope S and id 7 give "S:7". Event ids and source position ids share this form
    /// but are kept apart, one set in the inbox and the other in the copy list.
    /// </summary>
    private string Key(object id) => $"{_scope}:{id}";

    /// <summary>
    /// Only Fail passes retryable, so every other result is non-retryable.
    /// </summary>
    private static CopyResult Result(TradeEvent e, bool success, string symbol, decimal volume, string message, bool retryable = false) =>
        new(success, e.EventId, e.Type.ToString(), symbol, volume, message, DateTimeOffset.UtcNow, retryable);
}
