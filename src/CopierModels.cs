/*
 * Holds the copier's execution state: broker orders as reported, order attempts sent for each
 * copy, and retry limits for opening and closing. ManagedCopy is a mutable record per copy that
 * carries its baselines, target volume, risk data, attempt counters and stage. ExecutionData
 * gathers all copies with an inbox of accepted events keyed by string, under a version number.
 */
namespace DralaNia.Copier.Core;

public sealed record TradeLockerOrder(string Id, string PositionId, string StrategyId, string Status, decimal Quantity, decimal FilledQuantity, bool IsFinal, bool IsOpening, string Type, decimal? StopPrice = null, decimal? Price = null);
public sealed record OrderAttempt(string Token, string Kind, string PositionId, decimal Quantity, decimal BeforeVolume, decimal TargetVolume, DateTimeOffset SentAt, string? OrderId = null, bool Final = false, decimal Filled = 0, decimal? StopLoss = null, decimal? TakeProfit = null);
public sealed record RetryPolicy(bool Enabled = true, int WindowSeconds = 10, int MaxAttempts = 3)
{
    /// <summary>
    /// Throws when the window is outside 1–300 seconds or attempts are outside 1–10, even if the
    /// policy is disabled.
    /// </summary>
    public void Validate() { if (WindowSeconds is < 1 or > 300 || MaxAttempts is < 1 or > 10) throw new InvalidOperationException("Retry_Range"); }
    /// <summary>
    /// Allows a send only while elapsed time is strictly under the window and attempts are below
    /// the cap, and a disabled policy caps at one attempt. With the defaults, two attempts at 9
    /// seconds gives true, and at 10 seconds gives false.
    /// </summary>
    public bool CanSend(int attempts, DateTimeOffset started, DateTimeOffset now) => now - started < TimeSpan.FromSeconds(WindowSeconds) && attempts < (Enabled ? MaxAttempts : 1);
}
public sealed record ExecutionOptions(RetryPolicy Open, RetryPolicy Close, decimal MaxPriceDeviationPercent = .10m)
{
    /// <summary>
    /// Default gives opens 10 seconds and 3 attempts, and closes 60 seconds and 5 attempts. Price
    /// deviation must lie above 0 and at most 5.
    /// </summary>
    public static ExecutionOptions Default => new(new(), new(true, 60, 5)); public void Validate() { Open.Validate(); Close.Validate(); if (MaxPriceDeviationPercent <= 0 || MaxPriceDeviationPercent > 5) throw new InvalidOperationException("Retry_PriceRange"); }
}
public sealed class ManagedCopy
{
    public string Key { get; set; } = ""; public string Scope { get; set; } = ""; public TradeEvent? Source { get; set; }
    public CopierSettings? Settings { get; set; } public ExecutionOptions Options { get; set; } = ExecutionOptions.Default;
    public DateTimeOffset Started { get; set; }
    /// <summary>
    /// Starts at 1, so volumes pass through unscaled until a rate is set.
    /// </summary>
    public decimal ConversionRate { get; set; } = 1;
    public string DestinationSymbol { get; set; } = "";
    public List<string> PositionIds { get; set; } = new();
    public List<OrderAttempt> Attempts { get; set; } = new();
    public DateTimeOffset? CloseStarted { get; set; }
    public decimal? CloseGoal { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; }
    public decimal SourceBaseline { get; set; }
    public decimal DestinationBaseline { get; set; }
    public decimal DesiredVolume { get; set; }
    public decimal? RiskBudget { get; set; }
    public bool RiskVerified { get; set; }
    public TradeLockerInstrument? Instrument { get; set; }
    public decimal? StopLoss { get; set; }
    public decimal? TakeProfit { get; set; }
    public int OpenAttempts { get; set; }
    public int CloseAttempts { get; set; }
    public bool EverFilled { get; set; }
    public bool HaltIncrease { get; set; }
    /// <summary>
    /// New copies start with the code Exec_Ready until execution records another message.
    /// </summary>
    public string MessageCode { get; set; } = "Exec_Ready";
    public string Detail { get; set; } = "";
    public ExecutionStage Stage { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
public sealed class ExecutionData { public int Version { get; set; } = 1; public List<ManagedCopy> Copies { get; set; } = new(); public Dictionary<string, AcceptedEvent> Inbox { get; set; } = new(); }
