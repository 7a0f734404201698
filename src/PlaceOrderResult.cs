/*
 * Immutable result holding an order id; PositionId is null unless given.
 */
namespace DralaNia.Copier.Core;

public sealed record PlaceOrderResult(
    string OrderId,
    string? PositionId = null);
