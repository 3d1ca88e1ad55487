// Stand-in for NI's ShellButton control (NationalInstruments.PlatformFramework): a plain WPF Button.
using System.Windows.Controls;

namespace NationalInstruments.Controls.Shell
{
    public class ShellButton : Button
    {
    }
}
