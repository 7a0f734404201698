/*
 * Immutable settings record; SymbolOverrides is null unless given.
 */
namespace DralaNia.Copier.Core;

public sealed record CopierSettings(
    RiskMode RiskMode,
    decimal Multiplier,
    bool CopyStopLoss,
    bool CopyTakeProfit,
    IReadOnlyDictionary<string, string>? SymbolOverrides = null);
