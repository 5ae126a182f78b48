using System.Security.Cryptography;

namespace CynoTro.Sessions;

/// <summary>Duplicate-rule wire names and code helpers. Kept independent of WPF
/// so core/protocol behaviour stays unit-testable.</summary>
public static class SessionRules
{
    /// <summary>
    /// These strings travel on the wire, so both ends must agree on them.
    /// </summary>
    public const string Allow = "allow";
    public const string Unique = "unique";
    public const string UniqueDevice = "unique_device";

    public static string ToWire(DuplicateRule r) => r switch
    {
        DuplicateRule.UniqueInSession => Unique,
        DuplicateRule.UniqueByDevice => UniqueDevice,
        _ => Allow
    };

    /// <summary>
    /// Null or unknown names fall back to AllowDuplicates. Parse(ToWire(r)) returns r for all three
    /// rules.
    /// </summary>
    public static DuplicateRule Parse(string? wire) => wire switch
    {
        Unique => DuplicateRule.UniqueInSession,
        UniqueDevice => DuplicateRule.UniqueByDevice,
        _ => DuplicateRule.AllowDuplicates
    };

    public static string Label(DuplicateRule r) => r switch
    {
        DuplicateRule.UniqueInSession => "Unique in session",
        DuplicateRule.UniqueByDevice => "Unique per device",
        _ => "Allow duplicates"
    };

    /// <summary>Cross-family normalization for the ledger: deliberately minimal so
    /// the PC and the pocket always compute the same key from the same bytes.</summary>
    public static string Canonical(string value) => value.Trim();

    /// <summary>Six decimal digits from the crypto RNG.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();

    /// <summary>
    /// Matches NewCode's range 100000–999999, so "012345" is rejected. IsAsciiDigit also rejects
    /// non-ASCII Unicode digits.
    /// </summary>
    public static bool IsCode(string? s) => s is { Length: 6 } && s.All(char.IsAsciiDigit) && s[0] != '0';

    /// <summary>XXX XXX display grouping (groups of three); bare digits on the wire.</summary>
    public static string Pretty(string code) => code.Length == 6 ? code[..3] + " " + code[3..] : code;
}
