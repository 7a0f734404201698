/*
 * Immutable records carry a snapshot of source positions, the settings that shape each copy, an
 * order request and its result, and the link kept between a source position and the order placed
 * for it.
 */
namespace DralaNia.Copier.Core;

public sealed record Mt5Position(
    long PositionId,
    string Symbol,
    TradeSide Side,
    decimal Volume,
    decimal Price);

public sealed record Mt5PositionSnapshot(
    long SourceLogin,
    string SourceServer,
    DateTimeOffset OccurredAt,
    IReadOnlyList<Mt5Position> Positions);

/// <summary>
/// SymbolOverrides defaults to null when omitted, so code reading it must handle null as well as an
/// empty map.
/// </summary>
public sealed record CopierSettings(
    RiskMode RiskMode,
    decimal Multiplier,
    bool CopyStopLoss,
    bool CopyTakeProfit,
    IReadOnlyDictionary<string, string>? SymbolOverrides = null);

public sealed record PlaceOrderRequest(
    TradeLockerAccount Account,
    TradeLockerInstrument Instrument,
    TradeSide Side,
    decimal Quantity,
    decimal? StopLoss,
    decimal? TakeProfit,
    string StrategyId);

/// <summary>
/// PositionId defaults to null, while PositionLink requires a non-null string.
/// </summary>
public sealed record PlaceOrderResult(string OrderId, string? PositionId = null);

/// <summary>
/// Pairs a source PositionId with the OrderId and PositionId returned for its copied order.
/// </summary>
public sealed record PositionLink(
    long SourcePositionId,
    string OrderId,
    string PositionId,
    string StrategyId,
    string Symbol);
