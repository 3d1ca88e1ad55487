using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.Restricted.SystemApi.Hardware;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Hardware configuration import implementation.
    /// </summary>
    internal sealed class HardwareConfigurationImporter : Disposable, IHardwareConfigurationImporter
    {
        private readonly ICompositionHost _host;
        /// <summary>
        /// True only when this instance created the hardware manager, and only then does disposal
        /// dispose it.
        /// </summary>
        private readonly bool _ownsHardwareManager;
        private HardwareManager _hardwareManager;
        private bool _refreshAllInProgress;
        private bool _requiresUpdate;

        /// <summary>
        /// Initialize a new instance of the <see cref="HardwareConfigurationImporter"/> class with the specified host
        /// and the specified <see cref="HardwareManager"/> instance to use.
        /// </summary>
        /// <remarks>
        /// This constructor is primarily used for tests, allowing the caller to provide the hardware manager to be used
        /// rather than attempting to acquire one from the host's primary catalog.
        /// </remarks>
        /// <param name="host">The host to use when acquiring required components.</param>
        /// <param name="hardwareManager">The hardware manager instance to use.</param>
        public HardwareConfigurationImporter(ICompositionHost host, HardwareManager hardwareManager)
        {
            _host = host;
            _hardwareManager = hardwareManager;
            // A null manager means InitializeAsync creates one on this machine, and this instance
            // owns it.
            _ownsHardwareManager = hardwareManager is null;
        }

        /// <inheritdoc cref="IHardwareConfigurationImporter.ExistingBagsInSystem"/>
        public IEnumerable<IReadOnlyPropertyBag> ExistingBagsInSystem => _hardwareManager.GetAllItems();

        public event EventHandler ExistingBagsInSystemChanged;

        /// <inheritdoc cref="IHardwareConfigurationImporter.InitializeAsync"/>
        public async Task InitializeAsync()
        {
            ThrowIfDisposed();

            // The hardware manager must be created on the UI thread because it subscribes to messages that will
            // result in callbacks that run on the UI thread while it is being initialized.
            // This entire method can therefore run on the UI thread.

            // If we had to set up our own instance of the hardware manager, ensure the work is scheduled on the
            // worker thread, which is already the case for all other overrides of this method.
            if (_ownsHardwareManager)
            {
                // The scheduler is taken before switching to the UI thread. Its token and
                // scheduler are handed to the manager for its own background work.
                var managerScheduler = _host.GetSharedExportedValue<TaskSchedulerManager>()
                    .Manager
                    .GetTaskScheduler(AsyncTaskPriorityToken.WorkerNormal, nameof(InitializeAsync));

                await ActivityHelpers.ContinueOnUI(
                    _host,
                    "Ensure we are on the UI thread before beginning System API initialization.");

                // Failure yields null rather than an exception, so the check below is the only
                // guard.
                _hardwareManager = await HardwareManager.TryInitializeLocalInstanceAsync(
                    managerScheduler.CancellationToken,
                    managerScheduler);

                if (_hardwareManager is null)
                {
                    throw new UserVisibleException(
                        LocalizedStrings.HardwareManagerInitializationFailure);
                }
            }

            // Refreshing before subscribing means the initial population raises no change events.
            // Only later changes reach ExistingBagsInSystemChanged.
            await _hardwareManager.RefreshAllAsync();

            _hardwareManager.ItemAdded += HandleHardwareManagerItemAddedOrRemoved;
            _hardwareManager.ItemRemoved += HandleHardwareManagerItemAddedOrRemoved;
            _hardwareManager.ItemChanged += HandleHardwareManagerItemChanged;

            // Refresh start and end bracket a window in which item changes are batched into one
            // notification.
            _hardwareManager.RefreshAllStarted += HandleHardwareManagerRefreshAllStarted;
            _hardwareManager.RefreshAllComplete += HandleHardwareManagerRefreshAllComplete;
        }

        /// <inheritdoc cref="IHardwareConfigurationImporter.PrepareForImportAsync"/>
        public async Task PrepareForImportAsync(bool clearAllConfiguration)
        {
            ThrowIfDisposed();

            // The refresh comes before the optional clear, so clearing and the validation that
            // follows work on the current topology.
            await _hardwareManager.RefreshAllAsync(areOnlyRecognizedDevicesConfigured: false);

            if (clearAllConfiguration)
            {
                await _hardwareManager.ClearAllSystemConfigurationAsync();
            }
        }

        /// <inheritdoc cref="IHardwareConfigurationImporter.ValidateImportAsync"/>
        public async Task<ImportConfigurationResult> ValidateImportAsync(
            IEnumerable<PropertyBag> bagsToImport,
            IEnumerable<ItemImportOption> importOptions)
        {
            ThrowIfDisposed();

            // Run this task on the worker thread.
            await _host.ContinueOnBackground(nameof(ValidateImportAsync));

            // An empty file yields return code 0 and no item results without calling the hardware
            // manager.
            if (!bagsToImport.Any())
            {
                return new ImportConfigurationResult(
                    0,
                    areValidationWarningsIgnorable: false,
                    itemResults: Enumerable.Empty<ItemImportResult>());
            }

            return _hardwareManager.ImportConfiguration(
                bagsToImport,
                SystemImportMode.Validation,
                importOptions,
                true);
        }

        /// <inheritdoc cref="IHardwareConfigurationImporter.PerformImportAsync"/>
        public async Task<ImportConfigurationResult> PerformImportAsync(
            IEnumerable<PropertyBag> bagsToImport,
            IEnumerable<ItemImportOption> importOptions)
        {
            // Run the import task on the worker thread.
            await _host.ContinueOnBackground(
                AsyncTaskPriority.WorkerNormal,
                nameof(PerformImportAsync));

            // Import mode changes the system, unlike the validation call, which uses the same bags
            // and options.
            ImportConfigurationResult result = _hardwareManager.ImportConfiguration(
                bagsToImport,
                SystemImportMode.Import,
                importOptions,
                false);

            // Refresh the hardware configuration when an item was imported.
            if (result.ItemResults.Any(
                r => r.AttemptedImportMode == ItemImportMode.AddMissingItems
                    || r.AttemptedImportMode == ItemImportMode.ReplaceItems))
            {
                // Only adding or replacing items changes the topology, so only those modes trigger
                // a refresh; results in any other mode skip it.
                await _hardwareManager.RefreshAllAsync(false);
            }

            return result;
        }

        private void HandleHardwareManagerItemAddedOrRemoved(object sender, HardwareItemEventArgs args)
        {
            // Changes to items that SystemApiHelpers deems irrelevant raise nothing.
            if (SystemApiHelpers.IsDiscoveredHardwareRelevant(args.Item))
            {
                RaiseChangeNotificationOrEnqueue();
            }
        }

        private void HandleHardwareManagerItemChanged(object sender, HardwareItemChangedEventArgs args)
        {
            // Both the new and the old item are checked, so a change that makes an item relevant
            // or irrelevant is still reported.
            if (SystemApiHelpers.IsDiscoveredHardwareRelevant(args.Item)
                || SystemApiHelpers.IsDiscoveredHardwareRelevant(args.OldItem))
            {
                RaiseChangeNotificationOrEnqueue();
            }
        }

        /// <summary>
        /// Raises the change event now, or defers it until the current refresh completes. Several
        /// changes during one refresh collapse into a single event.
        /// </summary>
        private void RaiseChangeNotificationOrEnqueue()
        {
            // If we're in the middle of a refresh then we need to wait until the operation
            // completes and is wholesale replacing the topology because we'll be accessing
            // collections during the refresh. After the refresh is complete we'll need to
            // process a view refresh for any batched changes.
            if (_refreshAllInProgress)
            {
                _requiresUpdate = true;
                return;
            }

            OnExistingBagsInSystemChanged();
        }

        private void HandleHardwareManagerRefreshAllStarted(object sender, EventArgs e)
        {
            _refreshAllInProgress = true;
        }

        private void HandleHardwareManagerRefreshAllComplete(object sender, EventArgs e)
        {
            _refreshAllInProgress = false;

            // At most one event follows each refresh, however many changes arrived during it.
            if (_requiresUpdate)
            {
                _requiresUpdate = false;
                OnExistingBagsInSystemChanged();
            }
        }

        private void OnExistingBagsInSystemChanged()
        {
            ExistingBagsInSystemChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The null check makes repeated disposal, and disposal before an owned manager was
        /// created, do nothing.
        /// </summary>
        protected override void DisposeManagedResources()
        {
            if (_hardwareManager is null)
            {
                return;
            }

            // Handlers are removed before any Dispose, so no callback reaches this instance after
            // disposal.
            _hardwareManager.ItemAdded -= HandleHardwareManagerItemAddedOrRemoved;
            _hardwareManager.ItemRemoved -= HandleHardwareManagerItemAddedOrRemoved;
            _hardwareManager.ItemChanged -= HandleHardwareManagerItemChanged;

            _hardwareManager.RefreshAllStarted -= HandleHardwareManagerRefreshAllStarted;
            _hardwareManager.RefreshAllComplete -= HandleHardwareManagerRefreshAllComplete;

            if (_ownsHardwareManager)
            {
                // A manager supplied by the caller stays alive; the caller disposes it.
                _hardwareManager.Dispose();
            }

            _hardwareManager = null;
        }
    }
}
