/*
 * Declares the asynchronous contract the copier uses to work with a TradeLocker account: login,
 * account and instrument lookups, positions, orders, quotes, account state and currency
 * conversion, plus opening, closing and modifying trades. Most calls other than login and account
 * listing take a TradeLockerAccount, and every method accepts an optional cancellation token.
 * Implementations are disposed asynchronously through IAsyncDisposable.
 */
namespace DralaNia.Copier.Core
{
    public interface ITradeLockerClient : IAsyncDisposable
    {
        bool IsAuthenticated { get; }

        Task LoginAsync(TradeLockerCredentials credentials, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the TradeLockerAccount values that the account-scoped methods below take as
        /// their first argument.
        /// </summary>
        Task<IReadOnlyList<TradeLockerAccount>> GetAccountsAsync(CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TradeLockerInstrument>> GetInstrumentsAsync(
            TradeLockerAccount account,
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TradeLockerPosition>> GetOpenPositionsAsync(
            TradeLockerAccount account,
            CancellationToken cancellationToken = default);

        Task<TradeLockerInstrument> GetInstrumentDetailsAsync(
            TradeLockerAccount account,
            TradeLockerInstrument instrument,
            CancellationToken cancellationToken = default);

        Task<PlaceOrderResult> PlaceMarketOrderAsync(
            PlaceOrderRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// May return null when the link resolves to no position; the id parameters of
        /// ClosePositionAsync and ModifyPositionAsync are non-nullable, so callers need to check
        /// the result first.
        /// </summary>
        Task<string?> ResolvePositionIdAsync(
            TradeLockerAccount account,
            PositionLink link,
            CancellationToken cancellationToken = default);

        Task ClosePositionAsync(
            TradeLockerAccount account,
            string positionId,
            decimal quantity,
            string strategyId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Each flag decides whether its level is sent; a null value with the flag set clears it.
        /// </summary>
        Task ModifyPositionAsync(
            TradeLockerAccount account,
            string positionId,
            decimal? stopLoss,
            bool modifyStopLoss,
            decimal? takeProfit,
            bool modifyTakeProfit,
            string strategyId,
            CancellationToken cancellationToken = default);

        Task<TradeLockerAccountState> GetAccountStateAsync(TradeLockerAccount account, CancellationToken cancellationToken = default);

        Task<TradeLockerQuote> GetQuoteAsync(
            TradeLockerAccount account,
            TradeLockerInstrument instrument,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The caller passes the instrument list together with the two currency codes, and the rate
        /// comes back as a decimal.
        /// </summary>
        Task<decimal> GetCurrencyConversionRateAsync(
            TradeLockerAccount account,
            string fromCurrency,
            string toCurrency,
            IReadOnlyList<TradeLockerInstrument> instruments,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// history is a required flag while from defaults to null, so a caller can leave out the
        /// start time.
        /// </summary>
        Task<IReadOnlyList<TradeLockerOrder>> GetOrdersAsync(
            TradeLockerAccount account,
            bool history,
            DateTimeOffset? from = null,
            CancellationToken cancellationToken = default);
    }
}
