using System.Windows;

namespace TORVATRA.UsbFlasher;

public partial class App : Application
{
}
