/*
 * Immutable record of copier state, both connection flags, destination account and a message, with
 * its update time.
 */
namespace DralaNia.Copier.Core;

public sealed record LocalStatus(
    CopierState State,
    bool TradeLockerConnected,
    bool Mt5Connected,
    string DestinationAccount,
    string Message,
    DateTimeOffset UpdatedAt);
