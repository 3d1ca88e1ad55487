/*
 * Drives ImportDialogViewModel through conflict resolution against a TestHost built from the
 * import file's item elements and the current system's item elements. StartAsync sets the
 * interaction mode, lets every property bag count as simulatable, and runs the initial validation
 * or import before any assertion. A change to an item's SelectedOption, or hardware added to
 * host.HardwareManager, revalidates asynchronously. The tests therefore poll with WaitUntilAsync
 * for the expected validity, and for ValidationInProgress to clear, before they assert or apply.
 */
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
    public class ConflictResolutionTests
    {
        private const string Smu = "ni://lab/nidcpower/SMU1";
        private const string SecondSmu = "ni://lab/nidcpower/SMU2";

        /// <summary>
        /// Options are set before CreateViewModel and the initial pass, so that pass already runs
        /// with the chosen interaction mode. The returned host lets a test reach the hardware
        /// manager afterwards.
        /// </summary>
        private static async Task<(TestHost Host, ImportDialogViewModel ViewModel)> StartAsync(
            ConflictResolutionInteractionMode interaction, System.Xml.Linq.XElement[] file, params System.Xml.Linq.XElement[] system)
        {
            var host = new TestHost(file, system);
            host.Options.InteractionBehavior = interaction;
            host.Options.CanSimulatePropertyBagPredicate = _ => true;
            var viewModel = host.CreateViewModel();
            await viewModel.PerformInitialValidationOrImportAsync();
            return (host, viewModel);
        }

        [Fact]
        public async Task Force_StopsForConflictResolutionWithTheBestMatchesSelected()
        {
            // Expected per file item: SMU1 equals localhost SMU 2 in model and serial 01C0FFEE.
            // DMM1 has no counterpart but is marked SimulatedVirtual, so Simulate is preselected.
            // Scope1 has nothing to map to. VSA1 maps to localhost RF item 3, whose HasDriver is
            // 0.
            var (_, viewModel) = await StartAsync(
                ConflictResolutionInteractionMode.Force,
                new[]
                {
                    Item(Smu, "NI PXIe-4139", "01C0FFEE"),
                    Item("ni://lab/nidmm/DMM1", "NI PXI-4071", more: Property("SimulatedVirtual", true)),
                    Item("ni://lab/niscope/Scope1", "NI PXIe-5171"),
                    Item("ni://lab/nirfsa/VSA1", "NI PXIe-5663"),
                },
                Item("ni://localhost/nidcpower/2", "NI PXIe-4139", "01C0FFEE"),
                Item("ni://localhost/nirfsa/3", "NI PXIe-5663", more: Property("HasDriver", 0)));

            Assert.Equal(ImportDialogState.ConflictResolution, viewModel.DialogState);
            Assert.Equal(string.Empty, viewModel.Report);
            var smu = ItemFor(viewModel, Smu);
            Assert.Equal("ni://localhost/nidcpower/2", ChoiceUri(smu));
            Assert.Equal(ImportItemValidity.ValidMapping, smu.Validity);
            // The match label joins model and serial with no alias in parentheses, because this
            // system item was given none, unlike the Dev5 label in the last test.
            Assert.Equal(new[] { "NI PXIe-4139. Serial number: 01C0FFEE", "Simulate", "Do not import" }, smu.Options.Select(o => o.Label));
            var dmm = ItemFor(viewModel, "ni://lab/nidmm/DMM1");
            Assert.Same(ImportItemViewModel.SimulateOption, dmm.SelectedOption);
            Assert.Equal(ImportItemValidity.ValidSimulated, dmm.Validity);
            Assert.Null(ItemFor(viewModel, "ni://lab/niscope/Scope1").SelectedOption);
            Assert.Equal(ImportItemValidity.NoMapping, ItemFor(viewModel, "ni://lab/niscope/Scope1").Validity);
            Assert.Equal(ImportItemValidity.MissingDriver, ItemFor(viewModel, "ni://lab/nirfsa/VSA1").Validity);
            // The count of 2 is Scope1 (NoMapping) and VSA1 (MissingDriver); SMU1 and DMM1 are
            // valid and not counted.
            Assert.Equal("2 items need your attention.", viewModel.WarningIndicatorMessage);
            Assert.True(viewModel.ShowWarningIndicator);
            Assert.False(viewModel.ApplyCommand.CanExecute(null));
        }

        [Fact]
        public async Task TwoItemsMappedToTheSameHardware_WarnAndBlockApplyUntilOneChanges()
        {
            // Neither serial, 01A or 01B, equals the system's 01C, yet both items end up mapped to
            // the one system SMU, which makes both DuplicateMapping.
            var (_, viewModel) = await StartAsync(
                ConflictResolutionInteractionMode.Force,
                new[] { Item(Smu, "NI PXIe-4139", "01A"), Item(SecondSmu, "NI PXIe-4139", "01B") },
                Item("ni://localhost/nidcpower/2", "NI PXIe-4139", "01C"));
            var first = ItemFor(viewModel, Smu);
            var second = ItemFor(viewModel, SecondSmu);

            Assert.Equal(ImportItemValidity.DuplicateMapping, first.Validity);
            Assert.Equal(ImportItemValidity.DuplicateMapping, second.Validity);
            Assert.False(viewModel.ApplyCommand.CanExecute(null));

            second.SelectedOption = ImportItemViewModel.DoNotImportOption;
            // Setting SelectedOption starts a revalidation; waiting for both the first item's
            // validity and ValidationInProgress to clear keeps the asserts below from reading
            // state mid-run.
            await WaitUntilAsync(() => first.Validity == ImportItemValidity.ValidMapping && !viewModel.ValidationInProgress);

            Assert.Equal(ImportItemValidity.ValidOmitted, second.Validity);
            Assert.Equal("ni://localhost/nidcpower/2", ChoiceUri(first));
            Assert.True(viewModel.ApplyCommand.CanExecute(null));
        }

        [Fact]
        public async Task Apply_ImportsTheChosenMappingAndShowsTheReport()
        {
            var (host, viewModel) = await StartAsync(
                ConflictResolutionInteractionMode.Force,
                new[] { Item(Smu, "NI PXIe-4139", "01A", "SMU1") },
                Item("ni://localhost/nidcpower/2", "NI PXIe-4139", "01B", "Old2"),
                Item("ni://localhost/nidcpower/3", "NI PXIe-4139", "01C", "Old3"));
            var smu = ItemFor(viewModel, Smu);
            // With two candidates whose serials both differ from 01A, nothing is preselected,
            // unlike the single-candidate case above, so the user must pick. Picking by label
            // works because each label carries the alias, Old2 or Old3.
            Assert.Null(smu.SelectedOption);

            smu.SelectedOption = smu.Options.Single(o => o.Label.Contains("Old3"));
            await WaitUntilAsync(() => smu.Validity == ImportItemValidity.ValidMapping && !viewModel.ValidationInProgress);
            await viewModel.ApplyAsync();

            Assert.Equal(ImportDialogState.Results, viewModel.DialogState);
            Assert.True(viewModel.ImportSucceeded);
            // The Match line shows serial 01C of the chosen target but alias SMU1 from the file,
            // so the alias was written onto that item while the other SMU keeps Old2.
            Assert.Contains("        Match: NI PXIe-4139 (SMU1). Serial number: 01C", viewModel.Report);
            Assert.Equal("Old2", (string)ItemWithUri(host.HardwareManager, "ni://localhost/nidcpower/2")[AttributeTag.DriverUserAlias0]);
            Assert.Equal("SMU1", (string)ItemWithUri(host.HardwareManager, "ni://localhost/nidcpower/3")[AttributeTag.DriverUserAlias0]);
        }

        [Fact]
        public async Task OnFailure_AFailedImportGoesToConflictResolution_AndRetryReturnsThere()
        {
            // With no system hardware, OnFailure mode first tries the import, fails, then opens
            // conflict resolution with the failure report still shown.
            var (_, viewModel) = await StartAsync(ConflictResolutionInteractionMode.OnFailure, new[] { Item(Smu, "NI PXIe-4139") });

            Assert.Equal(ImportDialogState.ConflictResolution, viewModel.DialogState);
            Assert.False(viewModel.ImportSucceeded);
            Assert.Contains("Error: No item on this system matches the item.", viewModel.Report);

            // Applying with nothing changed ends in Results with a Retry button; RetryAsync leads
            // back to conflict resolution with the report cleared.
            await viewModel.ApplyAsync();
            Assert.Equal(ImportDialogState.Results, viewModel.DialogState);
            Assert.True(viewModel.ShowRetryButton);

            await viewModel.RetryAsync();
            Assert.Equal(ImportDialogState.ConflictResolution, viewModel.DialogState);
            Assert.Equal(string.Empty, viewModel.Report);
        }

        [Fact]
        public async Task NoInteraction_RetryImportsAgain()
        {
            // In None mode the failed import goes straight to Results; retrying after matching
            // hardware is added reruns the whole import without a conflict-resolution step.
            var (host, viewModel) = await StartAsync(ConflictResolutionInteractionMode.None, new[] { Item(Smu, "NI PXIe-4139") });
            Assert.Equal(ImportDialogState.Results, viewModel.DialogState);
            Assert.False(viewModel.ImportSucceeded);

            host.HardwareManager.AddItem(PropertyBag.FromXElement(Item("ni://localhost/nidcpower/2", "NI PXIe-4139")));
            await viewModel.RetryAsync();

            Assert.Equal(ImportDialogState.Results, viewModel.DialogState);
            Assert.True(viewModel.ImportSucceeded);
            Assert.StartsWith("The import succeeded.", viewModel.Report);
        }

        [Fact]
        public async Task HardwareAddedDuringConflictResolution_AppearsInTheChoices()
        {
            var (host, viewModel) = await StartAsync(ConflictResolutionInteractionMode.Force, new[] { Item(Smu, "NI PXIe-4139", "01A") });
            var smu = ItemFor(viewModel, Smu);
            Assert.Equal(new[] { "Simulate", "Do not import" }, smu.Options.Select(o => o.Label));

            // Nothing is called on the view model after the device appears: the dialog picks up
            // the hardware manager's change and revalidates on its own, which is why the test
            // waits instead of asserting at once.
            host.HardwareManager.AddItem(PropertyBag.FromXElement(Item("ni://localhost/nidcpower/5", "NI PXIe-4139", "01A", "Dev5")));
            await WaitUntilAsync(() => smu.Validity == ImportItemValidity.ValidMapping);

            // The new option is listed first and becomes the choice, its serial 01A being the file
            // item's.
            Assert.Equal(new[] { "NI PXIe-4139 (Dev5). Serial number: 01A", "Simulate", "Do not import" }, smu.Options.Select(o => o.Label));
            Assert.Equal("ni://localhost/nidcpower/5", ChoiceUri(smu));
        }
    }
}
