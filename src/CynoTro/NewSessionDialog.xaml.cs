using System.Windows;
using CynoTro.Sessions;

namespace CynoTro;

/// <summary>
/// Asks for what a new scan session needs: its name, the rule deciding how
/// often the same barcode counts, an optional expected count and notes.
/// </summary>
public partial class NewSessionDialog : Window
{
	public string SessionName => NameBox.Text.Trim();

	/// <summary>
	/// Index 1, and no selection at all (-1), both fall through to UniqueInSession.
	/// </summary>
	public DuplicateRule Rule => RuleBox.SelectedIndex switch
	{
		0 => DuplicateRule.AllowDuplicates,
		2 => DuplicateRule.UniqueByDevice,
		_ => DuplicateRule.UniqueInSession,
	};

	/// <summary>
	/// Blank, non-numeric, zero or negative text all mean no expected count. For example, " 12 "
	/// gives 12 and "0" gives null.
	/// </summary>
	public int? Expected => int.TryParse(ExpectedBox.Text.Trim(), out var n) && n > 0 ? n : null;

	public string? Notes => string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();

	public NewSessionDialog()
	{
		InitializeComponent();
		NameBox.Text = $"Session {DateTime.Now:d MMM HH:mm}";
		Loaded += (_, _) =>
		{
			NameBox.Focus();
			NameBox.SelectAll();
		};
	}

	private void OnStart(object sender, RoutedEventArgs e)
	{
		// The name is trimmed, so a name of only spaces keeps the dialog open.
		if (SessionName.Length == 0)
		{
			NameBox.Focus();
			return;
		}
		DialogResult = true;
	}
}
