/*
 * Turns a requested trade volume into a lot size the target instrument accepts. Calculate picks a
 * raw volume from the risk mode, then RoundDown caps it at the maximum, floors it to a multiple of
 * the step and raises it to the minimum.
 */
namespace DralaNia.Copier.Core;

public static class LotRounder
{
    public static decimal RoundDown(decimal requested, decimal step, decimal minimum, decimal maximum)
    {
        if (requested <= 0) throw new ArgumentOutOfRangeException(nameof(requested));
        if (step <= 0) step = 0.01m;
        if (minimum <= 0) minimum = step;
        if (maximum < minimum) maximum = minimum;
        // Example: requested 1.237, step 0.01, maximum 100 gives Floor(123.7) * 0.01 = 1.23.
        var rounded = Math.Floor(Math.Min(requested, maximum) / step) * step;
        // A result below the minimum is raised to it, so the lot can exceed the request: 0.004
        // floors to 0 and returns 0.01.
        return rounded < minimum ? minimum : rounded;
    }

    public static decimal RoundDownAllowZero(decimal requested, decimal step, decimal maximum)
    {
        if (requested <= 0) return 0;
        if (step <= 0) step = 0.01m;
        // A non-positive maximum means no cap.
        if (maximum <= 0) maximum = requested;
        return Math.Floor(Math.Min(requested, maximum) / step) * step;
    }

    public static decimal Calculate(TradeEvent tradeEvent, CopierSettings settings, TradeLockerAccount account, TradeLockerInstrument instrument)
    {
        // BalanceRatio scales by target over source balance: 0.5 lots with source 1,000 and target
        // 2,000 gives 1.0.
        var raw = settings.RiskMode switch
        {
            RiskMode.SameLot => tradeEvent.Volume,
            RiskMode.Multiplier => tradeEvent.Volume * settings.Multiplier,
            RiskMode.BalanceRatio when tradeEvent.SourceBalance > 0 => tradeEvent.Volume * account.Balance / tradeEvent.SourceBalance,
            RiskMode.BalanceRatio => throw new InvalidOperationException("残高比率にはMT5の有効な口座残高が必要です。"),
            RiskMode.StopLossRiskRatio => throw new InvalidOperationException("SL risk sync must use verified tick and account data."),
            _ => throw new ArgumentOutOfRangeException(nameof(settings.RiskMode)),
        };

        return RoundDown(raw, instrument.LotStep, instrument.MinLot, instrument.MaxLot);
    }
}
