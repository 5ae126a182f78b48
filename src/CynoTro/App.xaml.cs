using System.Windows;

namespace CynoTro;

public partial class App : Application
{
}
