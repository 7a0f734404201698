/*
 * Checks the copier's rules in isolation: symbol mapping, lot rounding, stop-loss risk sizing,
 * reconciliation, the journal's file ownership, link persistence, retry limits and client
 * authentication. Most tests call static helpers with hand-built instruments and events; the last
 * one uses Harness to reach the stub. EurUsd has a 100,000 lot size, and Buy is the harness's
 * default open event.
 */
namespace DralaNia.Copier.Core.Tests;

public class RuleTests
{
    static readonly TradeLockerInstrument EurUsd = new(101, "EURUSD", 7101, 100000m, 0.01m, 0.01m, 100m, 8101, "FOREX", "EUR", "USD", [new(0m, 0.00001m)], [new(0m, 1m)]);
    static readonly TradeEvent Buy = Harness.Event("o1", TradeEventType.Open, 0.5m);

    [Fact]
    public void SymbolMapper_takes_an_override_or_one_normalized_match_and_never_guesses()
    {
        TradeLockerInstrument[] instruments = [new(1, "EURUSD.pro", 1), new(2, "NAS100.cash", 2), new(3, "GER40", 3), new(4, "GER40.cash", 4)];
        // EURUSDm finds EURUSD.pro and US100 finds NAS100.cash, while ger40 prefers the exact
        // GER40 over GER40.cash.
        Assert.Equal(1, new SymbolMapper(instruments).Map("EURUSDm").TradableInstrumentId);
        Assert.Equal(2, new SymbolMapper(instruments).Map("US100").TradableInstrumentId);
        Assert.Equal(3, new SymbolMapper(instruments).Map("ger40").TradableInstrumentId);
        // Overrides match case-insensitively on both sides. An override naming an instrument that
        // does not exist throws rather than falling back, and so do two normalized matches for one
        // symbol.
        Assert.Equal(4, new SymbolMapper(instruments, new Dictionary<string, string> { ["de40"] = "GER40.CASH" }).Map("DE40").TradableInstrumentId);
        Assert.Throws<InvalidOperationException>(() => new SymbolMapper(instruments, new Dictionary<string, string> { ["EURUSD"] = "EURUSD" }).Map("EURUSD"));
        Assert.Throws<InvalidOperationException>(() => new SymbolMapper([.. instruments, new(5, "EURUSD.ecn", 5)]).Map("EURUSD"));
    }

    [Fact]
    public void LotRounder_floors_to_the_step_within_the_lot_limits()
    {
        // 0.237 floors to 0.23, a value under the minimum rises to it, and one over the maximum is
        // cut to it.
        Assert.Equal(0.23m, LotRounder.RoundDown(0.237m, 0.01m, 0.01m, 100m));
        Assert.Equal(0.1m, LotRounder.RoundDown(0.04m, 0.01m, 0.1m, 100m));
        Assert.Equal(5m, LotRounder.RoundDown(7m, 0.01m, 0.01m, 5m));
        // The zero-allowing variant returns 0 for 0.004 on a 0.01 step, and the test expects 7
        // back unchanged when its last argument is 0.
        Assert.Equal(0m, LotRounder.RoundDownAllowZero(0.004m, 0.01m, 1m));
        Assert.Equal(7m, LotRounder.RoundDownAllowZero(7m, 0.01m, 0m));
        // Balance ratio cannot size from a zero source balance and throws instead.
        Assert.Throws<InvalidOperationException>(() => LotRounder.Calculate(Buy with { SourceBalance = 0 }, new(RiskMode.BalanceRatio, 1m, true, true),
            new(501, 1, "Stub USD", "USD", "ACTIVE", 10000m), EurUsd));
    }

    [Fact]
    public void StopLossRiskSizer_blocks_rather_than_estimating_risk()
    {
        var state = new TradeLockerAccountState(10000m, 10000m, 10000m);
        var quote = new TradeLockerQuote(1.08505m, 1.085m);
        // Target risk is 1% of the 10,000 balance, so 100, and the expected quantity and stop
        // follow from it.
        var sized = StopLossRiskSizer.Calculate(Buy, state, EurUsd, quote, 1m);
        Assert.Equal((0.2m, 1.08005m, 100m), (sized.Quantity, sized.StopLoss, sized.TargetRiskAmount));
        // Each changed input must block: a doubled risk percent, a stop above the buy entry,
        // another lot size, and a balance of 100. At 100, the 1 at risk buys only 0.002 lots at
        // 500 a lot, under the instrument's 0.01.
        Assert.Throws<InvalidOperationException>(() => StopLossRiskSizer.Calculate(Buy with { SourceRiskPercent = 2m }, state, EurUsd, quote, 1m));
        Assert.Throws<InvalidOperationException>(() => StopLossRiskSizer.Calculate(Buy with { StopLoss = 1.09m }, state, EurUsd, quote, 1m));
        Assert.Throws<InvalidOperationException>(() => StopLossRiskSizer.Calculate(Buy, state, EurUsd with { LotSize = 1000m }, quote, 1m));
        Assert.Throws<InvalidOperationException>(() => StopLossRiskSizer.Calculate(Buy, state with { Balance = 100m }, EurUsd, quote, 1m));
        Assert.Equal(1.08301m, StopLossRiskSizer.MapStopByDistance(1.085m, 1.088m, TradeSide.Sell, 1.080004m, EurUsd));
    }

