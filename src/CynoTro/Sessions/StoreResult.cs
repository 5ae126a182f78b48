/*
 * Immutable record carrying a status, two counts and a reason that defaults to null.
 */
namespace CynoTro.Sessions;

public sealed record StoreResult(StoreStatus Status, int Total, int Mine, string? Reason = null);
