/*
 * One position found on only one side; which identifiers are null depends on Kind.
 */
namespace DralaNia.Copier.Core;

public sealed record PositionMismatch(
    PositionMismatchKind Kind,
    long? SourcePositionId,
    string? DestinationPositionId,
    string Symbol,
    TradeSide Side,
    decimal Volume);
