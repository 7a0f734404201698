/*
 * Declares the records that describe copied positions, reconciliation gaps, copy outcomes and
 * local copier status, plus an exception that carries an optional status code and response text.
 * PositionReconciler compares MT5 source positions with TradeLocker destination positions through
 * stored links. It reports each position it cannot pair as a mismatch.
 */
namespace DralaNia.Copier.Core
{
    public sealed record TradeLockerPosition(
        string PositionId,
        long TradableInstrumentId,
        string Symbol,
        TradeSide Side,
        decimal Volume,
        decimal AveragePrice,
        string? StrategyId);

    public sealed record PositionMismatch(
        PositionMismatchKind Kind,
        long? SourcePositionId,
        string? DestinationPositionId,
        string Symbol,
        TradeSide Side,
        decimal Volume);

    public sealed record CopyResult(
        bool Success,
        string? EventId,
        string? Action,
        string? Symbol,
        decimal Volume,
        string? Message,
        DateTimeOffset Timestamp);

    public sealed record LocalStatus(
        CopierState State,
        bool TradeLockerConnected,
        bool Mt5Connected,
        string DestinationAccount,
        string Message,
        DateTimeOffset UpdatedAt);

    /// <summary>
    /// Both extra values default to null, so callers can raise it with only a message.
    /// </summary>
    public sealed class TradeLockerException(string message, int? statusCode = null, string? response = null) : Exception(message)
    {
        public int? StatusCode { get; } = statusCode;
        public string? Response { get; } = response;
    }

    public static class PositionReconciler
    {
        public static IReadOnlyList<PositionMismatch> FindMismatches(
            IReadOnlyList<Mt5Position> mt5Positions,
            IReadOnlyList<TradeLockerPosition> tradeLockerPositions,
            IReadOnlyList<PositionLink> links)
        {
            // ToDictionary throws ArgumentException if two links share a SourcePositionId, so
            // links must be unique per source.
            var linksBySource = links.ToDictionary(x => x.SourcePositionId);
            // Records the destinations paired in the first pass so the second pass can skip them.
            var matchedDestinationIds = new HashSet<string>(StringComparer.Ordinal);
            var mismatches = new List<PositionMismatch>();

            foreach (var source in mt5Positions)
            {
                // A source with no link leaves link null, so it is reported as Mt5Only below.
                linksBySource.TryGetValue(source.PositionId, out var link);
                var destination = link is null
                    ? null
                    : tradeLockerPositions.FirstOrDefault(x =>
                        Matches(x, link));

                if (destination is not null)
                {
                    matchedDestinationIds.Add(destination.PositionId);
                    continue;
                }

                // When a link exists but its destination is gone, the mismatch keeps the link's
                // destination id for reference.
                mismatches.Add(new PositionMismatch(
                    PositionMismatchKind.Mt5Only,
                    source.PositionId,
                    link?.PositionId,
                    source.Symbol,
                    source.Side,
                    source.Volume));
            }

            foreach (var destination in tradeLockerPositions)
            {
                if (matchedDestinationIds.Contains(destination.PositionId))
                {
                    continue;
                }

                // A destination is excused only if some link matches it and that link's source is
                // still open. For example, a destination whose linked MT5 position has closed is
                // reported as TradeLockerOnly.
                var linkedSource = links.FirstOrDefault(x => Matches(destination, x));
                if (linkedSource is not null &&
                    mt5Positions.Any(x => x.PositionId == linkedSource.SourcePositionId))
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

            return mismatches;
        }

        /// <summary>
        /// A blank id on either side disables that test. With link PositionId "A" and position
        /// PositionId "A", it matches. With both ids blank, equal non-blank strategy ids still
        /// match.
        /// </summary>
        private static bool Matches(TradeLockerPosition position, PositionLink link) =>
            (!string.IsNullOrWhiteSpace(link.PositionId) &&
             string.Equals(position.PositionId, link.PositionId, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(position.StrategyId) &&
             string.Equals(position.StrategyId, link.StrategyId, StringComparison.Ordinal));
    }
}
