/*
 * Tests the importer's use of host services: the package manager when drivers are missing, the
 * save-report prompt on closing, launching NI MAX through the NI_MAX_PATH variable, and the host's
 * add-hardware action. Each test builds a TestHost and works on the controller or view model
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.ImportHardwareConfiguration;
using NationalInstruments.ImportHardwareConfiguration.ViewModel;
using NationalInstruments.PackageManagement;
using Xunit;
using static NationalInstruments.SystemApi.Importer.Tests.TestHost;

namespace NationalInstruments.SystemApi.Importer.Tests
{
    public class HostServicesTests
    {
        [Fact]
        public async Task InstallDrivers_AsksPackageManagerForTheStoreItemOrTheRuntime_AfterwardsNothingIsMissing()
        {
            var storeItem = new XElement("StoreProduct", new XAttribute("Package", "ni-dcpower"), new XAttribute("Version", "24.0.0"));
            // The file asks for ni-dcpower 23.5.0, with a StoreProduct naming package 24.0.0, and
            // for ni-scope 22.0. Only ni-dcpower 23.0.0 is installed, so both are missing at
            // first.
            var host = new TestHost(
                new[] { Runtime("ni-dcpower", "23.5.0", storeItem), Runtime("ni-scope", "22.0") },
                null,
                Package("ni-dcpower", "23.0.0"));
            host.Options.InteractionBehavior = ConflictResolutionInteractionMode.Force;
            var controller = host.CreateController();
            // Built on the same controller whose PackageInfoCache is re-initialized below, which
            // the final ShowInstallDriversButton assertion relies on.
            var viewModel = new ImportDialogViewModel(controller, host.Options, host.Logger, host.Host, false);
            await viewModel.PerformInitialValidationOrImportAsync();
            Assert.True(viewModel.ShowInstallDriversButton);

            var dialog = new MissingDriversDialogViewModel(host.FilePath, controller.PackageInfoCache, host.Host.GetSharedExportedValue<IPackageManagerUserInterface>());
            var closeRequests = 0;
            dialog.CloseRequested += (s, e) => closeRequests++;
            dialog.LaunchPackageManagerCommand.Execute(null);
            dialog.CloseCommand.Execute(null);

            // ni-dcpower is installed at the store item's 24.0.0, not the runtime's 23.5.0, and
            // replaces 23.0.0. ni-scope, having no store item, gets its runtime version 22.0.
            Assert.Equal(new[] { "ni-dcpower 24.0.0", "ni-scope 22.0" }, (await host.PackageManager.GetInstalledPackagesAsync()).Select(p => $"{p.PackageName} {p.PackageVersion}"));
            await controller.PackageInfoCache.InitializeAsync(host.PackageManager);
            Assert.Empty(controller.PackageInfoCache.MissingDrivers);
            Assert.False(viewModel.ShowInstallDriversButton);
            Assert.Equal(1, closeRequests);
        }

        [Fact]
        public async Task ClosingWithSaveReport_WritesTheReportToTheChosenFile()
        {
            var host = new TestHost(new[] { Item("ni://lab/nidcpower/SMU1", "NI PXIe-4139") });
            var reportPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var viewModel = new SavingViewModel(host, reportPath);
            await viewModel.PerformInitialValidationOrImportAsync();

            // With ShouldSaveReport false, closing neither prompts nor writes. Once it is true,
            // one close prompts once and writes Report unchanged to the returned path.
            viewModel.OnClosing();
            Assert.Equal(0, viewModel.Prompts);

            viewModel.ShouldSaveReport = true;
            viewModel.OnClosing();
            Assert.Equal(1, viewModel.Prompts);
            Assert.Equal(viewModel.Report, File.ReadAllText(reportPath));
            Assert.StartsWith("The import failed.", viewModel.Report);
        }

        [Fact]
        public async Task Controller_LaunchesNiMaxOnTheItem_AndShowsTheHostsAddHardwareDialog()
        {
            var host = new TestHost(Array.Empty<XElement>());
            var addHardwareRequests = 0;
            host.Options.ShowAddHardwareDialogAction = () => addHardwareRequests++;
            var controller = host.CreateController();
            var script = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The script writes its first argument, plus echo's newline, to its own path with
            // .focused appended ($0 is the script path); this is how the URI given to
            // LaunchNiMaxAsync is checked. SetUnixFileMode makes it executable and is not
            // supported on Windows.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$0.focused\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // A path to no file makes CanLaunchNiMax false, so the check looks at the file and not
            // just at the variable. The variable is cleared afterwards so it does not reach other
            // tests in the process.
            Environment.SetEnvironmentVariable("NI_MAX_PATH", script + ".missing");
            Assert.False(controller.CanLaunchNiMax);
            Environment.SetEnvironmentVariable("NI_MAX_PATH", script);
            Assert.True(controller.CanLaunchNiMax);
            await controller.LaunchNiMaxAsync("ni://localhost/nidaqmx/Dev1");
            Environment.SetEnvironmentVariable("NI_MAX_PATH", null);

            Assert.Equal("ni://localhost/nidaqmx/Dev1\n", File.ReadAllText(script + ".focused"));
            Assert.True(controller.CanShowAddHardwareDialog);
            controller.ShowAddHardwareDialog();
            Assert.Equal(1, addHardwareRequests);
        }

        /// <summary>
        /// Uses the constructor taking options and the hardware manager instead of a controller. It
        /// replaces the save dialog with a counter that always accepts the fixed path.
        /// </summary>
        private sealed class SavingViewModel : ImportDialogViewModel
        {
            private readonly string _reportPath;

            public SavingViewModel(TestHost host, string reportPath)
                : base(host.Options, host.Logger, host.Host, host.HardwareManager, false)
            {
                _reportPath = reportPath;
            }

            public int Prompts { get; private set; }

            protected override bool PromptSaveFileDialog(out string filename)
            {
                Prompts++;
                filename = _reportPath;
                return true;
            }
        }
    }
}
