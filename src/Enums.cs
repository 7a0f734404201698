/*
 * Declares the copier's enumerations, with members numbered from zero in the order they are
 * declared.
 */
namespace DralaNia.Copier.Core;

/// <summary>
/// default(CopierState) is Stopped, so reordering members changes both default values and any
/// stored numeric values.
/// </summary>
public enum CopierState
{
    Stopped,
    Active,
    Paused,
    Error
}

public enum ExecutionStage
{
    Ready,
    Checking,
    RetryWaiting,
    Synced,
    Expired,
    Blocked,
    SourceClosed
}

public enum TradeEventType
{
    Open,
    Close,
    PartialClose,
    ModifyStops,
    Heartbeat
}

public enum TradeSide
{
    Buy,
    Sell
}

public enum RiskMode
{
    SameLot,
    Multiplier,
    BalanceRatio,
    StopLossRiskRatio
}

public enum PositionMismatchKind
{
    Mt5Only,
    TradeLockerOnly
}
