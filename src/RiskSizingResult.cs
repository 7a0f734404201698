/*
 * Result of risk-based sizing: chosen quantity and stop loss, plus the risk figures, entry price
 * and conversion rate.
 */
namespace DralaNia.Copier.Core;

public sealed record RiskSizingResult(
    decimal Quantity,
    decimal StopLoss,
    decimal SourceRiskPercent,
    decimal TargetRiskAmount,
    decimal EstimatedRiskAmount,
    decimal RiskPerLot,
    decimal EntryPrice,
    decimal CurrencyConversionRate);
