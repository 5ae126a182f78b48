using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace CynoTro;

public partial class AboutWindow : Window
{
    private readonly UpdateService _updates;
    private readonly Action<string> _log;

    public AboutWindow(UpdateService updates, Action<string> log)
    {
        InitializeComponent();
        _updates = updates;
        _log = log;

        VersionText.Text = $"Version {_updates.CurrentVersion}" +
            (_updates.IsInstalled ? "" : "  (portable copy)");
        CompatText.Text =
            $"Pairs with Norsabex 1.2 or newer on Android (protocol {Net.Compat.AgentProtocol}, " +
            $"accepts {Net.Compat.MinPhoneProtocol} and up).";
        DetailsText.Text = SupportDetails();
        CopyrightText.Text = $"© {DateTime.Now.Year} Lorlavan Software Private Limited";
    }

    private string SupportDetails()
    {
        var nl = Environment.NewLine;
        return $"CynoTro {_updates.CurrentVersion}{(_updates.IsInstalled ? " (installed)" : " (portable)")}" + nl
             + $"Protocol {Net.Compat.AgentProtocol}" + nl
             + $"Windows {Environment.OSVersion.Version} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})" + nl
             + $"PC: {Environment.MachineName}";
    }

    /// <summary>
    /// async void because it is a WPF event handler. The finally block re-enables the button on
    /// every path, including the portable early return.
    /// </summary>
    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        UpdateStatus.Text = "Checking updates.example for a newer version…";
        try
        {
            if (!_updates.IsInstalled)
            {
                UpdateStatus.Text = "This is the portable copy, so it cannot update itself. " +
                    "Download the latest Setup.exe from updates.example/download.";
                return;
            }
            // A null result means no newer version was found. Otherwise it is the version that was
            // downloaded.
            var version = await _updates.CheckAndDownloadAsync(_log);
            if (version is null)
            {
                UpdateStatus.Text = $"You are on the latest version ({_updates.CurrentVersion}).";
                return;
            }
            UpdateStatus.Text = $"CynoTro {version} has been downloaded. Restart to install it.";
            // The restart button is shown only once a download has finished, so RestartToUpdate
            // has something to install.
            RestartButton.Visibility = Visibility.Visible;
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private void OnRestart(object sender, RoutedEventArgs e) => _updates.RestartToUpdate();

    private void OnCopyDetails(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard errors are swallowed, so the status text changes only when the copy
            // succeeded.
            Clipboard.SetText(SupportDetails());
            UpdateStatus.Text = "Support details copied to the clipboard.";
        }
        catch
        {
        }
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        // Marks the navigation as handled once the external browser has been asked to open the
        // link.
        e.Handled = true;
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute must be true on .NET so the URL opens in the default browser.
            // Without it, Process.Start treats the URL as a program to run and throws.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
