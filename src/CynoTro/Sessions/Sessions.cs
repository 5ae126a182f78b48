namespace CynoTro.Sessions;

/// <summary>
/// A connected phone. Session replies and pushes are sent through this,
/// whichever transport the phone uses.
/// </summary>
public interface ISessionClient
{
    string DeviceId { get; }
    string Transport { get; } // "wifi" or "internet"
    Task SendAsync(object message);
}

/// <summary>
/// Outcome of storing a value in a session.
/// </summary>
public enum StoreStatus
{
    Stored = 0,
    Duplicate = 1,
    Rejected = 2,
}
