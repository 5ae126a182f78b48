using Velopack;

namespace CynoTro;

/// <summary>WPF's Main is generated; we get our own so single-instance runs before any window exists.</summary>
public static class Program
{
	[STAThread]
	public static void Main(string[] args)
	{
		// Must run before anything else so Velopack can handle its install and
		// update hooks.
		VelopackApp.Build().Run();

		if (!SingleInstance.Claim())
		{
			// Already running. Activating the existing window happens inside Claim.
			return;
		}
		// App is built by hand here because this Main replaces the generated one.
		var app = new App();
		app.InitializeComponent();
		app.Run();
	}
}
