/*
 * Immutable outcome of handling one trade event; Retryable is false unless set.
 */
namespace DralaNia.Copier.Core;

public sealed record CopyResult(
    bool Success,
    string EventId,
    string Action,
    string Symbol,
    decimal Volume,
    string Message,
    DateTimeOffset Timestamp,
    bool Retryable = false);
