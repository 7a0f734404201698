/*
 * Immutable order request; StopLoss and TakeProfit are nullable, so either may be absent.
 */
namespace DralaNia.Copier.Core;

public sealed record PlaceOrderRequest(
    TradeLockerAccount Account,
    TradeLockerInstrument Instrument,
    TradeSide Side,
    decimal Quantity,
    decimal? StopLoss,
    decimal? TakeProfit,
    string StrategyId);
