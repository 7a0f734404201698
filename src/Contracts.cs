/*
 * Immutable records for open positions on two trading platforms, plus a snapshot bundling one MT5
 * account's positions and balances.
 */
namespace DralaNia.Copier.Core;

/// <summary>
/// Optional members default to null, so a position needs only its first five values.
/// </summary>
public sealed record Mt5Position(
    long PositionId,
    string Symbol,
    TradeSide Side,
    decimal Volume,
    decimal Price,
    decimal? Profit = null,
    decimal? Swap = null,
    decimal? StopLoss = null,
    decimal? TakeProfit = null,
    decimal? RiskAmount = null,
    string? RiskError = null);

/// <summary>
/// Omitted account fields default to empty strings, zero or null; ProtocolVersion defaults to 1.
/// </summary>
public sealed record Mt5PositionSnapshot(
    long SourceLogin,
    string SourceServer,
    DateTimeOffset OccurredAt,
    IReadOnlyList<Mt5Position> Positions,
    string Currency = "",
    decimal Balance = 0m,
    decimal Equity = 0m,
    decimal? Profit = null,
    int ProtocolVersion = 1,
    bool TradingConnected = false,
    string InstanceId = "",
    long Sequence = 0,
    string AccountMode = "");

/// <summary>
/// PositionId is a string here, unlike the numeric MT5 id.
/// </summary>
public sealed record TradeLockerPosition(
    string PositionId,
    long TradableInstrumentId,
    string Symbol,
    TradeSide Side,
    decimal Volume,
    decimal AveragePrice,
    string StrategyId,
    decimal? UnrealizedPnl = null,
    string? StopLossOrderId = null,
    string? TakeProfitOrderId = null);
