using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace CynoTro;

/// <summary>
/// One copy only, ever, across launches. A second launch just activates the
/// one already here instead of starting another.
/// </summary>
internal static class SingleInstance
{
	private const string MutexName = @"Local\CynoTro.SingleInstance";
	private const string EventName = @"Local\CynoTro.Activate";

	private static Mutex? _mutex;
	private static EventWaitHandle? _activate;

	public static bool Claim()
	{
		// Only the process that created the mutex carries on. The static field holds the mutex for
		// the life of the process.
		_mutex = new Mutex(initiallyOwned: true, MutexName, out var created);
		if (created)
		{
			// AutoReset means each Set wakes the waiter once, so every later launch gives exactly
			// one activation.
			_activate = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
			// This is a background thread so it never keeps the process alive at shutdown.
			new Thread(WaitForActivation) { IsBackground = true, Name = "single-instance" }.Start();
			return true;
		}

		// A second launch: wake the running one and let this process go. Doing
		// it over an event means no window handle has to be found by hand.
		try
		{
			// If the first copy has not created the event yet, this throws and the launch exits
			// without waking anything.
			using var wake = EventWaitHandle.OpenExisting(EventName);
			wake.Set();
		}
		catch { }
		return false;
	}

	private static void WaitForActivation()
	{
		while (_activate != null && _activate.WaitOne())
		{
			// WaitOne returns off the UI thread, so the window work is marshalled through the
			// dispatcher.
			Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				var w = Application.Current?.MainWindow;
				if (w == null)
				{
					return;
				}
				if (w.WindowState == WindowState.Minimized)
				{
					w.WindowState = WindowState.Normal;
				}
				w.Show();
				// Bringing the window forward must actually win focus - the
				// operator scans next.
				w.Topmost = true;
				w.Topmost = false;
				w.Activate();
				w.Focus();
			}));
		}
	}
}
