/*
 * Immutable records that hold instrument definitions with lot limits and tick bands, ask and bid
 * quotes, and account balances with optional open profit and loss.
 */
using System.Collections.Generic;

namespace DralaNia.Copier.Core;

/// <summary>
/// Unless supplied, the lot step and minimum lot are 0.01, the maximum lot is 100, InfoRouteId is
/// 0, and TickSizes and TickCosts are null rather than empty lists.
/// </summary>
public sealed record TradeLockerInstrument(
    long TradableInstrumentId,
    string Name,
    long TradeRouteId,
    decimal LotSize = 1m,
    decimal LotStep = 0.01m,
    decimal MinLot = 0.01m,
    decimal MaxLot = 100m,
    long InfoRouteId = 0,
    string Type = "",
    string BaseCurrency = "",
    string QuotingCurrency = "",
    IReadOnlyList<TickSizeBand>? TickSizes = null,
    IReadOnlyList<TickCostBand>? TickCosts = null);

public sealed record TickSizeBand(decimal LeftRangeLimit, decimal TickSize);

public sealed record TickCostBand(decimal LeftRangeLimit, decimal TickCost);

public sealed record TradeLockerQuote(
    decimal Ask,
    decimal Bid);

/// <summary>
/// The two PnL values are nullable and stay null when not passed.
/// </summary>
public sealed record TradeLockerAccountState(
    decimal Balance,
    decimal ProjectedBalance,
    decimal AvailableFunds,
    decimal? OpenGrossPnl = null,
    decimal? OpenNetPnl = null);
