/*
 * Builds the objects the importer is handed in tests: the configuration file on disk, an in-memory
 * HardwareManager, a package manager, a composition host, options and a logger. The constructor
 * writes the file first because the options are built from its path, then tests create the view
 * model or controller from these shared instances. Static helpers build Item, Property and Runtime
 * XML, find items by URI, flatten the item tree and poll for background work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.ImportHardwareConfiguration;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using NationalInstruments.ImportHardwareConfiguration.ViewModel;
using NationalInstruments.PackageManagement;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using Xunit;

namespace NationalInstruments.SystemApi.Importer.Tests
{
    /// <summary>
    /// What the NI platform hands the importer: a system's hardware and packages, options, a logger and the file.
    /// </summary>
    internal sealed class TestHost
    {
        /// <summary>
        /// A null systemItems gives a hardware manager with no items.
        /// </summary>
        public TestHost(XElement[] fileContent, XElement[] systemItems = null, params Package[] installedPackages)
        {
            FilePath = WriteFile(fileContent);
            HardwareManager = new HardwareManager((systemItems ?? Array.Empty<XElement>()).Select(PropertyBag.FromXElement));
            PackageManager = new PackageManagerWrapper(installedPackages);
            Host = new CompositionHost(PackageManager);
            Options = new ImportHardwareConfigurationOptions(FilePath);
        }

        public string FilePath { get; }

        public HardwareManager HardwareManager { get; }

        public PackageManagerWrapper PackageManager { get; }

        public CompositionHost Host { get; }

        public ImportHardwareConfigurationOptions Options { get; }

        public ImportLogger Logger { get; } = new ImportLogger();

        /// <summary>Creates the view model as the host does, through its public constructor.</summary>
        public ImportDialogViewModel CreateViewModel() => new ImportDialogViewModel(Options, Logger, Host, HardwareManager, false);

        /// <summary>Creates the controller the public constructor creates, for the tests that look at it.</summary>
        public ImportController CreateController() => new HardwareConfigurationImportController(Host, Options, Logger, HardwareManager);

        /// <summary>
        /// Wraps the content in a HardwareConfiguration root and saves it under a random name in
        /// the temp folder, returning the path.
        /// </summary>
        public static string WriteFile(params XElement[] content)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            new XElement("HardwareConfiguration", content).Save(path);
            return path;
        }

        public static XElement Item(string uri, string model, string serialNumber = null, string alias = null, params XElement[] more) =>
            new XElement(
                "Item",
                Property("ItemURI", uri),
                Property("ModelName", model),
                serialNumber is null ? null : Property("SerialNumber", serialNumber),
                alias is null ? null : Property("DriverUserAlias0", alias),
                more);

        /// <summary>
        /// The Type attribute follows the value's runtime type: 2 gives Int32, 1u gives UInt32,
        /// true gives Boolean, and anything else is written as String.
        /// </summary>
        public static XElement Property(string tag, object value) => new XElement(
            "Property",
            new XAttribute("Tag", tag),
            new XAttribute("Type", value switch { bool => "Boolean", int => "Int32", uint => "UInt32", _ => "String" }),
            value);

        /// <summary>
        /// A null storeProduct is omitted from the Runtime element.
        /// </summary>
        public static XElement Runtime(string package, string version, XElement storeProduct = null) =>
            new XElement("Runtime", new XAttribute("Package", package), new XAttribute("Version", version), storeProduct);

        /// <summary>
        /// The type is named in full because this method's own name, Package, would otherwise be
        /// found first.
        /// </summary>
        public static Package Package(string name, string version) => NationalInstruments.PackageManagement.Package.CreateBuilder(name).WithPackageVersion(version).Build();

        /// <summary>
        /// Single throws unless exactly one item has that URI.
        /// </summary>
        public static IReadOnlyPropertyBag ItemWithUri(HardwareManager manager, string uri) =>
            manager.GetAllItems().Single(i => (string)i[AttributeTag.ItemURI] == uri);

        /// <summary>
        /// Walks depth-first, placing each item before its descendants.
        /// </summary>
        public static IEnumerable<ImportItemViewModel> Flatten(IEnumerable<ImportItemViewModel> items) =>
            items.SelectMany(i => Flatten(i.Children).Prepend(i));

        public static ImportItemViewModel ItemFor(ImportDialogViewModel viewModel, string sourceUri) =>
            Flatten(viewModel.TopLevelItems).Single(i => i.Source.PropertyBag.GetItemUri() == sourceUri);

        /// <summary>
        /// Returns null when nothing is selected or the selected value is not an ItemModel.
        /// </summary>
        public static string ChoiceUri(ImportItemViewModel item) => (item.SelectedOption?.Value as ItemModel)?.PropertyBag.GetItemUri();

        /// <summary>Waits for what the importer does in the background, such as validation after a change.</summary>
        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            // Polls every 20 ms and fails the test once 10 seconds pass without the condition
            // holding.
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.ElapsedMilliseconds < 10000, "Timed out waiting for the importer.");
                await Task.Delay(20);
            }
        }
    }
}
