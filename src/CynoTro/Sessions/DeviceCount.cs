/*
 * Immutable record of one device's operator, scan count and last-seen time.
 */
namespace CynoTro.Sessions;

public sealed record DeviceCount(string DeviceId, string Operator, int Scans, DateTime LastSeen);
