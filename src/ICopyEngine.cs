/*
 * Engine contract: expose state, handle trade events asynchronously, optionally accept position
 * snapshots.
 */
namespace DralaNia.Copier.Core;

public interface ICopyEngine
{
    CopierState State { get; }

    Task<CopyResult> HandleAsync(TradeEvent tradeEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body does nothing, so implementers need not override it.
    /// </summary>
    void AcceptSnapshot(Mt5PositionSnapshot snapshot)
    {
    }
}
