using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using NationalInstruments.SystemApi;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// The contents of a hardware configuration file: an XML document whose root HardwareConfiguration holds
    /// Item (a property bag), Runtime (a driver runtime), NonHardwareItem (Type and Name), Image (Name and
    /// nine-grid data) and AdditionalConfiguration (a base64 NI MAX portable configuration) elements.
    /// </summary>
    internal sealed class HardwareConfigurationFileContents : Disposable
    {
        private const string RootElement = "HardwareConfiguration";

        /// <summary>
        /// Private so that instances come only from FromFileAsync, which fills every property.
        /// </summary>
        private HardwareConfigurationFileContents()
        {
        }

        public IReadOnlyList<PropertyBag> PropertyBags { get; private set; }

        public IReadOnlyList<NonHardwareItemInfo> NonHardwareItems { get; private set; }

        /// <summary>
        /// Gets the cache of the file's images, or null when the file has none.
        /// </summary>
        public VectorImageCache ImageCache { get; private set; }

        public DriverRuntimePackageInfoCache PackageInfoCache { get; private set; }

        /// <summary>
        /// Gets the temporary file the additional configuration was extracted to, or null when the file has none.
        /// </summary>
        public string NceFilePath { get; private set; }

        /// <summary>
        /// Throws InvalidDataException for a wrong root, FormatException for bad base64 or Guid
        /// text, ArgumentException for a missing Type attribute, and XmlException or IOException
        /// from loading. ImportController turns these into a user-visible error.
        /// </summary>
        public static async Task<HardwareConfigurationFileContents> FromFileAsync(string filePath, Func<Guid, string> typeNameLookup)
        {
            // Loading runs on the thread pool, so parsing a large file does not block the calling
            // thread.
            var root = (await Task.Run(() => XDocument.Load(filePath))).Root;
            if (root.Name != RootElement)
            {
                throw new InvalidDataException($"The root element must be {RootElement}.");
            }

            // Every list is materialized here, so the document is walked once and parse errors
            // surface before the object is returned.
            var contents = new HardwareConfigurationFileContents
            {
                PropertyBags = root.Elements("Item").Select(PropertyBag.FromXElement).ToList(),
                NonHardwareItems = root.Elements("NonHardwareItem")
                    .Select(e => new NonHardwareItemInfo(Guid.Parse((string)e.Attribute("Type")), (string)e.Attribute("Name"), typeNameLookup))
                    .ToList(),
                PackageInfoCache = new DriverRuntimePackageInfoCache(root.Elements("Runtime").Select(DriverRuntimePackageInfo.FromXElement)),
                ImageCache = root.Elements("Image").Any() ? ReadImages(root.Elements("Image")) : null,
            };

            // Only the first AdditionalConfiguration element is used.
            var additionalConfiguration = root.Element("AdditionalConfiguration");
            if (additionalConfiguration is not null)
            {
                var nceBytes = Convert.FromBase64String(additionalConfiguration.Value);
                // A random name in the temporary directory keeps concurrent imports from
                // colliding. Disposal deletes the file, so the owner of this object must dispose
                // it.
                contents.NceFilePath = LongPath.Combine(TempFileManagement.TempDirectoryPath, LongPath.GetRandomFileName() + ".nce");
                await File.WriteAllBytesAsync(contents.NceFilePath, nceBytes);
            }

            return contents;
        }

        /// <summary>
        /// Reads the images into a cache; WPF is loaded only for a file that has images.
        /// </summary>
        private static VectorImageCache ReadImages(IEnumerable<XElement> images)
        {
            var imageCache = new VectorImageCache();
            foreach (var image in images)
            {
                // Each Image must hold exactly one child element; otherwise Single throws.
                imageCache.AddCustomImageData((string)image.Attribute("Name"), NineGridParsing.Parse(image.Elements().Single()));
            }

            return imageCache;
        }

        protected override void DisposeManagedResources()
        {
            if (NceFilePath is not null)
            {
                LongPathFile.Delete(NceFilePath);
            }
        }
    }
}
