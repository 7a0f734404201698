/*
 * Drives the copy engine against the TradeLocker stub through Harness. Each test feeds MT5 trade
 * events, then reads back what stands on TradeLocker, in the position link store and in the
 * execution journal. Every test starts its own stub, data folder and engine, so event ids such as
 * o1 can recur across tests; within one test the id is what marks a duplicate. Several tests
 * inject HTTP failures through the harness intercept. They check that a send whose answer was lost
 * is recognised on retry rather than sent twice.
 */
using System.Net;
using static DralaNia.Copier.Core.Tests.Harness;
using static DralaNia.Copier.Core.TradeEventType;

namespace DralaNia.Copier.Core.Tests;

public class CopyEngineTests
{
    /// <summary>
    /// Same-lot sizing with both stop levels copied, shared by tests whose outcome does not depend
    /// on the risk mode.
    /// </summary>
    static readonly CopierSettings SameLot = new(RiskMode.SameLot, 1m, true, true);

    /// <summary>
    /// The take profit of 1.095 arrives unchanged in every mode, and only the stop-loss risk mode
    /// moves the stop. For Multiplier, the 2 from the settings doubles the source's 0.5 into 1.0.
    /// </summary>
    [Theory]
    [InlineData(RiskMode.SameLot, 0.5, 1.080)]
    [InlineData(RiskMode.Multiplier, 1.0, 1.080)]
    [InlineData(RiskMode.BalanceRatio, 1.0, 1.080)] // 0.5 × 10,000 / 5,000
    [InlineData(RiskMode.StopLossRiskRatio, 0.2, 1.08005)] // 1% of 10,000 over 500 a lot; the stop keeps its 0.0050 below the ask
    public async Task Open_copies_the_position_sized_by_the_risk_mode(RiskMode mode, double volume, double stopLoss)
    {
        await using var h = await StartAsync(new(mode, 2m, true, true));
        var result = await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        Assert.True(result.Success, result.Message);
        var position = Assert.Single(await h.PositionsAsync());
        Assert.Equal((decimal)volume, position.Volume);
        Assert.Equal(((decimal?)stopLoss, (decimal?)1.095m), await h.StopsAsync(position.PositionId));
        // The link is keyed by MT5 position 900, the id Event uses by default.
        Assert.Equal(position.PositionId, h.Links.Get(900)!.PositionId);
        // A completed open leaves the journal's single copy at Synced.
        Assert.Equal(ExecutionStage.Synced, h.Copy().Stage);
    }

    [Fact]
    public async Task Close_closes_the_whole_linked_position()
    {
        await using var h = await StartAsync(SameLot);
        // A close for a source position that was never opened must answer without sending
        // anything, before any link exists.
        Assert.Contains("never copied", (await h.Engine.HandleAsync(Event("c0", Close, 0.5m))).Message);
        await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        var result = await h.Engine.HandleAsync(Event("c1", Close, 0.5m));
        Assert.True(result.Success, result.Message);
        // The closed volume is the whole 0.5 the copy held, not a share computed from the event's
        // volume.
        Assert.Equal(0.5m, result.Volume);
        Assert.Empty(await h.PositionsAsync());
        Assert.Equal(ExecutionStage.SourceClosed, h.Copy().Stage);
    }

    [Fact]
    public async Task PartialClose_closes_the_copys_share_floored_to_the_lot_step()
    {
        await using var h = await StartAsync(new(RiskMode.Multiplier, 1.5m, true, true));
        await h.Engine.HandleAsync(Event("o1", Open, 0.5m)); // 0.75 on TradeLocker
        var none = await h.Engine.HandleAsync(Event("p1", PartialClose, 0.005m)); // 0.0075 floors to 0
        Assert.Equal((true, 0m), (none.Success, none.Volume));
        // 0.2 × 1.5 is 0.3, leaving 0.75 − 0.3 = 0.45 open, and after the partial closes the
        // journal flags the copy with HaltIncrease.
        var part = await h.Engine.HandleAsync(Event("p2", PartialClose, 0.2m));
        Assert.Equal(0.3m, part.Volume);
        Assert.Equal(0.45m, Assert.Single(await h.PositionsAsync()).Volume);
        Assert.True(h.Copy().HaltIncrease);
    }

    /// <summary>
    /// The Open carries stop 1.080 and take profit 1.095, so a null here shows the flag kept that
    /// level off TradeLocker entirely, not only out of the modify.
    /// </summary>
    [Theory]
    [InlineData(RiskMode.SameLot, true, true, 1.082, 1.1)]
    [InlineData(RiskMode.SameLot, false, true, null, 1.1)]
    [InlineData(RiskMode.SameLot, true, false, 1.082, null)]
    [InlineData(RiskMode.StopLossRiskRatio, true, true, 1.08205, 1.1)] // 0.0030 below the destination's entry of 1.08505
    public async Task ModifyStops_sends_the_flagged_levels(RiskMode mode, bool copyStopLoss, bool copyTakeProfit, double? stopLoss, double? takeProfit)
    {
        await using var h = await StartAsync(new(mode, 1m, copyStopLoss, copyTakeProfit));
        await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        var result = await h.Engine.HandleAsync(Event("m1", ModifyStops, 0.5m, stopLoss: 1.082m) with { TakeProfit = 1.1m });
        Assert.True(result.Success, result.Message);
        var position = Assert.Single(await h.PositionsAsync());
        Assert.Equal(((decimal?)stopLoss, (decimal?)takeProfit), await h.StopsAsync(position.PositionId));
    }

