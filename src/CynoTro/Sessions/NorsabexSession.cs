namespace CynoTro.Sessions;

/// <summary>How one barcode behaves inside a session.</summary>
public enum DuplicateRule
{
	/// <summary>Same barcode counts again and again.</summary>
	AllowDuplicates,
	/// <summary>First time only within a session. The normal case.</summary>
	UniqueInSession,
	/// <summary>Unique per device; the same barcode from different devices still counts.</summary>
	UniqueByDevice,
}

/// <summary>One session as stored and as shown.</summary>
/// <param name="ExpectedCount">The count the operator expects when this session closes.</param>
/// <param name="Notes">Free-form context to keep with the session.</param>
public sealed record SessionRecord(
	string Id,
	string Name,
	string Mode,
	DuplicateRule Rule,
	string Code,
	DateTime CreatedAt,
	DateTime? ClosedAt,
	bool Locked,
	string? SourceDeviceId,
	string? SourceOperator,
	string? SourceLocalId,
	int? ExpectedCount,
	string? Notes,
	int Rows);

/// <summary>One captured scan.</summary>
public sealed record ScanRow(
	string ScanId,
	string SessionId,
	string Value,
	string Kind,
	string? Symbology,
	DateTime ScannedAt,
	DateTime? ReceivedAt,
	string? DeviceId,
	string? Operator,
	long Seq);
