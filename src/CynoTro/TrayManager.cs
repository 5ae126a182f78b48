using System.Drawing;
using System.IO;
using System.Windows;
using Application = System.Windows.Application;

namespace CynoTro;

/// <summary>
/// Keeps the app running from the tray instead of being switched off.
///
/// Closing or minimizing the window hides it to the tray, so scans and
/// clipboard sync keep working.
///
/// Default on; a file under the local application data folder holds the
/// switch, and "0" in it turns actual-close back on.
/// </summary>
internal sealed class TrayManager : IDisposable
{
	private static readonly string FilePath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norsabex", "traymin");

	/// <summary>
	/// A missing or unreadable file counts as on. Only the trimmed content "0" turns tray mode off.
	/// </summary>
	public static bool Enabled
	{
		get
		{
			try
			{
				return !File.Exists(FilePath) || File.ReadAllText(FilePath).Trim() != "0";
			}
			catch
			{
				return true;
			}
		}
		// If the write fails, the error is swallowed and the file keeps its previous value.
		set
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
				File.WriteAllText(FilePath, value ? "1" : "0");
			}
			catch { }
		}
	}

	private readonly Window _window;
	private readonly System.Windows.Forms.NotifyIcon _icon;
	/// <summary>
	/// This lets Exit's shutdown pass through the Closing handler instead of being cancelled back
	/// to the tray.
	/// </summary>
	private bool _exiting;
	/// <summary>
	/// The balloon appears only on the first hide to the tray in each run.
	/// </summary>
	private bool _balloonShown;

	public TrayManager(Window window)
	{
		_window = window;

		var menu = new System.Windows.Forms.ContextMenuStrip();
		menu.Items.Add("Open CynoTro", null, (_, _) => Show());
		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		menu.Items.Add("Exit", null, (_, _) => Exit());

		_icon = new System.Windows.Forms.NotifyIcon
		{
			Text = "CynoTro",
			Icon = LoadIcon(),
			ContextMenuStrip = menu,
			Visible = true,
		};
		_icon.DoubleClick += (_, _) => Show();

		_window.StateChanged += (_, _) =>
		{
			// Enabled is re-read from the file on every event, so a changed setting applies
			// without a restart.
			if (_window.WindowState == WindowState.Minimized && Enabled)
			{
				HideToTray();
			}
		};
		_window.Closing += (_, e) =>
		{
			// X, alt+F4, and the system menu all pass through here.
			if (_exiting || !Enabled)
			{
				return;
			}
			// Cancelling the close keeps the window object alive, so Show can bring it back.
			e.Cancel = true;
			HideToTray();
		};
	}

	private static Icon LoadIcon()
	{
		// The app icon is embedded in the exe; fall back to a stock one if not.
		try
		{
			return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
		}
		catch
		{
			return SystemIcons.Application;
		}
	}

	private void HideToTray()
	{
		_window.Hide();
		if (_balloonShown)
		{
			return;
		}
		_balloonShown = true;
		try
		{
			_icon.ShowBalloonTip(3000, "CynoTro is still running",
				"Scans and clipboard sync keep working. Double-click the tray icon to open the window; Exit is in its menu.",
				System.Windows.Forms.ToolTipIcon.Info);
		}
		catch { }
	}

	public void Show()
	{
		_window.Show();
		if (_window.WindowState == WindowState.Minimized)
		{
			_window.WindowState = WindowState.Normal;
		}
		// It has to actually take focus or the next scan goes wherever focus was.
		_window.Topmost = true;
		_window.Topmost = false;
		_window.Activate();
	}

	public void Exit()
	{
		_exiting = true;
		// The icon is hidden before shutdown so it does not linger in the tray after the process
		// ends.
		_icon.Visible = false;
		Application.Current.Shutdown();
	}

	public void Dispose()
	{
		_icon.Visible = false;
		_icon.Dispose();
	}
}
