using Velopack;
using Velopack.Sources;

namespace CynoTro;

/// <summary>
/// Silent self-updating, off the feed the installer already publishes to.
///
/// A check, a download, and a restart the operator never has to initiate.
/// If anything fails the app just keeps running its current version.
/// </summary>
public sealed class UpdateService
{
	public const string FeedUrl = "https://updates.example/download/connect/";

	private readonly UpdateManager _mgr = new(new SimpleWebSource(FeedUrl));
	private UpdateInfo? _pending;

	public bool IsInstalled => _mgr.IsInstalled;
	public string CurrentVersion => _mgr.CurrentVersion?.ToString()
		?? (typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "");

	/// <summary>
	/// Checks and downloads if something is newer. Returns the version that will
	/// be applied on the next restart, or null if nothing is pending.
	/// </summary>
	public async Task<string?> CheckAndDownloadAsync(Action<string> log)
	{
		try
		{
			if (!_mgr.IsInstalled)
			{
				// Running from a folder, not the installed copy - nothing to
				// update. Only installed builds are managed by Velopack.
				log("Updates: not a Velopack install (run Setup.exe once to get automatic updates).");
				return null;
			}
			var update = await _mgr.CheckForUpdatesAsync();
			if (update == null)
			{
				log($"Updates: {CurrentVersion} is the latest.");
				return null;
			}
			log($"Updates: {update.TargetFullRelease.Version} available, downloading…");
			await _mgr.DownloadUpdatesAsync(update);
			// This is set only after the download completes, so a failed download leaves nothing
			// pending.
			_pending = update;
			log($"Updates: {update.TargetFullRelease.Version} downloaded, ready to install.");
			return update.TargetFullRelease.Version?.ToString();
		}
		catch (Exception ex)
		{
			// Network and feed errors end up here too. They are logged, and the app stays on its
			// current version.
			log("Updates: check failed - " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Applies a downloaded update and restarts the app into it. No prompt.
	/// </summary>
	public void RestartToUpdate()
	{
		// With nothing downloaded this does nothing, so callers can invoke it unconditionally.
		if (_pending == null)
		{
			return;
		}
		// This exits the running process to apply the update.
		_mgr.ApplyUpdatesAndRestart(_pending);
	}
}
