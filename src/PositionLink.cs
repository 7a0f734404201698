/*
 * Pairs a long source position id with string order and position ids; both volumes default to
 * zero.
 */
namespace DralaNia.Copier.Core;

public sealed record PositionLink(
    long SourcePositionId,
    string OrderId,
    string PositionId,
    string StrategyId,
    string Symbol,
    decimal SourceInitialVolume = 0m,
    decimal DestinationInitialVolume = 0m,
    string? SourceOpenEventId = null);
