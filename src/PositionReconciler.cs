/*
 * Compares MT5 and TradeLocker position lists through stored links and reports positions present
 * on only one side. The first pass walks the MT5 positions, pairs each with a destination through
 * its link and records the paired destination ids. The second pass reports destinations that were
 * neither paired nor linked to an MT5 position still in the list. Matching accepts either the
 * link's position id or the strategy id.
 */
namespace DralaNia.Copier.Core;

public static class PositionReconciler
{
    public static IReadOnlyList<PositionMismatch> FindMismatches(
        IReadOnlyList<Mt5Position> mt5Positions,
        IReadOnlyList<TradeLockerPosition> tradeLockerPositions,
        IReadOnlyList<PositionLink> links)
    {
        // ToDictionary throws if two links share a SourcePositionId, so each source id may appear
        // at most once.
        var linksBySource = links.ToDictionary(x => x.SourcePositionId);
        var matchedDestinationIds = new HashSet<string>(StringComparer.Ordinal);
        var mismatches = new List<PositionMismatch>();

        foreach (var mt5 in mt5Positions)
        {
            linksBySource.TryGetValue(mt5.PositionId, out var link);
            // With no link, or a link that matches no destination, the position falls through and
            // is reported as Mt5Only; if several destinations match, FirstOrDefault pairs only the
            // first.
            var pairedTradeLocker = link is null
                ? null
                : tradeLockerPositions.FirstOrDefault(x => Matches(x, link));

            if (pairedTradeLocker is not null)
            {
                matchedDestinationIds.Add(pairedTradeLocker.PositionId);
                continue;
            }

            mismatches.Add(new PositionMismatch(
                PositionMismatchKind.Mt5Only,
                mt5.PositionId,
                link?.PositionId,
                mt5.Symbol,
                mt5.Side,
                mt5.Volume));
        }

        foreach (var destination in tradeLockerPositions)
        {
            if (matchedDestinationIds.Contains(destination.PositionId))
            {
                continue;
            }

            // Searches every link, so a destination can be kept here without having been paired:
            // if two destinations share strategy id S and the link for open source 7 has S, the
            // first pass pairs only the first, and this check skips the second instead of
            // reporting it.
            var linkedSource = links.FirstOrDefault(x => Matches(destination, x));
            if (linkedSource is not null && mt5Positions.Any(x => x.PositionId == linkedSource.SourcePositionId))
            {
                continue;
            }

            mismatches.Add(new PositionMismatch(
                PositionMismatchKind.TradeLockerOnly,
                linkedSource?.SourcePositionId,
                destination.PositionId,
                destination.Symbol,
                destination.Side,
                destination.Volume));
        }

        // Mt5Only entries come before TradeLockerOnly entries, each group in input order.
        return mismatches;
    }

    /// <summary>
    /// Ordinal, case-sensitive checks: a blank link position id never matches by id, and a blank
    /// destination strategy id never matches by strategy.
    /// </summary>
    private static bool Matches(TradeLockerPosition position, PositionLink link)
    {
        return
            (!string.IsNullOrWhiteSpace(link.PositionId) && string.Equals(position.PositionId, link.PositionId, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(position.StrategyId) && string.Equals(position.StrategyId, link.StrategyId, StringComparison.Ordinal));
    }
}
