/*
 * Supplies small vector images in two ways. A fixed set of icons is shared by every instance, and
 * each icon is loaded from an embedded XML resource only the first time its property is read. Each
 * instance also keeps its own table of custom images, rendered from nine-grid data and found by
 * resource name. A custom image must be added before a lookup can return it.
 */
using NationalInstruments.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NationalInstruments.ImportHardwareConfiguration
{
    internal class VectorImageCache
    {
        /// <summary>
        /// Per-instance table of rendered images keyed by resource name; other instances do not see
        /// these entries.
        /// </summary>
        private IDictionary<string, ImageSource> _customImages = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Each Lazy is built once per type with the default thread-safe mode, so concurrent first
        /// reads load the image once and later reads reuse it.
        /// </summary>
        private static readonly Lazy<ImageSource> LazyCdaqChassis = CreateLazyImage("cDAQChassis_16x16");
        private static readonly Lazy<ImageSource> LazyDesktopPc = CreateLazyImage("PC_16x16");
        private static readonly Lazy<ImageSource> LazyEthernet = CreateLazyImage("Ethernet_16x16");
        private static readonly Lazy<ImageSource> LazyFieldDaq = CreateLazyImage("FieldDAQ_16x16");
        private static readonly Lazy<ImageSource> LazyFpga = CreateLazyImage("FPGA_16x16");
        private static readonly Lazy<ImageSource> LazyGpib = CreateLazyImage("GPIB_16x16");
        private static readonly Lazy<ImageSource> LazyPciModules = CreateLazyImage("PCIModules_16x16");
        private static readonly Lazy<ImageSource> LazyPxiChassis = CreateLazyImage("PXIChassis_16x16");
        private static readonly Lazy<ImageSource> LazyPxiEmbeddedController = CreateLazyImage("PXIController_16x16");
        private static readonly Lazy<ImageSource> LazyPxieModules = CreateLazyImage("PXIeModules_16x16");
        private static readonly Lazy<ImageSource> LazySerial = CreateLazyImage("Serial_16x16");
        private static readonly Lazy<ImageSource> LazyUsb = CreateLazyImage("USB_16x16");
        private static readonly Lazy<ImageSource> LazyUsrp = CreateLazyImage("USRP_16x16");
        private static readonly Lazy<ImageSource> LazyXnet = CreateLazyImage("XNET_16x16");

        public static ImageSource CDaqChassis => LazyCdaqChassis.Value;
        public static ImageSource DesktopPc => LazyDesktopPc.Value;
        public static ImageSource Ethernet => LazyEthernet.Value;
        public static ImageSource FieldDaq => LazyFieldDaq.Value;
        public static ImageSource Fpga => LazyFpga.Value;
        public static ImageSource Gpib => LazyGpib.Value;
        public static ImageSource PciModules => LazyPciModules.Value;
        public static ImageSource PxiChassis => LazyPxiChassis.Value;
        public static ImageSource PxiEmbeddedController => LazyPxiEmbeddedController.Value;
        public static ImageSource PxieModules => LazyPxieModules.Value;
        public static ImageSource Serial => LazySerial.Value;
        public static ImageSource Usb => LazyUsb.Value;
        public static ImageSource Usrp => LazyUsrp.Value;
        public static ImageSource Xnet => LazyXnet.Value;

        /// <summary>
        /// Rendering happens once here, so later lookups are plain dictionary reads. Dictionary.Add
        /// throws for a name already added or for a null name.
        /// </summary>
        public void AddCustomImageData(string resourceName, NineGridData imageData)
        {
            // Sets the mask brush on the caller's object before rendering, so the caller sees this
            // change too.
            imageData.MaskBrush = PlatformBrushes.NITrueWhite;
            ImageSource image = RenderData.NineGridToImage(imageData, imageData.ImageSize);
            _customImages.Add(resourceName, image);
        }

        public ImageSource LookupCustomImageData(string resourceName)
        {
            // For an unknown name TryGetValue leaves image null, so callers get null rather than
            // an exception.
            _customImages.TryGetValue(resourceName, out var image);
            return image;
        }

        private static Lazy<ImageSource> CreateLazyImage(string imageName)
        {
            return new Lazy<ImageSource>(() =>
            {
                return LoadEmbeddedVectorImage(imageName);
            });
        }

        private static ImageSource LoadEmbeddedVectorImage(string imageName)
        {
            // Builds a WPF pack URI to the Images folder of the named assembly's component, so the
            // loader can read the image from compiled-in resources.
            return (ImageSource)NineGridParsing.LoadToImage(new Uri("pack://application:,,,/NationalInstruments.SystemApi.Importer;component/Images/" + imageName + ".xml"));
        }
    }
}
