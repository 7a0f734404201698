/*
 * Declares the shared enumerations of the copier core: trade direction, trade event kinds, risk
 * modes and kinds of position mismatch.
 */
namespace DralaNia.Copier.Core
{
    public enum TradeSide
    {
        Buy,
        Sell
    }

    public enum TradeEventType
    {
        Open,
        Close,
        PartialClose,
        ModifyStops,
        Heartbeat
    }

    public enum RiskMode
    {
        SameLot,
        Multiplier,
        BalanceRatio
    }

    public enum PositionMismatchKind
    {
        Mt5Only,
        TradeLockerOnly
    }
}
