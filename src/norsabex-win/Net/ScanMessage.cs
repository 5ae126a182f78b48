namespace CynoTro.Net;

/// <summary>{"t":"scan","v":1,"text":"…","keys":["enter"],"id":123}</summary>
public sealed record ScanMessage(string t, string? text, string[]? keys, int id, string? proof = null, string? device = null);
