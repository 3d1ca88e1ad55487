// Stand-in for NI's FuseTable control (NationalInstruments.FuseControlsImplementation): a plain WPF DataGrid.
using System.Windows.Controls;

namespace NationalInstruments.FuseControls
{
    public class FuseTable : DataGrid
    {
    }
}
