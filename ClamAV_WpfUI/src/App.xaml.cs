using System.Windows;

namespace ClamAV_WpfUI;

public partial class App : System.Windows.Application
{
}
