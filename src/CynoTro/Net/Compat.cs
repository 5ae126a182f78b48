using System.Reflection;
using System.Text.Json;

namespace CynoTro.Net;

/// <summary>
/// Protocol/agent compatibility. Keeping compat logic here keeps ScanServer,
/// RelayClient and other transport code from becoming policy blobs.
/// Release builds may tighten the floors; dev builds stay permissive so the PC
/// and pocket can ship independently during development.
/// </summary>
public static class Compat
{
    /// <summary>Protocol version this build speaks.</summary>
    public const int AgentProtocol = 4;

    /// <summary>
    /// Minimum phone protocol the agent accepts. Dev default 3 so
    /// the old pocket keeps working while the fleet migrates; release builds
    /// should raise this as deployments complete. Override via
    /// NORSABEX_COMPAT_MIN_PHONE for testing.
    /// </summary>
    public static int MinPhoneProtocol
        => int.TryParse(Environment.GetEnvironmentVariable("NORSABEX_COMPAT_MIN_PHONE"), out var v) ? v : 3;

    /// <summary>Semver-ish assembly version, trimmed to major.minor.patch.</summary>
    public static string AgentVersion
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Reason the hello can be refused, or null when this agent welcomes it.
    /// </summary>
    public static string? Check(int phoneProtocol, int phoneMinAgent)
    {
        // Order matters: a hello that fails both floors is reported as phone_too_old.
        // MinPhoneProtocol re-reads the environment on every call, so an unset or non-numeric
        // override falls back to 3.
        if (phoneProtocol < MinPhoneProtocol) return "phone_too_old";
        // phoneMinAgent is the phone's own floor for the agent. For example, a phone demanding 5
        // against AgentProtocol 4 is refused here even if it passed the check above.
        if (phoneMinAgent > AgentProtocol) return "agent_too_old";
        // Null is the only accepting result; callers pick WelcomeOk versus WelcomeIncompatible on
        // it.
        return null;
    }

    /// <summary>The normal welcome frame.</summary>
    public static string WelcomeOk()
        => "{\"t\":\"welcome\",\"ok\":true,\"ver\":" + AgentProtocol + ",\"min_ver\":" + MinPhoneProtocol
           + ",\"app\":\"" + AgentVersion + "\",\"pc\":"
           + JsonSerializer.Serialize(Environment.MachineName) + "}";

    /// <summary>Welcome frame for a hello that reached the agent while the
    /// Wi-Fi transport was switched off (auto-accept off).</summary>
    public static string WelcomeAutoOff()
        => "{\"t\":\"welcome\",\"ok\":false,\"reason\":\"auto_off\"}";

    /// <summary>Refusal frame; still labels the agent with its own version and
    /// protocol so the pocket can say what this agent actually speaks.</summary>
    public static string WelcomeIncompatible(string reason)
        => "{\"t\":\"welcome\",\"ok\":false,\"reason\":\"" + reason + "\",\"ver\":" + AgentProtocol
           + ",\"min_ver\":" + MinPhoneProtocol + ",\"app\":\"" + AgentVersion + "\"}";
}
