/*
 * Sizes a copied trade so that its stop-loss risk on the TradeLocker account is the same
 * percentage of balance as on the MT5 trade, and resolves MT5 symbol names to TradeLocker
 * instruments. Calculate checks the MT5 risk figures and places the copied stop at the same price
 * distance from the current Bid/Ask entry. It then prices one unit of that move from tick-size and
 * tick-cost bands, cross-checks this against lot size, and floors the quantity to the lot step.
 * Inconsistent inputs throw InvalidOperationException instead of falling back to an estimate.
 * SymbolMapper tries an explicit override, then a case-insensitive exact name, then a normalized
 * name, and each stage needs exactly one match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DralaNia.Copier.Core;

/// <summary>
/// Holds no state; every rejection is reported by throwing InvalidOperationException with a
/// user-facing message.
/// </summary>
public static class StopLossRiskSizer
{
    /// <summary>
    /// Worked case: MT5 balance 10000 with risk 100 gives 1%; a TradeLocker balance of 5000 gives a
    /// target of 50; at 25 of risk per unit, 2 units are requested before lot-step flooring.
    /// </summary>
    public static RiskSizingResult Calculate(TradeEvent source, TradeLockerAccountState destinationState, TradeLockerInstrument instrument,
        TradeLockerQuote quote, decimal currencyConversionRate)
    {
        if (!string.IsNullOrWhiteSpace(source.SourceRiskError))
            throw new InvalidOperationException("MT5 could not calculate SL risk: " + source.SourceRiskError + ".");
        if (source.StopLoss is null or <= 0) throw new InvalidOperationException("SL risk sync requires a Stop Loss on the MT5 trade.");
        if (source.SourceBalance <= 0 || source.SourceRiskAmount is null or <= 0 || source.SourceRiskPercent is null or <= 0)
            throw new InvalidOperationException("MT5 did not provide a valid account-currency SL risk calculation.");
        if (source.SourceRiskPercent > 100m) throw new InvalidOperationException("The MT5 SL risk is above 100% of account balance; the order was blocked.");
        if (destinationState.Balance <= 0) throw new InvalidOperationException("TradeLocker returned an invalid current account balance.");
        if (currencyConversionRate <= 0) throw new InvalidOperationException("A valid currency conversion rate is required for SL risk sync.");

        // Recomputes the percentage from amount and balance, then allows a relative 0.25%
        // difference with a floor of 0.0001; with 100 of 10000 the result is 1%, so a reported
        // 0.9975 to 1.0025 passes.
        var sourceRiskPercent = source.SourceRiskAmount.Value / source.SourceBalance * 100m;
        var tolerance = Math.Max(0.0001m, sourceRiskPercent * .0025m);
        if (Math.Abs(sourceRiskPercent - source.SourceRiskPercent.Value) > tolerance)
            throw new InvalidOperationException("MT5 risk amount and risk percentage do not agree; the order was blocked.");
        ValidateSourceStopSide(source);
        // A buy is filled at the Ask and a sell at the Bid, so the entry is taken from the side
        // that would actually fill.
        var entry = source.Side == TradeSide.Buy ? quote.Ask : quote.Bid;
        if (entry <= 0 || quote.Ask <= 0 || quote.Bid <= 0 || quote.Ask < quote.Bid)
            throw new InvalidOperationException("TradeLocker returned an invalid current Bid/Ask quote.");
        // The stop is copied as a distance rather than as a price, so a price offset between the
        // two platforms does not change the distance being risked.
        var destinationStop = MapStopByDistance(source.Price, source.StopLoss.Value, source.Side, entry, instrument);
        if (destinationStop <= 0) throw new InvalidOperationException("The copied Stop Loss would be zero or negative.");
        // Pricing a quantity of 1 gives risk per unit, and dividing the target by it yields the
        // unrounded quantity.
        var riskPerUnit = CalculateRiskAmount(entry, destinationStop, 1m, instrument, currencyConversionRate);
        // The target applies the MT5-reported percentage to the TradeLocker balance, in the
        // TradeLocker account currency.
        var target = destinationState.Balance * source.SourceRiskPercent.Value / 100m;
        var quantity = RoundDownWithoutMinimumIncrease(target / riskPerUnit, instrument.LotStep, instrument.MinLot, instrument.MaxLot);
        var calculated = riskPerUnit * quantity;
        // The lot-step floor can only reduce risk; this tiny tolerance only fixes decimal
        // multiplication/division text artifacts (e.g. $300.0000000000 vs $299.9999999900).
        var roundingTolerance = Math.Max(.00000001m, target * .000000000001m);
        if (calculated > target && calculated - target <= roundingTolerance)
            calculated = target;
        // Last check that the rounded quantity never risks more than the target.
        if (calculated > target) throw new InvalidOperationException("Internal risk guard rejected a quantity above the target risk.");
        return new(quantity, destinationStop, source.SourceRiskPercent.Value, target, calculated,
            riskPerUnit, entry, currencyConversionRate);
    }

    /// <summary>
    /// Works out the cost of a move from entry to stop by splitting the price range at every band
    /// boundary inside it, summing ticks multiplied by tick cost per segment, and comparing the sum
    /// with a lot-size estimate.
    /// </summary>
    public static decimal CalculateRiskAmount(decimal entryPrice, decimal stopLoss, decimal quantity, TradeLockerInstrument instrument, decimal currencyConversionRate)
    {
        if (entryPrice <= 0 || stopLoss <= 0 || quantity <= 0 || currencyConversionRate <= 0)
            throw new InvalidOperationException("Risk calculation inputs must be positive.");
        // TradeLocker big-numbers may arrive deserialized in either order.
        var tickSizes = (instrument.TickSizes ?? []).Where(x => x.TickSize > 0).OrderBy(x => x.LeftRangeLimit).ToArray();
        var tickCosts = (instrument.TickCosts ?? []).Where(x => x.TickCost > 0).OrderBy(x => x.LeftRangeLimit).ToArray();
        if (tickSizes.Length == 0 || tickCosts.Length == 0)
            throw new InvalidOperationException(instrument.Name + " does not expose tick size and tick cost data; the order was blocked.");
        if (instrument.Type.Equals("SPREADBET", StringComparison.OrdinalIgnoreCase) ||
            instrument.Type.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(instrument.Name + " uses the unsupported " + instrument.Type + " risk model; the order was blocked.");
        var low = Math.Min(entryPrice, stopLoss);
        var high = Math.Max(entryPrice, stopLoss);
        // The SortedSet keeps segment endpoints ascending and drops a boundary that equals another
        // point.
        var points = new SortedSet<decimal> { low, high };
        foreach (var band in tickSizes)
            if (band.LeftRangeLimit > low && band.LeftRangeLimit < high)
                points.Add(band.LeftRangeLimit);
        foreach (var band in tickCosts)
            if (band.LeftRangeLimit > low && band.LeftRangeLimit < high)
                points.Add(band.LeftRangeLimit);
        var orderedPoints = points.ToArray();
        decimal tickCostPerUnit = 0;
        for (var i = 0; i < orderedPoints.Length - 1; i++)
        {
            // Each segment's band is looked up at its midpoint, so a boundary shared by two
            // segments is never assigned to the wrong band.
            var from = orderedPoints[i]; var to = orderedPoints[i + 1]; var mid = from + ((to - from) / 2m);
            var tickSize = ValueAt(tickSizes, mid, x => x.LeftRangeLimit, x => x.TickSize);
            var tickCost = ValueAt(tickCosts, mid, x => x.LeftRangeLimit, x => x.TickCost);
            // Example: a 0.0050 segment with tick size 0.00001 and tick cost 1 adds 500 ticks × 1
            // = 500.
            tickCostPerUnit += (to - from) / tickSize * tickCost;
        }
        var currencyPerUnit = tickCostPerUnit * currencyConversionRate;
        if (instrument.LotSize <= 0) throw new InvalidOperationException(instrument.Name + " has no valid lot size.");
        // Independent estimate: distance × lot size × rate; 0.0050 × 100000 = 500 agrees with the
        // tick example.
        var contractPerUnit = (high - low) * instrument.LotSize * currencyConversionRate;
        // The larger of the two estimates is used so risk is not understated, and they may differ
        // by at most 0.5% of it.
        var quoted = Math.Max(currencyPerUnit, contractPerUnit);
        var mismatch = Math.Abs(currencyPerUnit - contractPerUnit);
        // Do not silently estimate risk when broker metadata is inconsistent.
        // Normal FX/metal tick math agrees tightly; indices can differ because of broker tick rounding.
        if (quoted <= 0 || mismatch / quoted > .005m)
            throw new InvalidOperationException(instrument.Name + " tick cost and contract size disagree; the order was blocked instead of estimating risk.");
        var risk = quoted * quantity;
        if (risk <= 0) throw new InvalidOperationException("Calculated SL risk was not positive.");
        return risk;
    }

    /// <summary>
    /// Throws if the MT5 stop is equal to the entry or on the profit side, then applies the same
    /// distance to the TradeLocker entry.
    /// </summary>
    public static decimal MapStopByDistance(decimal sourceEntry, decimal sourceStop, TradeSide side, decimal destinationEntry, TradeLockerInstrument instrument)
    {
        if (sourceEntry <= 0 || sourceStop <= 0 || destinationEntry <= 0) throw new InvalidOperationException("Entry and Stop Loss prices must be positive.");
        var distance = Math.Abs(sourceEntry - sourceStop);
        if (distance <= 0) throw new InvalidOperationException("The MT5 entry and Stop Loss prices are identical.");
        var lossSide = side == TradeSide.Buy ? sourceStop < sourceEntry : sourceStop > sourceEntry;
        if (!lossSide) throw new InvalidOperationException("The MT5 Stop Loss is not on the loss side of the entry price.");
        var rawStop = side == TradeSide.Buy ? destinationEntry - distance : destinationEntry + distance;
        // Rounding to the tick can only move the stop farther from entry, so the copied distance
        // is never shorter than the MT5 distance.
        var normalized = NormalizeStopAwayFromEntry(rawStop, side, instrument);
        if (normalized <= 0) throw new InvalidOperationException("The copied Stop Loss would be zero or negative.");
        return normalized;
    }

    /// <summary>
    /// Caps the request at the maximum, floors it to a whole number of steps, and throws rather
    /// than rounding up to the minimum; 0.129 with step 0.01 gives 0.12, while 0.005 with minimum
    /// 0.01 throws.
    /// </summary>
    public static decimal RoundDownWithoutMinimumIncrease(decimal requested, decimal step, decimal minimum, decimal maximum)
    {
        if (requested <= 0) throw new InvalidOperationException("Calculated position size is not positive.");
        if (step <= 0 || minimum <= 0 || maximum < minimum) throw new InvalidOperationException("TradeLocker returned invalid lot limits.");
        var normalized = Math.Min(requested, maximum) / step;
        var rounded = Math.Round(normalized, 0, MidpointRounding.ToEven);
        // Values that are within a trillionth of a lot step are decimal representation noise, not risk.
        if (Math.Abs(normalized - rounded) <= .000000000001m) normalized = rounded;
        var quantity = Math.Floor(normalized) * step;
        if (quantity < minimum) throw new InvalidOperationException($"Required size {requested:0.########} is below the minimum {minimum:0.########} lot; the order was blocked to avoid excess risk.");
        return quantity;
    }

    /// <summary>
    /// Uses the tick of the band containing the price; with tick 0.01 and price 1.2345, a buy stop
    /// becomes 1.23 and a sell stop becomes 1.24.
    /// </summary>
    public static decimal NormalizeStopAwayFromEntry(decimal price, TradeSide side, TradeLockerInstrument instrument)
    {
        var bands = (instrument.TickSizes ?? []).Where(x => x.TickSize > 0).OrderBy(x => x.LeftRangeLimit).ToArray();
        if (bands.Length == 0) throw new InvalidOperationException(instrument.Name + " has no valid tick size.");
        var tick = ValueAt(bands, price, x => x.LeftRangeLimit, x => x.TickSize);
        return side == TradeSide.Buy ? Math.Floor(price / tick) * tick : Math.Ceiling(price / tick) * tick;
    }

    /// <summary>
    /// Runs before the quote is read, so a stop on the wrong side is rejected without relying on
    /// TradeLocker prices.
    /// </summary>
    static void ValidateSourceStopSide(TradeEvent source)
    {
        var valid = source.Side == TradeSide.Buy
            ? source.StopLoss < source.Price
            : source.StopLoss > source.Price;
        if (!valid) throw new InvalidOperationException("The MT5 Stop Loss is not on the loss side of the entry price.");
    }

    /// <summary>
    /// Returns the value of the last band whose boundary is at or below the price; the bands must
    /// be sorted ascending and non-empty, and a price below the first boundary uses the first band.
    /// </summary>
    static decimal ValueAt<T>(IReadOnlyList<T> bands, decimal price, Func<T, decimal> boundary, Func<T, decimal> value)
    {
        var current = bands[0];
        for (var i = 0; i < bands.Count; i++)
        {
            if (boundary(bands[i]) > price) break;
            current = bands[i];
        }
        return value(current);
    }
}

public sealed partial class SymbolMapper
{
    readonly IReadOnlyList<TradeLockerInstrument> _instruments;
    /// <summary>
    /// Stored as a copy with case-insensitive keys, so later changes to the caller's dictionary
    /// have no effect here.
    /// </summary>
    readonly IReadOnlyDictionary<string, string> _overrides;

    public SymbolMapper(IReadOnlyList<TradeLockerInstrument> instruments, IReadOnlyDictionary<string, string>? overrides = null)
    {
        _instruments = instruments;
        _overrides = overrides is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(overrides, StringComparer.OrdinalIgnoreCase);
    }

    public TradeLockerInstrument Map(string sourceSymbol)
    {
        // An override takes priority, and its target must match exactly one instrument name,
        // ignoring case.
        if (_overrides.TryGetValue(sourceSymbol, out var target))
        {
            var exact = _instruments.Where(x => x.Name.Equals(target, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (exact.Length == 1) return exact[0];
            // A broken override throws instead of falling through to name matching.
            throw new InvalidOperationException($"Explicit symbol mapping '{sourceSymbol}' -> '{target}' is missing or ambiguous. No fallback was used.");
        }

        var exactMatches = _instruments.Where(x => x.Name.Equals(sourceSymbol, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exactMatches.Length == 1) return exactMatches[0];

        var source = Normalize(sourceSymbol);
        // Used only when the exact name does not give exactly one match; duplicate exact names
        // also end up here.
        var normalizedMatches = _instruments.Where(x => Normalize(x.Name) == source).ToArray();
        if (normalizedMatches.Length == 1) return normalizedMatches[0];
        // The count is 0 when nothing matches and greater than 1 when the match is ambiguous.
        throw new InvalidOperationException($"Symbol '{sourceSymbol}' has {normalizedMatches.Length} matching TradeLocker instruments. Set an explicit symbol-map.json mapping.");
    }

    /// <summary>
    /// Upper-cases the value and strips non-alphanumerics, then reduces a known root followed by
    /// one listed suffix to that root; "eurusd.pro" becomes "EURUSD", "US100.cash" becomes
    /// "NAS100", and "EURUSDX" stays unchanged.
    /// </summary>
    public static string Normalize(string value)
    {
        var upper = NonAlphaNumeric().Replace(value.ToUpperInvariant(), string.Empty);
        var knownRoot = new[] { "EURUSD", "GBPUSD", "USDJPY", "AUDUSD", "USDCAD", "USDCHF", "NZDUSD", "XAUUSD", "XAGUSD", "BTCUSD", "ETHUSD", "NAS100", "US100", "US30", "SPX500", "US500" }
            .FirstOrDefault(k => upper == k || (upper.StartsWith(k, StringComparison.Ordinal) && Regex.IsMatch(upper[k.Length..], "^(A|M|PRO|ECN|RAW|CASH|STD|MINI)$"))) ?? upper;
        return knownRoot switch
        {
            "US100" => "NAS100",
            "US500" => "SPX500",
            _ => knownRoot
        };
    }

    /// <summary>
    /// Applied after upper-casing, so it removes only characters that are neither uppercase letters
    /// nor digits.
    /// </summary>
    [GeneratedRegex("[^A-Z0-9]")]
    private static partial Regex NonAlphaNumeric();
}
