using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NationalInstruments.Core;
using NationalInstruments.ImportHardwareConfiguration.Controls;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.Restricted.SystemManagement;
using NationalInstruments.SystemManagement;
using NationalInstruments.SystemManagement.Platform;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using NationalInstruments.Composition;
using NationalInstruments.PackageManagement;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    /// <summary>
    /// Drives the import dialog through OperationInProgress, ConflictResolution and Results, and
    /// exposes the derived visibility flags the view binds to.
    /// </summary>
    public class ImportDialogViewModel : ViewModelBase
    {
        private readonly IImportController _importController;
        private readonly ICompositionHost _host;
        private ImportDialogState _state;
        private string _autoCloseText;

        /// <summary>
        /// Length of the success countdown. Each step waits one second, so the dialog closes about
        /// 10 seconds after showing results.
        /// </summary>
        private const int SecondsUntilAutoClose = 10;

        private bool _validationInProgress;
        private bool _importInProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportDialogViewModel"/> class.
        /// </summary>
        /// <param name="importController">The <see cref="IImportController"/> to use for the view model.</param>
        /// <param name="options">The UI options in which to configure the view model.</param>
        /// <param name="logger">The logger to use to generate the error report.</param>
        /// <param name="host">The composition host in which the dialog resides.</param>
        internal ImportDialogViewModel(
            IImportController importController,
            ImportHardwareConfigurationOptions options,
            ImportLogger logger,
            ICompositionHost host)
            : this(
                importController, 
                options, 
                logger, 
                host, 
                supportsAdditionalConfiguration: OSInformation.OSType == OSType.Windows)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportDialogViewModel"/> class.
        /// </summary>
        /// <param name="importController">The <see cref="IImportController"/> to use for the view model.</param>
        /// <param name="options">The UI options in which to configure the view model.</param>
        /// <param name="logger">The logger to use to generate the error report.</param>
        /// <param name="host">The composition host in which the dialog resides.</param>
        /// <param name="supportsAdditionalConfiguration">Whether additional configuration can be imported.</param>
        internal ImportDialogViewModel(
            IImportController importController,
            ImportHardwareConfigurationOptions options,
            ImportLogger logger,
            ICompositionHost host,
            bool supportsAdditionalConfiguration)
        {
            _importController = importController;
            Options = options;
            Logger = logger;
            _host = host;
            DialogTitle = BuildDialogTitle(options.ConfigurationFileName);
            InstallDriversCommand = new RelayCommand(ExecuteInstallDrivers);
            // CanExecuteApply and CanExecuteClose depend on the in-progress flags. Their setters
            // call InvalidateRequerySuggested so the buttons refresh.
            ApplyCommand = new RelayCommand(ExecuteApply, CanExecuteApply);
            CloseCommand = new RelayCommand(ExecuteClose, CanExecuteClose);
            RetryCommand = new RelayCommand(ExecuteRetry);
            CanImportAdditionalConfiguration = supportsAdditionalConfiguration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportDialogViewModel"/> class.
        /// </summary>
        /// <param name="options">The UI options in which to configure the view model.</param>
        /// <param name="logger">The logger to use to generate the error report.</param>
        /// <param name="host">The composition host in which the dialog resides.</param>
        /// <param name="hardwareManager"> Instance of <see cref="HardwareManager"/>.</param>
        /// <param name="canImportAdditionalConfiguration">Whether additional configuration can be imported.</param>
        public ImportDialogViewModel(
            ImportHardwareConfigurationOptions options,
            ImportLogger logger,
            ICompositionHost host,
            HardwareManager hardwareManager,
            bool canImportAdditionalConfiguration)
            : this(
                  new HardwareConfigurationImportController(host, options, logger, hardwareManager),
                  options,
                  logger,
                  host,
                  canImportAdditionalConfiguration)
        {
        }

        /// <summary>
        /// Occurs to indicate that the user would like to close the dialog.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Gets the UI options for the view model.
        /// </summary>
        public ImportHardwareConfigurationOptions Options
        {
            get;
        }

        /// <summary>
        /// Gets the logger for the view model.
        /// </summary>
        public ImportLogger Logger
        {
            get;
        }

        /// <summary>
        /// Gets the text of the import dialog title.
        /// </summary>
        public string DialogTitle
        {
            get;
        }

        /// <summary>
        /// Gets the state ths dialog is in.
        /// </summary>
        public ImportDialogState DialogState
        {
            get
            {
                return _state;
            }

            protected set
            {
                // Notifies even when the value is unchanged. ImportSucceeded, TopLevelItems and
                // NonHardwareItems are assigned without their own notifications, so assigning
                // DialogState is what makes the view re-read them.
                _state = value;

                NotifyVisualProperties();
            }
        }

        /// <summary>
        /// Gets an value determining whether an action that can open item conflicts for resolution is currently running.
        /// </summary>
        /// <remarks>
        /// In particular, this is true during both initial validation and during a Retry import.
        /// </remarks>
        public bool ValidationOrImportInProgress => ValidationInProgress || ImportInProgress;

        /// <summary>
        /// Gets a value indicating whether validation is currently running.
        /// </summary>
        public bool ValidationInProgress
        {
            get
            {
                return _validationInProgress;
            }

            protected set
            {
                // SetProperty returns true only on an actual change, so requery and the
                // combined-flag notification fire once per transition.
                if (SetProperty(ref _validationInProgress, value))
                {
                    CommandExtensions.InvalidateRequerySuggested();
                    NotifyPropertyChanged(nameof(ValidationOrImportInProgress));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the first import is currently running.
        /// </summary>
        public bool ImportInProgress
        {
            get
            {
                return _importInProgress;
            }

            protected set
            {
                if (SetProperty(ref _importInProgress, value))
                {
                    CommandExtensions.InvalidateRequerySuggested();
                    NotifyPropertyChanged(nameof(ValidationOrImportInProgress));
                }
            }
        }

        /// <summary>
        /// This is the only place that notifies ImportSucceeded, TopLevelItems, NonHardwareItems
        /// and Report. Any new state-derived property the view binds to must be added here.
        /// </summary>
        private void NotifyVisualProperties()
        {
            NotifyPropertyChanged(nameof(DialogState));
            NotifyPropertyChanged(nameof(ImportSucceeded));
            NotifyPropertyChanged(nameof(TopLevelItems));
            NotifyPropertyChanged(nameof(NonHardwareItems));
            NotifyPropertyChanged(nameof(Report));
            NotifyPropertyChanged(nameof(AutoClose));
            NotifyPropertyChanged(nameof(ShowApplyButton));
            NotifyPropertyChanged(nameof(ShowCancelButton));
            NotifyPropertyChanged(nameof(ShowCloseButton));
            NotifyPropertyChanged(nameof(ShowExitDialogButton));
            NotifyPropertyChanged(nameof(ShowRetryButton));
            NotifyPropertyChanged(nameof(ShowInstallDriversButton));
            NotifyPropertyChanged(nameof(ShowSaveReportCheckBox));
            NotifyPropertyChanged(nameof(WarningIndicatorMessage));
            NotifyPropertyChanged(nameof(ShowWarningIndicator));
            NotifyPropertyChanged(nameof(ShowIncludeAdditionalConfigurationCheckBox));
            NotifyPropertyChanged(nameof(ShowAdditionalConfigurationNotSupportedWarning));
            NotifyPropertyChanged(nameof(ShowNonHardwareItems));
        }

        /// <summary>
        /// Gets a value indicating whether or not the last import succeeded.
        /// </summary>
        /// <remarks>
        /// This property will be null if the import has not yet been done.
        /// </remarks>
        public bool? ImportSucceeded
        {
            // Setting this raises no notification. The new value reaches the view on the next
            // DialogState assignment.
            get;
            protected set;
        }

        /// <summary>
        /// Gets a value indicating whether or not the dialog will be in conflict resolution mode on initial launch.
        /// </summary>
        public bool OptionsRequireConflictResolution => Options.InteractionBehavior == ConflictResolutionInteractionMode.Force;

        /// <summary>
        /// Gets a value indicating whether or not the last import failed because not all conflicts have been resolved.
        /// </summary>
        public bool LastImportRequiresConflictResolution => ImportSucceeded == false && Options.InteractionBehavior != ConflictResolutionInteractionMode.None;

        /// <summary>
        /// Gets the top-level imported items.
        /// </summary>
        public IEnumerable<ImportItemViewModel> TopLevelItems { get; private set; }

        /// <summary>
        /// Filled by InitializeAsync.
        /// </summary>
        public IEnumerable<NonHardwareItemViewModel> NonHardwareItems { get; private set; }

        /// <summary>
        /// Gets the import report produced by the most recent import/retry.
        /// </summary>
        public string Report => Logger.Report;

        /// <summary>
        /// Gets a value indicating whether or not the dialog should be autoclosed.
        /// </summary>
        public bool AutoClose => Options.ExitBehavior == ExitMode.Always || (ImportSucceeded == true && Options.ExitBehavior == ExitMode.Success);

        /// <summary>
        /// Gets the primary message to display in the progress indicator.
        /// </summary>
        public string ProgressPrimaryMessage
        {
            get
            {
                // Only Force mode before an import counts as the discovery phase. Every other case
                // shows the applying text.
                if (Options.InteractionBehavior != ConflictResolutionInteractionMode.Force || ImportInProgress)
                {
                    return LocalizedStrings.ImportInProgressControl_ApplyingConfigurationText;
                }

                return LocalizedStrings.ImportInProgressControl_DiscoveringHardware;
            }
        }

        /// <summary>
        /// Gets the secondary message to display in the progress indicator.
        /// </summary>
        public string ProgressSecondaryMessage
        {
            get
            {
                if (Options.InteractionBehavior != ConflictResolutionInteractionMode.Force || ImportInProgress)
                {
                    return LocalizedStrings.ImportInProgressControl_WaitForCompletionText;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the warning message to display in the warning indicator.
        /// </summary>
        public string WarningIndicatorMessage
        {
            get
            {
                var numWarnings = _importController.ItemValidator.WarningCount;

                // Only exactly one warning uses the singular text. Zero and larger counts use the
                // plural format, so 3 gives the plural text filled with 3.
                if (numWarnings == 1)
                {
                    return LocalizedStrings.WarningIndicatorMessageCount_Singular;
                }

                return string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizedStrings.WarningIndicatorMessageCount_Plural,
                    numWarnings);
            }
        }

        /// <summary>
        /// Gets or sets the text to be shown during an automatic close.
        /// </summary>
        /// <remarks>
        /// This property will only be used when AutoClose is true.
        /// </remarks>
        public string AutoCloseText
        {
            get
            {
                return _autoCloseText;
            }

            private set
            {
                // Notifies on every assignment, so each countdown step updates the view.
                _autoCloseText = value;
                NotifyPropertyChanged(nameof(AutoCloseText));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not the report should be saved on close.
        /// </summary>
        public bool ShouldSaveReport
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the non hardware items should be imported.
        /// </summary>
        public bool ShouldImportNonHardwareItems
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the command that installs all missing drivers (managed by the package manager) used by this import.
        /// </summary>
        public ICommand InstallDriversCommand { get; }

        /// <summary>
        /// Gets the command that applies the current selections in the dialog.
        /// </summary>
        public ICommand ApplyCommand { get; }

        /// <summary>
        /// Gets the command that closes the dialog.
        /// </summary>
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Gets the command that retries the import.
        /// </summary>
        public ICommand RetryCommand { get; }

        /// <summary>
        /// Gets a value determining whether the 'Cancel' button should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowCancelButton => ShowRetryButton || ShowApplyButton;

        /// <summary>
        /// Gets a value determining whether the 'Close' button should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowCloseButton => !ShowCancelButton && ShowExitDialogButton;

        /// <summary>
        /// Gets a value determining whether the 'Close' button is being shown to the user.
        /// </summary>
        /// <remarks>
        /// This is used to always hide this button in OperationInProgress.
        /// </remarks>
        public bool ShowExitDialogButton => DialogState == ImportDialogState.Results || DialogState == ImportDialogState.ConflictResolution;

        /// <summary>
        /// Gets a value determining whether the 'Retry' button should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowRetryButton => DialogState == ImportDialogState.Results && (ImportSucceeded != true) && TopLevelItems != null;

        /// <summary>
        /// Gets a value determining whether the 'Apply' button should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowApplyButton => DialogState == ImportDialogState.ConflictResolution;

        /// <summary>
        /// Gets a value determining whether the 'Save report' option should be shown in the results dialog.
        /// </summary>
        public bool ShowSaveReportCheckBox => DialogState == ImportDialogState.Results && !AutoClose;

        /// <summary>
        /// Gets a value determining whether the warning indicator should be shown on the bottom bar
        /// of the conflict resolution dialog.
        /// </summary>
        public bool ShowWarningIndicator => DialogState == ImportDialogState.ConflictResolution && _importController.ItemValidator.WarningCount > 0;

        /// <summary>
        /// Gets a value determining whether the 'Install Missing Drivers' button should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowInstallDriversButton => DialogState == ImportDialogState.ConflictResolution && _importController.PackageInfoCache.MissingDrivers.Any();

        /// <summary>
        /// Gets a value determining whether the 'import additional configuration' (such as TestStand) option should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowIncludeAdditionalConfigurationCheckBox => DialogState == ImportDialogState.ConflictResolution && _importController.HasAdditionalConfiguration && CanImportAdditionalConfiguration;

        /// <summary>
        /// Gets a value determining whether to show that applying additional configuration is not supported, if it exists.
        /// </summary>
        public bool ShowAdditionalConfigurationNotSupportedWarning => DialogState == ImportDialogState.ConflictResolution && _importController.HasAdditionalConfiguration && !CanImportAdditionalConfiguration;

        /// <summary>
        /// Gets a value determining whether the show non hardware items list option should be shown in the conflict resolution dialog.
        /// </summary>
        public bool ShowNonHardwareItems => DialogState == ImportDialogState.ConflictResolution && NonHardwareItems.Any();

        /// <summary>
        /// Fixed at construction. The convenience constructor sets it only on Windows.
        /// </summary>
        internal bool CanImportAdditionalConfiguration
        {
            get;
        }

        private string BuildDialogTitle(string configurationFileName)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizedStrings.ImportDialog_Title,
                configurationFileName);
        }

        /// <summary>
        /// Performs the initial validation or import asynchrously.
        /// </summary>
        /// <returns>A task representing the async operation.</returns>
        public Task PerformInitialValidationOrImportAsync()
        {
            return InvokeWithErrorHandlingAsync(async () =>
            {
                // Set before any await so the progress view shows during discovery.
                DialogState = ImportDialogState.OperationInProgress;

                await InitializeAsync();

                // Force mode stops at conflict resolution without importing. Other modes import at
                // once.
                if (OptionsRequireConflictResolution)
                {
                    DialogState = ImportDialogState.ConflictResolution;
                }
                else
                {
                    ImportSucceeded = await ImportAsync(Options.RetryOnFailure);

                    // A failed import goes back to conflict resolution unless the mode is None,
                    // which has no resolution UI.
                    if (LastImportRequiresConflictResolution)
                    {
                        DialogState = ImportDialogState.ConflictResolution;
                    }
                    else
                    {
                        ShowResults();
                    }
                }
            });
        }

        /// <summary>
        /// Only UserVisibleException is turned into a failed result. Any other exception propagates
        /// through the returned task.
        /// </summary>
        private async Task InvokeWithErrorHandlingAsync(Func<Task> function)
        {
            try
            {
                await function();
            }
            catch (UserVisibleException e)
            {
                // Set before ShowResults, so AutoClose and the state notifications see the
                // failure.
                ImportSucceeded = false;
                Logger.ReportCritical(e.Message);
                ShowResults();
            }
        }

        private async Task InitializeAsync()
        {
            var importResult = await _importController.InitializeAsync();
            // Materialized with ToList so the same view model instances receive the handlers and
            // validator state below. A lazy query would create new instances on every enumeration.
            TopLevelItems = _importController.TopLevelItemModels
                    .OrderBy(x => x, ItemModelComparer.Instance)
                    .Select(x => new ImportItemViewModel(x, _importController))
                    .ToList();

            NonHardwareItems = _importController.NonHardwareItemModels.Select(x => new NonHardwareItemViewModel(x))
                .ToList();

            // Update some normally asynchronous view model properties manually.
            _importController.ItemValidator.WarningStatesUpdated += UpdateWarningIndicator;
            var flattenedItems = FlattenItemViewModels(TopLevelItems).Where(x => x.CanSelectOption);

            foreach (var vm in flattenedItems)
            {
                vm.UserChangedSelectedOption += HandleUserChangedSelectedOption;
            }

            // Only items with selectable options are handed to the validator and subscribed to.
            _importController.ItemValidator.InitializeItems(flattenedItems, importResult.ItemResults.ToList());

            // Default for the checkbox: import non-hardware items only when such configuration
            // exists and this platform can apply it.
            ShouldImportNonHardwareItems = _importController.HasAdditionalConfiguration && CanImportAdditionalConfiguration;
        }

        private void HandleUserChangedSelectedOption(object o, EventArgs e)
        {
            // Validation runs in the background. While it runs, ValidationInProgress disables
            // Apply and Close.
            ValidateAsync().IgnoreAwait();
        }

        private async Task ValidateAsync()
        {
            ValidationInProgress = true;
            // DisposeAction clears the flag even when validation throws.
            using (new DisposeAction(() => ValidationInProgress = false))
            {
                await _importController.ValidateAsync(GenerateImportOptions());
            }
        }

        private IEnumerable<ItemImportOption> GenerateImportOptions()
        {
            // Lazy, so the options reflect the item selections at the moment they are enumerated.
            return FlattenItemViewModels(TopLevelItems).Select(x => x.GenerateImportOption());
        }

        private void UpdateWarningIndicator(object sender, EventArgs e)
        {
            NotifyPropertyChanged(nameof(WarningIndicatorMessage));
            NotifyPropertyChanged(nameof(ShowWarningIndicator));

            // Apply's CanExecute depends on WarningCount, so the command state must be re-queried.
            CommandExtensions.InvalidateRequerySuggested();
        }

        private IEnumerable<ImportItemViewModel> FlattenItemViewModels(IEnumerable<ImportItemViewModel> viewModels)
        {
            // Pre-order: each parent comes before its descendants. For A with child B and
            // grandchild C the result is A, B, C.
            return viewModels.SelectMany(x => FlattenItemViewModels(x.Children).Prepend(x));
        }

        private async Task<bool> ImportAsync(bool retryOnFail = false)
        {
            // If retried, then use the default import options since it will perform validation.
            var options = retryOnFail || Options.InteractionBehavior == ConflictResolutionInteractionMode.None
                ? Array.Empty<ItemImportOption>()
                : GenerateImportOptions();

            if (retryOnFail)
            {
                // The retry overload ignores per-item options. It passes Options.ImportBehavior
                // with the fixed values 3 and 10000.
                return await _importController.ImportAsync(Options.ImportBehavior, 
                                                           3,
                                                           10000,
                                                           ShouldImportNonHardwareItems);
            }
            else
            {
                // The options are materialized here, so the import uses the selections as they are
                // at this moment.
                return await _importController.ImportAsync(options.ToList(), ShouldImportNonHardwareItems);
            }
        }

        private void ExecuteRetry(object obj)
        {
            RetryAsync().IgnoreAwait();
        }

        internal async Task RetryAsync()
        {
            // The report is prepared before either path, so retry output replaces the previous
            // attempt's state in the logger.
            Logger.PrepareReportForRetry();

            // None mode has no conflict view, so a retry imports directly. Other modes return the
            // user to conflict resolution without importing.
            if (Options.InteractionBehavior == ConflictResolutionInteractionMode.None)
            {
                await TryImportAndShowResultsAsync();
            }
            else
            {
                DialogState = ImportDialogState.ConflictResolution;
            }
        }

        private async Task TryImportAndShowResultsAsync()
        {
            DialogState = ImportDialogState.OperationInProgress;
            ImportInProgress = true;
            // ImportInProgress stays true through ShowResults and error handling, and is cleared
            // even if an exception escapes.
            using (new DisposeAction(() => ImportInProgress = false))
            {
                await InvokeWithErrorHandlingAsync(async () =>
                {
                    ImportSucceeded = await ImportAsync();

                    // If the import succeeded and we have an embedded item, we need to grab the hardware state and apply
                    // the nested configurations.
                    if (ImportSucceeded == true && _importController.HasEmbeddedItems)
                    {
                        // Embedded items are imported only after a successful import, and their
                        // result replaces the overall result.
                        ImportSucceeded = await ImportEmbeddedItemsAsync();
                    }

                    // Hardware is refreshed whether or not the import succeeded.
                    await Options.RefreshHardwareAction();

                    if (ImportSucceeded == false)
                    {
                        // Reset the views to give the user their previously-selected (if available) option once
                        // they go to retry the import.
                        foreach (var item in FlattenItemViewModels(TopLevelItems).Where(i => i.SelectedOption == ImportItemViewModel.SimulateOption))
                        {
                            item.SelectBestMatch();
                        }
                    }

                    ShowResults();
                });
            }
        }

        private async Task<bool> ImportEmbeddedItemsAsync()
        {
            // Clears simulate selections first, so the options generated after the refresh no
            // longer carry them.
            foreach (var item in FlattenItemViewModels(TopLevelItems).Where(i => i.SelectedOption == ImportItemViewModel.SimulateOption))
            {
                item.SelectedOption = null;
            }

            await Options.RefreshHardwareAction();

            // Generated after the refresh and snapshotted with ToList.
            var options = GenerateImportOptions().ToList();
            return await _importController.ImportEmbeddedItemsAsync(options);
        }

        // Not async void event handler, but a command...
        private void ExecuteInstallDrivers(object sender)
        {
            var pkgMgui = _host.GetSharedExportedValue<IPackageManagerUserInterface>();
            var dialog = new MissingDriversDialog(Options.ImportFilePath, _importController.PackageInfoCache, pkgMgui);

            dialog.ShowModal((DependencyObject)View);
        }

        private bool CanExecuteClose(object sender)
        {
            return !ValidationOrImportInProgress;
        }

        private void ExecuteClose(object sender)
        {
            CloseRequested?.Invoke(sender, EventArgs.Empty);
        }

        private bool CanExecuteApply(object sender)
        {
            // Apply needs three things: nothing running, no warnings, and at least one valid
            // mapping or the non-hardware import chosen. Zero mappings with the checkbox on is
            // still enabled when there are no warnings.
            return !ValidationOrImportInProgress && (_importController.ItemValidator.ValidMappingCount > 0 || ShouldImportNonHardwareItems) && _importController.ItemValidator.WarningCount == 0;
        }

        private void ExecuteApply(object sender)
        {
            ApplyAsync().IgnoreAwait();
        }

        /// <summary>
        /// Asynchronously performs the 'apply/retry' operation.
        /// </summary>
        /// <returns>A task representing the status of the operation.</returns>
        internal Task ApplyAsync()
        {
            Logger.PrepareReportForRetry();
            return TryImportAndShowResultsAsync();
        }

        private void ShowResults()
        {
            DialogState = ImportDialogState.Results;

            // AutoClose holds for ExitMode.Always, or for ExitMode.Success after a successful
            // import.
            if (AutoClose)
            {
                AutoCloseAsync().IgnoreAwait();
            }
        }

        private async Task AutoCloseAsync()
        {
            // Every shown path assigns ImportSucceeded before ShowResults, so Value is set here.
            // Success counts down first. A failure under ExitMode.Always closes immediately.
            if (ImportSucceeded.Value)
            {
                // Shows the counts 10, 9, … 1, one second each.
                for (var i = SecondsUntilAutoClose; i > 0; i--)
                {
                    AutoCloseText = string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizedStrings.ReportAutoCloseTextFormat,
                    i);

                    await Task.Delay(1000);
                }
            }

            // Raises CloseRequested directly, bypassing CanExecuteClose.
            ExecuteClose(this);
        }

        /// <summary>
        /// Performs any actions that have to be tided up when closing.
        /// </summary>
        public void OnClosing()
        {
            // Saving happens only if the checkbox was ticked. Cancelling the file dialog skips the
            // save.
            if (ShouldSaveReport)
            {
                SaveReport();
            }
        }

        private void SaveReport()
        {
            if (PromptSaveFileDialog(out var filename))
            {
                Logger.SaveReport(filename);
            }
        }

        /// <summary>
        /// Opens the save file dialog and asks the user for the filename of the report.
        /// </summary>
        /// <param name="filename">The chosen file name, if the user chooses one.</param>
        /// <returns>Whether a file name was chosen.</returns>
        protected virtual bool PromptSaveFileDialog(out string filename)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = StringUtilities.MakeFileNameFilter(
                    LocalizedStrings.SaveReport_FileType_Name,
                    LocalizedStrings.SaveReport_FileType_Extension),
                FileName = string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizedStrings.SaveReport_DefaultFileName,
                    Options.ConfigurationFileName),
            };

            // ShowDialog returns bool?. Both null and false count as no file chosen.
            var saveFileDialogResult = saveFileDialog.ShowDialog() == true;
            // Assigned even on cancel. The value is meaningful only when true is returned.
            filename = saveFileDialog.FileName;

            return saveFileDialogResult;
        }
    }
}
