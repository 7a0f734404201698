/*
 * Immutable record of one event on a source position, with the source account's balance, equity
 * and risk figures. LotRounder.Calculate reads Volume, and BalanceRatio sizing also reads
 * SourceBalance.
 */
namespace DralaNia.Copier.Core;

public sealed record TradeEvent(
    string EventId,
    TradeEventType Type,
    long SourcePositionId,
    string Symbol,
    TradeSide Side,
    decimal Volume,
    decimal Price,
    decimal? StopLoss,
    decimal? TakeProfit,
    decimal SourceBalance,
    long SourceLogin,
    string SourceServer,
    DateTimeOffset OccurredAt,
    decimal SourceEquity = 0,
    string SourceAccountCurrency = "",
    decimal? SourceRiskAmount = null,
    decimal? SourceRiskPercent = null,
    string? SourceRiskError = null,
    decimal? SourceRemainingVolume = null);
