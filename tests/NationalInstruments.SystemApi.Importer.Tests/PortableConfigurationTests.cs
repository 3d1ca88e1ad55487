/*
 * Tests the import of additional configuration through NI Portable Configuration, run via
 * PortableConfigurationRunnerStandIn. That class records its arguments, takes the -details report
 * path from them, and calls a test function that writes the report and returns the exit code. The
 * tests check how PortableConfigurationImporter and ImportController turn the exit code and report
 * into results and report text, and that temporary files are deleted.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.ImportHardwareConfiguration;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using NationalInstruments.ImportHardwareConfiguration.ViewModel;
using NationalInstruments.SystemApi.Hardware;
using Xunit;
using static NationalInstruments.SystemApi.Importer.Tests.TestHost;

namespace NationalInstruments.SystemApi.Importer.Tests
{
    public class PortableConfigurationTests
    {
        [Fact]
        public async Task AdditionalConfiguration_IsExtractedAndImportedWithTheHardware()
        {
            // The AdditionalConfiguration text is the base64 of the UTF-8 bytes of "NCE data"; the
            // non-hardware item names its type by GUID.
            var host = new TestHost(new[]
            {
                Item("ni://lab/nidmm/DMM1", "NI PXI-4071", more: Property("SimulatedVirtual", true)),
                new XElement("AdditionalConfiguration", Convert.ToBase64String(Encoding.UTF8.GetBytes("NCE data"))),
                new XElement("NonHardwareItem", new XAttribute("Type", Guid.Empty), new XAttribute("Name", "Station globals")),
            });
            host.Options.InteractionBehavior = ConflictResolutionInteractionMode.Force;
            var runner = new PortableConfigurationRunnerStandIn(details =>
            {
                // The report begins with an eight-character header that the importer skips, so
                // only "Imported 3 items." reaches the dialog report.
                File.WriteAllText(details, "00000000Imported 3 items.");
                return 0;
            });
            // The last argument names non-hardware item types; the "N" format writes the GUID as
            // 32 hex digits without hyphens, hence the expected display name.
            var controller = new ImportController(host.FilePath, new HardwareConfigurationImporter(host.Host, host.HardwareManager), runner, host.Logger, host.PackageManager, null, null, type => $"Type {type:N}");
            var viewModel = new ImportDialogViewModel(controller, host.Options, host.Logger, host.Host, true);
            await viewModel.PerformInitialValidationOrImportAsync();
            Assert.True(viewModel.ShowIncludeAdditionalConfigurationCheckBox);
            Assert.True(viewModel.ShouldImportNonHardwareItems);
            Assert.True(viewModel.ShowNonHardwareItems);
            var nonHardwareItem = Assert.Single(viewModel.NonHardwareItems);
            Assert.Equal(("Station globals", "Type 00000000000000000000000000000000"), (nonHardwareItem.Name, nonHardwareItem.ItemTypeDisplayName));

            await viewModel.ApplyAsync();

            Assert.True(viewModel.ImportSucceeded);
            // The extracted file is the quoted -srcIsFile argument before localhost; it holds the
            // decoded bytes and still exists until controller.Dispose removes it.
            var nceFile = Regex.Match(runner.Arguments, "-srcIsFile \"([^\"]+)\" localhost").Groups[1].Value;
            Assert.Equal("NCE data", File.ReadAllText(nceFile));
            Assert.EndsWith(Environment.NewLine + "Imported 3 items." + Environment.NewLine, viewModel.Report);
            controller.Dispose();
            Assert.False(File.Exists(nceFile));
        }

        [Fact]
        public async Task Import_ReadsTheReportAfterItsHeader_AndDeletesIt()
        {
            string details = null;
            var runner = new PortableConfigurationRunnerStandIn(path =>
            {
                details = path;
                File.WriteAllText(path, "FFFFFFFFItem DAQ1 could not be imported.");
                return -5;
            });

            // The runner's -5 passes through as ReturnCode, and the text after the eight-character
            // header becomes DetailedResults.
            var result = await new PortableConfigurationImporter(runner).PerformImportAsync("config.nce");

            Assert.Equal(-5, result.ReturnCode);
            Assert.Equal("Item DAQ1 could not be imported.", result.DetailedResults);
            Assert.False(File.Exists(details));
        }

        [Fact]
        public async Task Import_ExplainsWhatWentWrong()
        {
            async Task<HardwareOperationResult> ImportAsync(PortableConfigurationRunnerStandIn runner) =>
                await new PortableConfigurationImporter(runner).PerformImportAsync("config.nce");

            // An empty executable path counts as not installed, giving -1 and its own message.
            var notInstalled = await ImportAsync(new PortableConfigurationRunnerStandIn(_ => 0) { PortableConfigurationExecutablePath = string.Empty });
            Assert.Equal((-1, "NI Portable Configuration is not installed, so the additional configuration could not be imported."), (notInstalled.ReturnCode, notInstalled.DetailedResults));

            // This exit code with a header and no text gives the no-items message; -7 with an
            // empty report falls back to the status-code text.
            var noItems = await ImportAsync(new PortableConfigurationRunnerStandIn(path => { File.WriteAllText(path, "80040100"); return -2147220454; }));
            Assert.Equal("No item in the additional configuration was recognized.", noItems.DetailedResults);

            var otherError = await ImportAsync(new PortableConfigurationRunnerStandIn(path => { File.WriteAllText(path, string.Empty); return -7; }));
            Assert.Equal("NI Portable Configuration status code: -7", otherError.DetailedResults);

            // Exit code 0 with no report written is still a failure, -1 with the generic message.
            // The same holds for a Win32Exception from the runner, the exception Process.Start
            // raises when a program cannot be started.
            var noReport = await ImportAsync(new PortableConfigurationRunnerStandIn(_ => 0));
            Assert.Equal((-1, "The additional configuration could not be imported."), (noReport.ReturnCode, noReport.DetailedResults));

            var notStarted = await ImportAsync(new PortableConfigurationRunnerStandIn(_ => throw new Win32Exception()));
            Assert.Equal((-1, "The additional configuration could not be imported."), (notStarted.ReturnCode, notStarted.DetailedResults));

            // An empty NCE path throws ArgumentException instead of returning a result.
            await Assert.ThrowsAsync<ArgumentException>(() => new PortableConfigurationImporter(new PortableConfigurationRunnerStandIn(_ => 0)).PerformImportAsync(string.Empty));
        }

        /// <summary>Runs "NI Portable Configuration" as a function of the report file that its arguments name.</summary>
        private sealed class PortableConfigurationRunnerStandIn : IPortableConfigurationRunner
        {
            /// <summary>
            /// Receives the report path from -details and returns the exit code the importer sees.
            /// </summary>
            private readonly Func<string, int> _run;

            public PortableConfigurationRunnerStandIn(Func<string, int> run)
            {
                _run = run;
            }

            /// <summary>
            /// Non-empty by default, so the importer treats Portable Configuration as installed;
            /// one test clears it for the not-installed case.
            /// </summary>
            public string PortableConfigurationExecutablePath { get; set; } = "nipcrunw.exe";

            public string Arguments { get; private set; }

            public Task<int> ImportPortableConfigurationAsync(string executablePath, string arguments)
            {
                Arguments = arguments;
                // The greedy group runs to the last quote at the end, so -details must be the
                // final argument; without a match the path is an empty string.
                return Task.FromResult(_run(Regex.Match(arguments, "-details \"(.+)\"$").Groups[1].Value));
            }
        }
    }
}
