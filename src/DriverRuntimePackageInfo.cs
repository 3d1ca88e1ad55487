#nullable enable
using System;
using System.Xml.Linq;

using NationalInstruments.Core;
using NationalInstruments.PackageManagement;

namespace NationalInstruments.ImportHardwareConfiguration
{
    /// <summary>
    /// Holds a driver's run-time and National Instruments Store package details.
    /// </summary>
    public class DriverRuntimePackageInfo : IEquatable<DriverRuntimePackageInfo>
    {
        private const string RuntimeElement = "Runtime";
        private const string DisplayNameElement = "DisplayName";
        private const string StoreProductElement = "StoreProduct";
        private const string PackageNameAttribute = "Package";
        private const string PackageVersionAttribute = "Version";
        private const string DisplayVersionAttribute = "DisplayVersion";
        private const string ArchitectureAttribute = "Architecture";

        /// <summary>
        /// Initializes a new instance of the <see cref="DriverRuntimePackageInfo"/> class.
        /// </summary>
        /// <param name="runtime">The details of the driver's run-time.</param>
        /// <param name="storeItem">
        /// The details of a corresponding installer from National Instruments Store, if it is known.
        /// </param>
        public DriverRuntimePackageInfo(Package runtime, Package? storeItem)
        {
            // Only the run-time is required; the store item may be null.
            Verifier.VerifyArgumentIsNotNull(runtime, nameof(runtime));

            Runtime = runtime;
            StoreItem = storeItem;
        }

        /// <summary>
        /// Gets a details of the driver's run-time.
        /// </summary>
        public Package Runtime { get; }

        /// <summary>
        /// Gets the details of a corresponding installer from National Instruments Store, if it is known.
        /// </summary>
        public Package? StoreItem { get; }

        /// <summary>
        /// Converts the <see cref="DriverRuntimePackageInfo"/> to an XML element.
        /// </summary>
        /// <returns>
        /// An XML element where the run-time and store package details are stored.
        /// </returns>
        public XElement ToXElement()
        {
            XElement runtimeElement = CreatePackageElement(Runtime, RuntimeElement);

            if (StoreItem != null)
            {
                XElement storeElement = CreatePackageElement(StoreItem, StoreProductElement);
                // Architecture is written only for the store item, never for the run-time, though
                // ParsePackageElement reads it on either element.
                if (!string.IsNullOrEmpty(StoreItem.Architecture))
                {
                    storeElement.SetAttributeValue(ArchitectureAttribute, StoreItem.Architecture);
                }

                // The store element nests inside the run-time element, where FromXElement looks
                // for it.
                runtimeElement.Add(storeElement);
            }

            return runtimeElement;
        }

        private XElement CreatePackageElement(Package package, string elementName)
        {
            XElement element = new XElement(elementName);
            element.SetAttributeValue(PackageNameAttribute, package.PackageName);

            string packageVersion = package.PackageVersion.ToString();
            element.SetAttributeValue(PackageVersionAttribute, packageVersion);
            // The display version is written only when it differs from the version text, and
            // FromXElement sets it only when the attribute is present.
            if (package.DisplayVersion != packageVersion)
            {
                element.SetAttributeValue(DisplayVersionAttribute, package.DisplayVersion);
            }

            // The display name is stored as a child element, not an attribute, and only when it
            // differs from the package name.
            if (package.DisplayName != package.PackageName)
            {
                element.SetElementValue(DisplayNameElement, package.DisplayName);
            }

            return element;
        }

        /// <summary>
        /// Converts an XML element that contains run-time and store package details <see cref="DriverRuntimePackageInfo" />.
        /// </summary>
        /// <param name="element">The XML element to convert.</param>
        /// <returns>The converted driver run-time package details.</returns>
        public static DriverRuntimePackageInfo FromXElement(XElement element)
        {
            Package runtimePackage = ParsePackageElement(element);

            // Only the first StoreProduct child is read; with none, the store item is null.
            var storeElement = element.Element(StoreProductElement);
            Package? storeItem = storeElement != null ? ParsePackageElement(storeElement) : null;

            return new DriverRuntimePackageInfo(runtimePackage, storeItem);
        }

        private static Package ParsePackageElement(XElement element)
        {
            // Package and Version attributes are required; if either is missing, reading Value on
            // the null attribute throws NullReferenceException.
            PackageMetadataBuilder builder = Package.CreateBuilder(element.Attribute(PackageNameAttribute)!.Value)
                .WithPackageVersion(element.Attribute(PackageVersionAttribute)!.Value);

            XElement? xDisplayName = element.Element(DisplayNameElement);
            if (xDisplayName != null)
            {
                builder.WithDisplayName(xDisplayName.Value);
            }

            XAttribute? xDisplayVersion = element.Attribute(DisplayVersionAttribute);
            if (xDisplayVersion != null)
            {
                builder.WithDisplayVersion(xDisplayVersion.Value);
            }

            XAttribute? xArchitecture = element.Attribute(ArchitectureAttribute);
            if (xArchitecture != null)
            {
                builder.WithArchitecture(xArchitecture.Value);
            }

            return builder.Build();
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            return Equals(obj as DriverRuntimePackageInfo);
        }

        /// <inheritdoc/>
        public bool Equals(DriverRuntimePackageInfo? other)
        {
            if (other == null)
            {
                return false;
            }

            // Object.Equals treats two null store items as equal, so run-time-only instances can
            // still match.
            return Object.Equals(Runtime, other.Runtime) && Object.Equals(StoreItem, other.StoreItem);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hashes the same two members Equals compares, passing null when there is no store
            // item.
            return HashCodeHelper.CombineHashCodes(Runtime.GetHashCode(), StoreItem?.GetHashCode());
        }
    }
}