    [Fact]
    public void PositionReconciler_pairs_through_links_and_reports_either_side_alone()
    {
        // MT5 position 1 pairs with p1 through the link's DN1-1 even though the link's position id
        // is empty. Position 2 has no link and p9 carries "other", so each is reported alone.
        var mismatches = PositionReconciler.FindMismatches(
            [new(1, "EURUSD", TradeSide.Buy, 0.5m, 1.085m), new(2, "XAUUSD", TradeSide.Sell, 1m, 2350m)],
            [new("p1", 101, "EURUSD", TradeSide.Buy, 0.5m, 1.085m, "DN1-1"), new("p9", 101, "EURUSD", TradeSide.Sell, 1m, 1.085m, "other")],
            [new PositionLink(1, "o1", "", "DN1-1", "EURUSD")]);
        Assert.Equal([(PositionMismatchKind.Mt5Only, (long?)2, (string?)null), (PositionMismatchKind.TradeLockerOnly, null, "p9")],
            mismatches.Select(x => (x.Kind, x.SourcePositionId, x.DestinationPositionId)));
    }

    [Fact]
    public void ExecutionJournal_keeps_one_owner_and_refuses_a_lost_file()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (var journal = new ExecutionJournal(folder))
        {
            // A second journal on a folder already open throws, so one instance owns the folder.
            Assert.ThrowsAny<IOException>(() => new ExecutionJournal(folder));
            // An update whose action throws is not kept: the reopened journal holds only copy a.
            Assert.Throws<InvalidOperationException>(() => journal.Update(x => { x.Copies.Add(new()); throw new InvalidOperationException(); }));
            journal.Update(x => x.Copies.Add(new() { Key = "a" }));
        }
        using (var reopened = new ExecutionJournal(folder)) Assert.Equal("a", Assert.Single(reopened.Read().Copies).Key);
        File.Delete(Path.Combine(folder, "execution-v1.json"));
        // Once the folder has held a journal, a missing file is refused rather than recreated
        // empty, unlike the first open.
        Assert.Throws<IOException>(() => new ExecutionJournal(folder));
    }

    [Fact]
    public async Task PositionLinkStore_reloads_its_links_and_infers_none_from_a_corrupt_file()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "links.json");
        await new PositionLinkStore(path).SaveAsync(new(900, "o1", "p1", "DN900-1", "EURUSD", 0.5m, 0.5m, "e1"));
        Assert.Equal("p1", new PositionLinkStore(path).Get(900)!.PositionId);
        File.WriteAllText(path, "{");
        // A file that does not parse yields no links instead of throwing.
        Assert.Empty(new PositionLinkStore(path).GetAll());
    }

    [Fact]
    public void RetryPolicy_allows_sends_within_its_window_and_attempts()
    {
        var start = DateTimeOffset.UtcNow;
        // Under the default policy, two attempts nine seconds in may send and three may not. Ten
        // seconds in nothing may send, even at zero attempts, and a disabled policy allows no
        // sends.
        Assert.True(new RetryPolicy().CanSend(2, start, start.AddSeconds(9)));
        Assert.False(new RetryPolicy().CanSend(3, start, start.AddSeconds(1)));
        Assert.False(new RetryPolicy().CanSend(0, start, start.AddSeconds(10)));
        Assert.False(new RetryPolicy(Enabled: false).CanSend(1, start, start));
        // Validate refuses a 301-second window and a zero price deviation.
        Assert.Throws<InvalidOperationException>(() => new ExecutionOptions(new(WindowSeconds: 301), new()).Validate());
        Assert.Throws<InvalidOperationException>(() => (ExecutionOptions.Default with { MaxPriceDeviationPercent = 0m }).Validate());
    }

    [Fact]
    public async Task TradeLockerClient_refuses_wrong_credentials_and_refreshes_its_token_once_on_a_401()
    {
        var refused = 0;
        await using var h = await Harness.StartAsync(new(RiskMode.SameLot, 1m, true, true), intercept: (request, send) =>
            request.RequestUri!.AbsolutePath.EndsWith("/positions") && refused++ == 0 ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)) : send());
        Assert.Empty(await h.PositionsAsync());
        // Two means the client refreshed its token and repeated the request exactly once, and the
        // repeat succeeded.
        Assert.Equal(2, refused);
        // A fresh client with no intercept, never logged in, tries a wrong password against the
        // same stub.
        await using var stranger = new TradeLockerClient(new Uri(h.Stub.Urls.First() + "/"), new AuditLogger(h.Data));
        var error = await Assert.ThrowsAsync<TradeLockerException>(() => stranger.LoginAsync(new(Harness.Email, "wrong", Harness.Server)));
        Assert.Equal(401, error.StatusCode);
    }
}
