/*
 * Picks the icon for an item: a custom image named by the bag's icon identifier when the cache has
 * one, otherwise a built-in image chosen from services, bus types, chassis flag, slot and model
 * name. SelectDefaultImage tests these in a fixed order and the first match wins, so reordering
 * branches changes which image items get.
 */
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// A utility class used to select the vector image shown for an item.
    /// </summary>
    internal static class VectorImageUtilities
    {
        /// <summary>
        /// Retrieves an <see cref="ImageSource"/> appropriate for the property bag.
        /// </summary>
        public static ImageSource? SelectImageForPropertyBag(VectorImageCache imageCache, IReadOnlyPropertyBag bag)
        {
            var iconPath = (string)bag.GetPropertyOrDefault(AttributeTag.IconIdentifier, string.Empty);
            // The lookup is skipped when the identifier is empty or no cache is passed, and a null
            // lookup result also falls through to the default image.
            var imageSource = !string.IsNullOrEmpty(iconPath) ? imageCache?.LookupCustomImageData(iconPath) : null;

            if (imageSource is null)
            {
                imageSource = SelectDefaultImage(bag);
            }

            return imageSource;
        }

        private static ImageSource? SelectDefaultImage(IReadOnlyPropertyBag bag)
        {
            var providesBusType = bag.GetProvidesBusType();
            var connectsToBusType = bag.GetConnectsToBusType();
            bool isChassis = (bool)bag.GetPropertyOrDefault(AttributeTag.ItemIsChassis, false);

            // A CPU-application service outranks every bus check; e.g. a PCI-connected controller
            // that is also a chassis still gets the embedded-controller image.
            if (bag.HasService(ServiceType.CpuApplication))
            {
                if (connectsToBusType == AttrBusType.PCI)
                {
                    return VectorImageCache.PxiEmbeddedController;
                }
                else
                {
                    return VectorImageCache.DesktopPc;
                }
            }
            else if (bag.HasService(ServiceType.NiFpga))
            {
                // Model-name checks use ordinal, case-sensitive Contains on the model name, which
                // is empty when unset, so an unnamed item never matches.
                if (bag.GetModelName().Contains("USRP"))
                {
                    return VectorImageCache.Usrp;
                }
                else
                {
                    return VectorImageCache.Fpga;
                }
            }
            else if (providesBusType == AttrBusType.CompactDAQ)
            {
                if (bag.GetModelName().Contains("FD"))
                {
                    return VectorImageCache.FieldDaq;
                }
                else
                {
                    return VectorImageCache.CDaqChassis;
                }
            }
            else if (isChassis && AttrBusType.PCI == providesBusType)
            {
                // A PCI-providing chassis reaches this image only if it had no CPU, FPGA or
                // CompactDAQ match above.
                return VectorImageCache.PxiChassis;
            }
            else if (providesBusType == AttrBusType.XNET)
            {
                return VectorImageCache.Xnet;
            }
            else if (providesBusType == AttrBusType.GPIB)
            {
                return VectorImageCache.Gpib;
            }
            else if (connectsToBusType == AttrBusType.PCI)
            {
                // Slot numbers above 0 or PXI in the model name pick the PXIe module image; an
                // unknown slot of -1 or slot 0 without PXI in the name gets the PCI module image.
                if ((int)bag.GetPropertyOrDefault(AttributeTag.SlotNumber, SystemApiHelpers.UnknownSlot) > 0 ||
                    bag.GetModelName().Contains("PXI"))
                {
                    return VectorImageCache.PxieModules;
                }
                else
                {
                    return VectorImageCache.PciModules;
                }
            }
            else if (connectsToBusType == AttrBusType.USB)
            {
                return VectorImageCache.Usb;
            }
            else if (connectsToBusType == AttrBusType.Ethernet)
            {
                return VectorImageCache.Ethernet;
            }
            else if (connectsToBusType == AttrBusType.RS232)
            {
                return VectorImageCache.Serial;
            }
            else
            {
                // Bus types not listed here yield null, which SelectImageForPropertyBag passes on
                // to its caller.
                return null;
            }
        }
    }
}
