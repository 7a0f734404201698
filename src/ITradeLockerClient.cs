namespace DralaNia.Copier.Core
{
    /// <summary>
    /// Contract for the brokerage platform side of the copier; disposing releases the client
    /// asynchronously.
    /// </summary>
    public interface ITradeLockerClient : IAsyncDisposable
    {
        bool IsAuthenticated { get; }

        Task LoginAsync(TradeLockerCredentials credentials, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TradeLockerAccount>> GetAccountsAsync(CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TradeLockerInstrument>> GetInstrumentsAsync(
            TradeLockerAccount account,
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TradeLockerPosition>> GetOpenPositionsAsync(
            TradeLockerAccount account,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the instrument again, queried for the given account.
        /// </summary>
        Task<TradeLockerInstrument> GetInstrumentDetailsAsync(
            TradeLockerAccount account,
            TradeLockerInstrument instrument,
            CancellationToken cancellationToken = default);

        Task<PlaceOrderResult> PlaceMarketOrderAsync(
            PlaceOrderRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Maps a link to a platform position id, returning null when no open position matches.
        /// </summary>
        Task<string?> ResolvePositionIdAsync(
            TradeLockerAccount account,
            PositionLink link,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The strategy id is passed with closes so the platform call carries the copier's strategy
        /// tag.
        /// </summary>
        Task ClosePositionAsync(
            TradeLockerAccount account,
            string positionId,
            decimal quantity,
            string strategyId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// A null stop loss or take profit is passed through as null.
        /// </summary>
        Task ModifyPositionAsync(
            TradeLockerAccount account,
            string positionId,
            decimal? stopLoss,
            decimal? takeProfit,
            string strategyId,
            CancellationToken cancellationToken = default);
    }
}