    [Fact]
    public async Task Heartbeat_holds_the_snapshot_against_TradeLocker()
    {
        await using var h = await StartAsync(SameLot);
        await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        // The snapshot holds 900, which the Open linked, and 901, which has no copy. The reconcile
        // therefore counts one mismatch and writes 901 into the day's audit file.
        h.Engine.AcceptSnapshot(new(5001, "MT5-Demo", DateTimeOffset.UtcNow,
            [new(900, "EURUSD", TradeSide.Buy, 0.5m, 1.085m), new(901, "XAUUSD", TradeSide.Sell, 1m, 2350m)]));
        var result = await h.Engine.HandleAsync(Event("h1", Heartbeat, 0m));
        Assert.Equal("1 position mismatches.", result.Message);
        Assert.Contains("\"SourcePositionId\":901", File.ReadAllText(Directory.GetFiles(h.Data, "audit-*.jsonl").Single()).Split('\n').Single(x => x.Contains("reconcile.mismatch")));
        // The first heartbeat consumes the snapshot, so the next one has nothing to compare.
        Assert.Equal("No snapshot to reconcile.", (await h.Engine.HandleAsync(Event("h2", Heartbeat, 0m))).Message);
        // Reconciling only reports: the unmatched 901 opens nothing and the linked copy stays.
        Assert.Single(await h.PositionsAsync());
    }

    [Fact]
    public async Task A_duplicate_event_id_sends_nothing()
    {
        await using var h = await StartAsync(SameLot);
        await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        // Same event id with a different position id: the id alone makes it a duplicate, and the
        // answer still reports success.
        var again = await h.Engine.HandleAsync(Event("o1", Open, 0.5m, position: 901));
        Assert.True(again.Success);
        Assert.Contains("duplicate", again.Message);
        Assert.Single(await h.PositionsAsync());
    }

    [Fact]
    public async Task An_open_too_far_from_the_quote_is_blocked_unsent()
    {
        await using var h = await StartAsync(SameLot);
        // 1.09 is far from the stub's quote near 1.085. The block is final, neither success nor
        // retryable, and no position appears.
        var result = await h.Engine.HandleAsync(Event("o1", Open, 0.5m, price: 1.09m));
        Assert.False(result.Success || result.Retryable);
        Assert.Contains("away from the MT5 price", result.Message);
        Assert.Empty(await h.PositionsAsync());
        Assert.Equal(ExecutionStage.Blocked, h.Copy().Stage);
    }

    [Fact]
    public async Task A_failed_send_is_retryable_until_the_policy_expires()
    {
        // The intercept answers every order POST with 503 without reaching the stub. With the
        // first policy set to (true, 10, 2), the test expects the first failure to wait for a
        // retry and the second to expire the copy with two attempts counted.
        await using var h = await StartAsync(SameLot, new(new(true, 10, 2), new(true, 60, 5)),
            (request, send) => IsOrder(request) ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)) : send());
        var first = await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        Assert.True(first.Retryable);
        Assert.Equal(ExecutionStage.RetryWaiting, h.Copy().Stage);
        var second = await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        Assert.False(second.Success || second.Retryable);
        Assert.Equal((ExecutionStage.Expired, 2), (h.Copy().Stage, h.Copy().OpenAttempts));
    }

    [Fact]
    public async Task An_order_whose_answer_was_lost_is_found_by_its_token_and_not_sent_again()
    {
        var orders = 0;
        await using var h = await StartAsync(SameLot, intercept: async (request, send) =>
        {
            // The stub does take the first order; only its answer is replaced by an exception, as
            // a dropped connection would look to the client.
            var response = await send();
            return IsOrder(request) && orders++ == 0 ? throw new HttpRequestException("Connection lost.") : response;
        });
        Assert.True((await h.Engine.HandleAsync(Event("o1", Open, 0.5m))).Retryable);
        // The retry must find the order already standing and link it. orders stays at 1 because no
        // second order POST reaches the intercept.
        var retry = await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        Assert.True(retry.Success, retry.Message);
        Assert.Equal(1, orders);
        Assert.Equal(Assert.Single(await h.PositionsAsync()).PositionId, h.Links.Get(900)!.PositionId);
    }

    [Fact]
    public async Task A_close_retry_closes_only_what_stands_above_its_goal()
    {
        var closes = 0;
        await using var h = await StartAsync(SameLot, intercept: async (request, send) =>
        {
            // The first DELETE is carried out by the stub before its answer is replaced by an
            // exception.
            var response = await send();
            return request.Method == HttpMethod.Delete && closes++ == 0 ? throw new HttpRequestException("Connection lost.") : response;
        });
        await h.Engine.HandleAsync(Event("o1", Open, 0.5m));
        Assert.True((await h.Engine.HandleAsync(Event("p1", PartialClose, 0.2m))).Retryable);
        // The retry sees the position already at 0.3, its goal after closing 0.2 of 0.5, so it
        // closes 0 and sends no second DELETE.
        var retry = await h.Engine.HandleAsync(Event("p1", PartialClose, 0.2m));
        Assert.Equal((true, 0m, 1), (retry.Success, retry.Volume, closes));
        Assert.Equal(0.3m, Assert.Single(await h.PositionsAsync()).Volume);
    }
}
