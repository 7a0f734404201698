/*
 * Two exception types: one carries an optional status code and response text alongside its
 * message, the other marks a copy failure that may be retried, optionally wrapping its cause.
 */
namespace DralaNia.Copier.Core;

public sealed class TradeLockerException : Exception
{
    public TradeLockerException(string message, int? statusCode = null, string? response = null) : base(message)
    {
        StatusCode = statusCode;
        Response = response;
    }

    public int? StatusCode { get; }
    public string? Response { get; }
}

/// <summary>
/// Adds no data of its own, so callers tell it apart only by its type.
/// </summary>
public sealed class RetryableCopyException : Exception
{
    public RetryableCopyException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
