/*
 * Runs whole imports through ImportDialogViewModel against a TestHost, then checks the report text
 * and what ends up in host.HardwareManager. Some tests let PerformInitialValidationOrImportAsync
 * import straight away. Others force conflict resolution, change selections as a user would and
 * call ApplyAsync. The cases cover merging into matching hardware, simulating, Replace with
 * retries, embedded items, unreadable files and driver versions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.ImportHardwareConfiguration;
using NationalInstruments.ImportHardwareConfiguration.Controls;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using NationalInstruments.ImportHardwareConfiguration.ViewModel;
using NationalInstruments.SystemApi;
using Xunit;
using static NationalInstruments.SystemApi.Importer.Tests.TestHost;

namespace NationalInstruments.SystemApi.Importer.Tests
{
    public class ImportTests
    {
        private static readonly string SimulatedDmm = "ni://lab/nidmm/DMM1";

        [Fact]
        public async Task NonInteractiveImport_MergesTheMatchAndSimulatesTheItemOnlyASimulationCanTake()
        {
            // SMU1's serial 01C0FFEE equals the localhost SMU's, so the file alias SMU1 replaces
            // PXI1Slot2 on it. DMM1 has no counterpart and is marked SimulatedVirtual, so a
            // simulated device is added for it.
            var host = new TestHost(
                new[]
                {
                    Item("ni://lab/nidcpower/SMU1", "NI PXIe-4139", "01C0FFEE", "SMU1"),
                    Item(SimulatedDmm, "NI PXI-4071", alias: "DMM1", more: Property("SimulatedVirtual", true)),
                },
                new[] { Item("ni://localhost/nidcpower/2", "NI PXIe-4139", "01C0FFEE", "PXI1Slot2") });
            // With interaction options left at their defaults, the first call imports directly and
            // ends in Results.
            var viewModel = host.CreateViewModel();

            await viewModel.PerformInitialValidationOrImportAsync();

            Assert.Equal(ImportDialogState.Results, viewModel.DialogState);
            Assert.True(viewModel.ImportSucceeded);
            // Each entry is an action line indented four spaces, then Item and Match lines
            // indented eight, then a blank line, all joined with Environment.NewLine. The SMU's
            // Match already shows the merged alias.
            Assert.Equal(
                string.Join(Environment.NewLine, "The import succeeded.", string.Empty,
                    "    Imported the configuration of the item.",
                    "        Item: NI PXIe-4139 (SMU1). Serial number: 01C0FFEE",
                    "        Match: NI PXIe-4139 (SMU1). Serial number: 01C0FFEE",
                    string.Empty,
                    "    Added a simulated device.",
                    "        Item: NI PXI-4071 (DMM1)",
                    "        Match: NI PXI-4071 (DMM1)",
                    string.Empty),
                viewModel.Report);
            Assert.Equal("SMU1", (string)ItemWithUri(host.HardwareManager, "ni://localhost/nidcpower/2")[AttributeTag.DriverUserAlias0]);
            // Items lacking the SimulatedVirtual property count as false, so exactly one item, the
            // added DMM, is simulated.
            Assert.Single(host.HardwareManager.GetAllItems(), i => (bool)i.GetPropertyOrDefault(AttributeTag.SimulatedVirtual, false));
        }

        [Fact]
        public async Task RetryOnFailureWithReplace_ClearsEarlierImportsAndRetriesUntilTheHardwareAppears()
        {
            var host = new TestHost(new[]
            {
                Item(SimulatedDmm, "NI PXI-4071", more: Property("SimulatedVirtual", true)),
                Item("ni://lab/nidaqmx/Dev1", "USB-6001", "1F2E3D4C", "DAQ1"),
            });
            // This first import, with default options, simulates the DMM but fails on the USB
            // device, so the simulated DMM is the only item and its URI is kept.
            var earlierImport = host.CreateViewModel();
            await earlierImport.PerformInitialValidationOrImportAsync();
            Assert.False(earlierImport.ImportSucceeded);
            var earlierDmm = host.HardwareManager.GetAllItems().Single().GetItemUri();

            host.Options.ImportBehavior = ImportMode.Replace;
            host.Options.RetryOnFailure = true;
            var viewModel = host.CreateViewModel();
            // Not awaited: with RetryOnFailure the import keeps retrying, and the device has to be
            // added while it runs.
            var import = viewModel.PerformInitialValidationOrImportAsync();

            // The first attempt replaced the earlier simulated DMM and failed on the USB device: plug it in.
            await WaitUntilAsync(() => host.HardwareManager.GetAllItems().Any(i => i.GetItemUri() != earlierDmm));
            // The serial differs from the file's 1F2E3D4C, yet Dev1 is still matched to this
            // device, which ends up with alias DAQ1.
            host.HardwareManager.AddItem(PropertyBag.FromXElement(Item("ni://localhost/nidaqmx/7", "USB-6001", "0A0A0A0A")));
            await import;

            Assert.True(viewModel.ImportSucceeded);
            Assert.StartsWith("The import succeeded.", viewModel.Report);
            Assert.DoesNotContain("failed", viewModel.Report);
            Assert.DoesNotContain(host.HardwareManager.GetAllItems(), i => i.GetItemUri() == earlierDmm);
            Assert.Equal("DAQ1", (string)ItemWithUri(host.HardwareManager, "ni://localhost/nidaqmx/7")[AttributeTag.DriverUserAlias0]);
        }

        [Fact]
        public async Task EmbeddedContent_IsImportedAfterTheHardwareOntoTheItemWithItsDriverNames_KeepingTheUsersChoices()
        {
            // The embedded item and the system SMU carry the same driver names. The embedded item
            // points at SMU1 through a property whose value is SMU1's URI in the file.
            var driverNames = new[] { Property("NumberOfDrivers", 1), Property("DriverProgName0", "nidcpower"), Property("DriverItemName0", "PXI1Slot2") };
            var host = new TestHost(
                new[]
                {
                    Item("ni://lab/nidcpower/SMU1", "NI PXIe-4139", "01C0FFEE", "SMU1"),
                    Item("ni://lab/niscope/Scope1", "NI PXIe-5171", "05C0FE", "Scope1"),
                    Item("ni://lab/embedded/1", "SMU settings", more: driverNames.Append(Property("0x0D027000", "ni://lab/nidcpower/SMU1")).ToArray()),
                },
                new[] { Item("ni://localhost/resource/12", "NI PXIe-4139", "01C0FFEE", more: driverNames) });
            host.Options.InteractionBehavior = ConflictResolutionInteractionMode.Force;
            var viewModel = host.CreateViewModel();
            await viewModel.PerformInitialValidationOrImportAsync();
            Assert.False(ItemFor(viewModel, "ni://lab/embedded/1").CanSelectOption);

            // In the dialog the scope comes after the embedded item, in the file before it.
            var scope = ItemFor(viewModel, "ni://lab/niscope/Scope1");
            scope.SelectedOption = ImportItemViewModel.DoNotImportOption;
            await WaitUntilAsync(() => scope.Validity == ImportItemValidity.ValidOmitted && !viewModel.ValidationInProgress);
            // The system SMU was given no alias, so the alias SMU1 in the embedded item's Match
            // line can only come from the hardware import, which therefore ran first.
            await viewModel.ApplyAsync();

            Assert.True(viewModel.ImportSucceeded);
            // The report has a hardware section and, after it, an embedded-content section, each
            // starting with "The import succeeded."; the last occurrence starts the embedded one,
            // and everything before it is the hardware part.
            var embeddedReport = viewModel.Report.Substring(viewModel.Report.LastIndexOf("The import succeeded.", StringComparison.Ordinal));
            Assert.Contains("Item: SMU settings", embeddedReport);
            Assert.Contains("Match: NI PXIe-4139 (SMU1). Serial number: 01C0FFEE", embeddedReport);
            var hardwareReport = viewModel.Report.Substring(0, viewModel.Report.IndexOf(embeddedReport, StringComparison.Ordinal));
            // Scope1, set to Do not import, appears in the hardware section as a "Nothing was
            // done" entry followed by its Item line.
            Assert.Contains("Nothing was done for the device." + Environment.NewLine + "        Item: NI PXIe-5171 (Scope1)", hardwareReport);
        }

        /// <summary>
        /// One case per way the file can be unreadable: missing file, text that is not XML, a wrong
        /// root, an Int32 property with non-numeric text, an unknown tag, an unparsable runtime
        /// version, a type that is not a GUID, and additional configuration that is not base64.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("not XML")]
        [InlineData("<Configuration />")]
        [InlineData("<HardwareConfiguration><Item><Property Tag=\"SlotNumber\" Type=\"Int32\">two</Property></Item></HardwareConfiguration>")]
        [InlineData("<HardwareConfiguration><Item><Property Tag=\"NoSuchTag\" Type=\"String\">x</Property></Item></HardwareConfiguration>")]
        [InlineData("<HardwareConfiguration><Runtime Package=\"ni-dcpower\" Version=\"new\" /></HardwareConfiguration>")]
        [InlineData("<HardwareConfiguration><NonHardwareItem Type=\"not a GUID\" /></HardwareConfiguration>")]
        [InlineData("<HardwareConfiguration><AdditionalConfiguration>not base64!</AdditionalConfiguration></HardwareConfiguration>")]
        public async Task UnreadableFile_EndsTheImportWithTheUserVisibleError(string? content)
        {
            var host = new TestHost(Array.Empty<System.Xml.Linq.XElement>());
            // For the null case nothing is written and the .missing suffix points at no file;
            // otherwise the content replaces the file at host.FilePath.
            var path = content is null ? host.FilePath + ".missing" : host.FilePath;
            if (content is not null)
            {
                File.WriteAllText(path, content);
            }

            // The options are built from the path alone, so host.Options settings play no part.
            var viewModel = new ImportDialogViewModel(new ImportHardwareConfigurationOptions(path), host.Logger, host.Host, host.HardwareManager, false);
            await viewModel.PerformInitialValidationOrImportAsync();

            Assert.False(viewModel.ImportSucceeded);
            Assert.Equal(ImportDialogState.Results, viewModel.DialogState);
            Assert.True(viewModel.ShowCloseButton);
            Assert.False(viewModel.ShowRetryButton);
            Assert.StartsWith("Error: The import file could not be read: ", viewModel.Report);
        }

        [Fact]
        public async Task DriverRuntimeNewerThanTheInstalledPackage_IsListedAsMissing()
        {
            // Expected per runtime: ni-dcpower 23.5.0 against installed 23.0.0 is missing;
            // ni-scope is not installed at all; ni-dmm 21.0 is met by the newer 21.3; ni-visa 21.0
            // is met by the equal 21.0.
            var host = new TestHost(
                new[] { Runtime("ni-dcpower", "23.5.0"), Runtime("ni-scope", "22.0"), Runtime("ni-dmm", "21.0"), Runtime("ni-visa", "21.0") },
                null,
                Package("ni-dcpower", "23.0.0"),
                Package("ni-dmm", "21.3"),
                Package("ni-visa", "21.0"));
            host.Options.InteractionBehavior = ConflictResolutionInteractionMode.Force;
            var controller = host.CreateController();
            var viewModel = new ImportDialogViewModel(controller, host.Options, host.Logger, host.Host, false);

            await viewModel.PerformInitialValidationOrImportAsync();

            Assert.True(viewModel.ShowInstallDriversButton);
            // MissingDrivers keeps the file order and gives the installed DisplayVersion, or null
            // where no package is installed.
            Assert.Equal(
                new[] { ("ni-dcpower", "23.0.0"), ("ni-scope", null) },
                controller.PackageInfoCache.MissingDrivers.Select(d => (d.Runtime.PackageName, d.InstalledRuntime?.DisplayVersion)));
        }
    }
}
