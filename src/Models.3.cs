/*
 * Immutable records that carry a trade event from a source account, plus login, account and
 * instrument data for the target trading service; being records, they compare by value.
 */
namespace DralaNia.Copier.Core;

/// <summary>
/// StopLoss and TakeProfit are nullable, so an event may carry neither level.
/// </summary>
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
    DateTimeOffset OccurredAt);

public sealed record TradeLockerCredentials(string Email, string Password, string Server);

public sealed record TradeLockerAccount(
    long AccountId,
    int AccountNumber,
    string Name,
    string Currency,
    string Status,
    decimal Balance);

/// <summary>
/// Omitted lot fields default to size 1, step and minimum 0.01, maximum 100.
/// </summary>
public sealed record TradeLockerInstrument(
    long TradableInstrumentId,
    string Name,
    long TradeRouteId,
    decimal LotSize = 1m,
    decimal LotStep = 0.01m,
    decimal MinLot = 0.01m,
    decimal MaxLot = 100m);
