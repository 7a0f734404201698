/*
 * Immutable records for TradeLocker login credentials and an account's identity, currency, status
 * and balance.
 */
namespace DralaNia.Copier.Core;

public sealed record TradeLockerCredentials(string Email, string Password, string Server);

public sealed record TradeLockerAccount(
    long AccountId,
    int AccountNumber,
    string Name,
    string Currency,
    string Status,
    decimal Balance);
