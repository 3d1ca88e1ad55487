// Plain stand-ins for NI's WPF-bound platform pieces (NationalInstruments.Core): the base window, nine-grid
// vector images (<NineGrid Width="16" Height="16" />, drawn as a blank rectangle) and platform brushes.
using System;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace NationalInstruments.Core
{
    public class BaseWindow : Window
    {
    }

    public class NineGridData
    {
        public Brush MaskBrush { get; set; }

        public Size ImageSize { get; set; }
    }

    public static class NineGridParsing
    {
        public static NineGridData Parse(XElement nineGrid) => new NineGridData
        {
            ImageSize = new Size((double)nineGrid.Attribute("Width"), (double)nineGrid.Attribute("Height")),
        };

        public static object LoadToImage(Uri uri)
        {
            using var stream = Application.GetResourceStream(uri).Stream;
            var data = Parse(XElement.Load(stream));
            data.MaskBrush = PlatformBrushes.NITrueWhite;
            return RenderData.NineGridToImage(data, data.ImageSize);
        }
    }

    public static class RenderData
    {
        public static ImageSource NineGridToImage(NineGridData data, Size size) =>
            new DrawingImage(new GeometryDrawing(data.MaskBrush, null, new RectangleGeometry(new Rect(size))));
    }

    public static class PlatformBrushes
    {
        public static Brush NITrueWhite => Brushes.White;
    }
}

namespace NationalInstruments.Restricted.SystemManagement
{
    public static class WindowExtensions
    {
        public static bool? ShowModal(this Window window, DependencyObject owner)
        {
            window.Owner = owner is null ? null : Window.GetWindow(owner);
            return window.ShowDialog();
        }
    }
}
