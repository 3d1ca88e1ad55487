/*
 * Loads a hardware configuration file, matches its items against the hardware found on the local
 * machine, and imports the chosen items while writing a readable report. InitializeAsync reads the
 * file, starts the package cache and the importer side by side, builds a cache of the file's
 * items, and then runs a first validation. Validation requests from callers and from
 * hardware-change events go through ValidateCoreAsync, which folds them into one running task
 * guarded by two flags. An import validates the selected bags again, performs the import only when
 * that validation returns success, optionally runs the portable configuration step, and logs each
 * item's result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using NationalInstruments.Core;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.PackageManagement;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Controls interaction with System API for the lifetime of the import process.
    /// </summary>
    internal class ImportController : Disposable, IImportController
    {
        /// <summary>
        /// Item return codes compared against in GetItemStatusMessage; both are negative, so they
        /// sort first in the report and get the error label.
        /// </summary>
        private const int WarningCodeMultipleMatches = -2147220589;
        private const int WarningCodeNoMatch = -2147220588;
        private const int ReturnCodeSuccess = 0;
        /// <summary>
        /// Any positive code counts as a non-failing result in which nothing was done;
        /// ConvertSuccessToNoOperation uses this value to rewrite per-item successes.
        /// </summary>
        private const int WarningCodeNoActionPerformed = 1;

        private readonly string _importFilePath;
        private readonly IPortableConfigurationRunner _portableConfigurationRunner;
        private readonly IHardwareConfigurationImporter _importer;
        private readonly ImportLogger _logger;
        private readonly PackageManagerWrapper _packageManager;
        /// <summary>
        /// Null until InitializeAsync reads the file, so every member that reads it without a null
        /// check needs initialization to have finished.
        /// </summary>
        private HardwareConfigurationFileContents _importFileContents;
        private HierarchicalItemCache<PropertyBag, ImportItemModel> _importFileItems;

        /// <summary>
        /// Contains the hardware items discovered on the local machine.
        /// </summary>
        private HierarchicalItemCache<IReadOnlyPropertyBag, ItemModel> _discoveredItems;

        /// <summary>
        /// Set by UpdateDiscoveredItemsAsync and cleared by the validation loop, which then
        /// rebuilds _discoveredItems from the importer's current bags.
        /// </summary>
        private bool _needsDiscoveredItemUpdate;
        /// <summary>
        /// Set by each validation request and cleared at the start of each loop round; a request
        /// that arrives mid-round forces one more round.
        /// </summary>
        private bool _needsValidation;
        /// <summary>
        /// The single running validation; callers that arrive while it runs get this same task
        /// instead of starting a second one.
        /// </summary>
        private Task<ImportConfigurationResult> _validationTask;
        /// <summary>
        /// Starts empty, so the option round of the validation loop is skipped until ValidateAsync
        /// supplies options.
        /// </summary>
        private IReadOnlyCollection<ItemImportOption> _validateOptions = Array.Empty<ItemImportOption>();

        private readonly Action _showAddHardwareDialogAction;
        /// <summary>
        /// May be null, in which case UpdateSourceItemModel leaves CanSimulate unchanged.
        /// </summary>
        private readonly Predicate<IReadOnlyPropertyBag> _canSimulatePropertyBagPredicate;

        private readonly Func<Guid, string> _nonHardwareTypeNameLookup;

        public ImportItemValidator ItemValidator { get; } = new ImportItemValidator();

        /// <summary>
        /// Only stores its arguments; reading the file and talking to the importer wait for
        /// InitializeAsync.
        /// </summary>
        public ImportController(string importFilePath, IHardwareConfigurationImporter hardwareConfigurationImporter, IPortableConfigurationRunner portableConfigurationRunner, ImportLogger logger, PackageManagerWrapper packageManager, Action showAddHardwareDialogAction, Predicate<IReadOnlyPropertyBag> canSimulatePropertyBagPredicate, Func<Guid, string> nonHardwareTypeNameLookup)
        {
            _importFilePath = importFilePath;
            _importer = hardwareConfigurationImporter;
            _portableConfigurationRunner = portableConfigurationRunner;
            _logger = logger;
            _packageManager = packageManager;
            _showAddHardwareDialogAction = showAddHardwareDialogAction;
            _canSimulatePropertyBagPredicate = canSimulatePropertyBagPredicate;
            _nonHardwareTypeNameLookup = nonHardwareTypeNameLookup;
        }

        /// <summary>
        /// The file contents are null if InitializeAsync never ran or the file could not be read,
        /// hence the null-conditional.
        /// </summary>
        protected override void DisposeManagedResources()
        {
            _importer.Dispose();
            _importFileContents?.Dispose();
        }

        public VectorImageCache ImageCache => _importFileContents.ImageCache;
        public DriverRuntimePackageInfoCache PackageInfoCache => _importFileContents.PackageInfoCache;
        /// <summary>
        /// Returns null before InitializeAsync has built the item cache, instead of throwing.
        /// </summary>
        public IEnumerable<ImportItemModel> TopLevelItemModels => _importFileItems?.TopLevelItemModels.ToSafeEnumerable();
        public IEnumerable<NonHardwareItemInfo> NonHardwareItemModels => _importFileContents.NonHardwareItems.ToSafeEnumerable();
        
        /// <summary>
        /// True only when the launcher is installed and its previous launch task has completed, so
        /// a second launch cannot start while one is pending.
        /// </summary>
        public bool CanLaunchNiMax { get { return NiMaxLauncherUtilities.IsInstalled && NiMaxLauncherUtilities.LastLaunch.IsCompleted; } }
        public bool HasAdditionalConfiguration => !string.IsNullOrEmpty(_importFileContents?.NceFilePath);

        public Task LaunchNiMaxAsync(string itemToFocus)
        {
            return NiMaxLauncherUtilities.LaunchApplicationAsync(itemToFocus, 5000);
        }
        
        public bool CanShowAddHardwareDialog => _showAddHardwareDialogAction != null;
        
        /// <summary>
        /// Invokes the action without a null check; callers must test CanShowAddHardwareDialog
        /// first.
        /// </summary>
        public void ShowAddHardwareDialog() => _showAddHardwareDialogAction();

        public async Task<ImportConfigurationResult> InitializeAsync()
        {
            // A read failure of the kinds listed in IsFileReadException surfaces here as a
            // UserVisibleException, and the rest of initialization does not run.
            _importFileContents = await ReadImportFileAsync();
            // Subscribed before the importer is initialized, so a change reported during
            // initialization already queues a refresh of the discovered items.
            _importer.ExistingBagsInSystemChanged += HandleExistingBagsInSystemChanged;

            var packageInfoTask = PackageInfoCache.InitializeAsync(_packageManager);
            var importerTask = _importer.InitializeAsync();
            // The package cache and the importer have no dependency on each other, so both are
            // initialized at the same time.
            await Task.WhenAll(packageInfoTask, importerTask);

            // Built only after the file contents exist; validation and import read their property
            // bags from this cache.
            _importFileItems = new HierarchicalItemCache<PropertyBag, ImportItemModel>(_importFileContents.PropertyBags, b => new ImportItemModel(b));

            // Marks the discovered items as stale so the first validation round builds
            // _discoveredItems and the possible matches of every file item.
            return await UpdateDiscoveredItemsAsync();
        }

        /// <summary>
        /// Turns the listed file and parse errors into a UserVisibleException carrying the original
        /// message; other exception types propagate unchanged.
        /// </summary>
        private async Task<HardwareConfigurationFileContents> ReadImportFileAsync()
        {
            try
            {
                return await HardwareConfigurationFileContents.FromFileAsync(_importFilePath, _nonHardwareTypeNameLookup);
            }
            catch (Exception e) when (IsFileReadException(e))
            {
                throw new UserVisibleException(string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ImportFileUnreadableFormat, e.Message), e);
            }
        }

        private static bool IsFileReadException(Exception e) =>
            e is ArgumentException
            || e is FormatException
            || e is InvalidDataException
            || e is IOException
            || e is XmlException;

        /// <summary>
        /// The returned task is discarded; the refresh either joins a running validation or starts
        /// a new one.
        /// </summary>
        private void HandleExistingBagsInSystemChanged(object sender, EventArgs e)
        {
            // Fire-and-forget
            UpdateDiscoveredItemsAsync().IgnoreAwait(nameof(HandleExistingBagsInSystemChanged));
        }

        /// <summary>
        /// Setting the flag before ValidateCoreAsync means a validation that is already running
        /// rebuilds the discovered items in its next round.
        /// </summary>
        private Task<ImportConfigurationResult> UpdateDiscoveredItemsAsync()
        {
            _needsDiscoveredItemUpdate = true;

            return ValidateCoreAsync();
        }

        /// <summary>
        /// Validates the item import results.
        /// This also validates the import items against what exists in the local system.
        /// </summary>
        public Task<ImportConfigurationResult> ValidateAsync(IEnumerable<ItemImportOption> options)
        {
            // Needs InitializeAsync to have built _discoveredItems first.
            Log.AssertIsNotNull(3523938813u, _discoveredItems, "ImportController must be initialized before calling ValidateAsync.");
            // Copied into a list so later changes to the caller's sequence do not affect a
            // validation round that is already queued.
            _validateOptions = options.ToList();
            return ValidateCoreAsync();
        }

        /// <summary>
        /// Coalesces requests: with a task running, only the flag is set and the running task is
        /// returned; it will loop once more and pick up the new request. A new task starts only
        /// when none exists or the last one has completed.
        /// </summary>
        private Task<ImportConfigurationResult> ValidateCoreAsync()
        {
            _needsValidation = true;

            if (_validationTask == null || _validationTask.IsCompleted)
            {
                _validationTask = ValidateWhileNeededAsync();
            }

            return _validationTask;
        }

        /// <summary>
        /// Keep validating per any requests. Sometimes we don't know what's needed until after several rounds of validation.
        /// Validation requests must be serialized anyway because the system maintains a stateful connection to the hardware import API.
        /// </summary>
        private async Task<ImportConfigurationResult> ValidateWhileNeededAsync()
        {
            // Makes the method return an incomplete task to ValidateCoreAsync before any
            // validation work, so _validationTask is assigned before the loop reads the flags.
            await Task.Yield();
            ImportConfigurationResult finalResult = null;

            // Example: a hardware change arrives while round one awaits the importer; the flag is
            // set again, round two rebuilds the discovered items, and the loop ends only after a
            // round in which no new request came in.
            while (_needsValidation)
            {
                _needsValidation = false;

                // The discovered-item round runs before the option round within a round, so option
                // results are resolved against the freshly rebuilt discovered cache.
                if (_needsDiscoveredItemUpdate)
                {
                    _needsDiscoveredItemUpdate = false;

                    _discoveredItems = new HierarchicalItemCache<IReadOnlyPropertyBag, ItemModel>(
                        _importer.ExistingBagsInSystem, b => new ItemModel(b));

                    // Validates with no options so the importer reports its own matches, which
                    // also refreshes possible matches and default import modes.
                    finalResult = await ValidateAndUpdateSourceItemModelsAsync(true);
                }

                // Re-validates with the caller's options; this round updates only best matches,
                // leaving the possible matches from the discovered round in place.
                if (_validateOptions.Any())
                {
                    finalResult = await ValidateAndUpdateSourceItemModelsAsync(false);
                }
            }

            // Null when no round validated anything, for instance empty options with no discovered
            // refresh pending; then the validator states are left as they were and null is
            // returned.
            if (finalResult != null)
            {
                ItemValidator.UpdateStates(finalResult.ItemResults.ToList());
            }

            return finalResult;
        }

        /// <summary>
        /// Always validates every bag in the import file; the flag chooses between the importer's
        /// own matching (no options) and the caller's options.
        /// </summary>
        private async Task<ImportConfigurationResult> ValidateAndUpdateSourceItemModelsAsync(bool updatePossibleMatches)
        {
            var options = updatePossibleMatches ? Enumerable.Empty<ItemImportOption>() : _validateOptions;
            var result = await _importer.ValidateImportAsync(_importFileItems.PropertyBags, options);

            foreach (var itemResult in result.ItemResults)
            {
                UpdateSourceItemModel(itemResult, updatePossibleMatches);
            }

            return result;
        }

        /// <summary>
        /// Results whose source URI is not an item of the import file are ignored.
        /// </summary>
        private void UpdateSourceItemModel(ItemImportResult result, bool updatePossibleMatches)
        {
            if (!_importFileItems.UrisToModels.TryGetValue(result.SourceItemUri, out var sourceModel))
            {
                return;
            }

            if (updatePossibleMatches)
            {
                // Default modes are recalculated only in the discovered round, from the create-new
                // modes the importer offered for this item.
                sourceModel.DefaultImportMode = ImportItemModel.CalculateDefaultImportMode(result.PossibleCreateNewModes, sourceModel.PropertyBag);
            }

            var match = GetBestMatchFromResult(result);
            // In the option round an empty sequence is passed along with false, so the model keeps
            // the possible matches it already holds.
            var possibleMatches = updatePossibleMatches ? GetPossibleMatchesFromResult(result) : Enumerable.Empty<ItemModel>();

            sourceModel.UpdateMatches(match, possibleMatches, updatePossibleMatches);

            if (_canSimulatePropertyBagPredicate != null)
            {
                sourceModel.CanSimulate = _canSimulatePropertyBagPredicate(sourceModel.PropertyBag);
            }
        }

        /// <summary>
        /// Destination URIs with no discovered model are dropped rather than looked up and failing.
        /// </summary>
        private IEnumerable<ItemModel> GetPossibleMatchesFromResult(ItemImportResult result)
        {
            return result.PossibleDestinationUris
                .Where(_discoveredItems.UrisToModels.ContainsKey)
                .Select(x => _discoveredItems.UrisToModels[x]);
        }

        /// <summary>
        /// Returns null when the result has no destination or that destination is not among the
        /// discovered items.
        /// </summary>
        private ItemModel GetBestMatchFromResult(ItemImportResult result)
        {
            ItemModel discoveredItemModel = null;

            if (!string.IsNullOrEmpty(result.DestinationUri))
            {
                _discoveredItems.UrisToModels.TryGetValue(result.DestinationUri, out discoveredItemModel);
            }

            return discoveredItemModel;
        }

        /// <summary>
        /// Imports the validated list of items.
        /// </summary>
        /// <param name="importBehavior">Indicates whether hardware should be cleared before importing.</param>
        /// <param name="maxRetryAttempts">The maximum number of automatic retry attempts.</param>
        /// <param name="millisecondDelayPerAttempt">The number of milliseconds to delay per retry.</param>
        /// <param name="importNonHardwareItems">When true, imports non-hardware items. Otherwise, only imports hardware items.</param>
        public async Task<bool> ImportAsync(ImportMode importBehavior, int maxRetryAttempts, int millisecondDelayPerAttempt, bool importNonHardwareItems)
        {
            // Retries run with an empty option list, so each attempt lets the importer choose
            // matches and GetImportOptionFromValidationResult derives the options.
            var emptyImportOptions = Array.Empty<ItemImportOption>();

            // Only the first attempt can clear existing configuration, since Replace maps to true
            // here; retries always pass false so a partial import is not wiped again.
            var succeeded = await ImportAsync(importBehavior == ImportMode.Replace, emptyImportOptions, importNonHardwareItems, false);

            // Retry as many times as requested until an import succeeds.
            for (uint attempt = 0; attempt < maxRetryAttempts && !succeeded; attempt++)
            {
                // Resets the report before each retry so the log reflects the retried attempt.
                _logger.PrepareReportForRetry();
                await Task.Delay(millisecondDelayPerAttempt);
                succeeded = await ImportAsync(false, emptyImportOptions, importNonHardwareItems, false);
            }

            return succeeded;
        }

        /// <summary>
        /// Imports the validated list of hardware items.
        /// </summary>
        public Task<bool> ImportAsync(IReadOnlyList<ItemImportOption> importOptions, bool importNonHardwareItems)
        {
            // Imports only non-embedded bags, together with the caller options that refer to them.
            return ImportAsync(false, importOptions, importNonHardwareItems, false);
        }
        
        /// <summary>
        /// Imports the validated list of non-hardware items.
        /// </summary>
        public Task<bool> ImportEmbeddedItemsAsync(IReadOnlyList<ItemImportOption> importOptions)
        {
            _logger.WriteLine();
            // Selects only embedded bags and never runs the portable configuration step; the blank
            // line separates this report section from the previous one.
            return ImportAsync(false, importOptions, false, true);
        }

        public bool HasEmbeddedItems => _importFileItems.PropertyBags.Any(SystemApiHelpers.IsEmbeddedContent); 

        /// <summary>
        /// Fails as soon as the hardware step returns a negative code; the portable step runs only
        /// after a non-negative hardware result and only when requested.
        /// </summary>
        private async Task<bool> ImportAsync(bool clearAllConfiguration, IReadOnlyList<ItemImportOption> importOptions, bool importNonHardwareItems, bool importEmbeddedItems)
        {
            var (selectedImportOptions, selectedPropertyBags) = SelectMatchingImportOptionsAndPropertyBags(importOptions, importEmbeddedItems);
            
            if (await ImportHardwareConfigurationAsync(clearAllConfiguration, selectedImportOptions, selectedPropertyBags) < 0)
            {
                return false;
            }

            if (!importNonHardwareItems)
            {
                return true;
            }

            return await ImportPortableConfigurationAsync() >= 0;
        }

        /// <summary>
        /// Keeps bags whose embedded flag equals selectEmbeddedItems, plus the options whose source
        /// URI is that bag's URI, in bag order. Example: bags A (hardware) and B (embedded) with
        /// options for both and the flag false gives options [A] and bags [A].
        /// </summary>
        private (IReadOnlyList<ItemImportOption>, IReadOnlyList<PropertyBag>) SelectMatchingImportOptionsAndPropertyBags(IReadOnlyList<ItemImportOption> importOptions, bool selectEmbeddedItems)
        {
            var selectedImportOptions = new List<ItemImportOption>();
            var selectedPropertyBags = new List<PropertyBag>();
            
            for (int i = 0; i < _importFileItems.PropertyBags.Count; i++)
            {
                if (SystemApiHelpers.IsEmbeddedContent(_importFileItems.PropertyBags[i]) == selectEmbeddedItems)
                {
                    selectedImportOptions.AddRange(importOptions.Where(o => o.SourceItemUri == SystemApiHelpers.GetItemUri(_importFileItems.PropertyBags[i])));

                    selectedPropertyBags.Add(_importFileItems.PropertyBags[i]);
                }
            }

            return (selectedImportOptions, selectedPropertyBags);
        }

        /// <summary>
        /// Prepares the importer first, passing the clear flag, so validation and import run
        /// against the prepared state.
        /// </summary>
        private async Task<int> ImportHardwareConfigurationAsync(bool clearAllConfiguration, IReadOnlyList<ItemImportOption> importOptions, IReadOnlyList<PropertyBag> propertyBags)
        {
            await _importer.PrepareForImportAsync(clearAllConfiguration);

            var validationResult = await _importer.ValidateImportAsync(propertyBags, importOptions);

            if (validationResult.ReturnCode == ReturnCodeSuccess)
            {
                // Bag URIs must be unique, since ToDictionary throws on a duplicate key.
                var importBagsByUri = propertyBags.ToDictionary(SystemApiHelpers.GetItemUri);
                // With no caller options, one option per validated item is derived from the
                // importer's own matching.
                var itemImportOptions = importOptions.Any() ? importOptions : validationResult.ItemResults.Select(r => GetImportOptionFromValidationResult(r, importBagsByUri));
                validationResult = await _importer.PerformImportAsync(propertyBags, itemImportOptions);
            }
            else
            {
                // When validation does not return success nothing is imported, so per-item
                // successes are rewritten as no-action results to keep the report from saying they
                // were imported.
                validationResult = new ImportConfigurationResult(validationResult.ReturnCode, validationResult.RequiresRestart, validationResult.ItemResults.Select(ConvertSuccessToNoOperation));
            }

            LogImportResults(validationResult);
            // Negative means failure to ImportAsync; zero and positive codes both let the import
            // continue.
            return validationResult.ReturnCode;
        }

        /// <summary>
        /// A matched destination becomes a merge into it; without one, a create-new option is built
        /// from the offered modes and the source bag, which is null if the URI is not among the
        /// bags.
        /// </summary>
        private ItemImportOption GetImportOptionFromValidationResult(ItemImportResult firstPassMatchResult, IReadOnlyDictionary<string, PropertyBag> sourceBagsByUri)
        {
            var sourceUri = firstPassMatchResult.SourceItemUri;

            if (!string.IsNullOrEmpty(firstPassMatchResult.DestinationUri))
            {
                return new ItemImportOption(sourceUri, firstPassMatchResult.DestinationUri, ItemImportMode.MergeSettingToDestination);
            }

            sourceBagsByUri.TryGetValue(sourceUri, out var sourceBag);
            var defaultMode = ImportItemModel.CalculateDefaultImportMode(firstPassMatchResult.PossibleCreateNewModes, sourceBag);
            return new ItemImportOption(sourceUri, null, defaultMode);
        }

        /// <summary>
        /// Only results whose code equals success are rewritten; warnings and failures keep their
        /// codes, and every other field is copied over.
        /// </summary>
        private static ItemImportResult ConvertSuccessToNoOperation(ItemImportResult itemResult)
        {
            if (itemResult.ReturnCode != ReturnCodeSuccess)
            {
                return itemResult;
            }

            return new ItemImportResult(WarningCodeNoActionPerformed, itemResult.DetailedResults, itemResult.SourceItemUri, itemResult.DestinationUri, itemResult.PossibleDestinationUris, itemResult.PossibleCreateNewModes, itemResult.AttemptedImportMode);
        }

        private async Task<int> ImportPortableConfigurationAsync()
        {
            // A file with no portable configuration path skips this step and reports success.
            if (string.IsNullOrEmpty(_importFileContents.NceFilePath))
            {
                return ReturnCodeSuccess; // Positive return codes are OK, so just skip.
            }

            var importer = new PortableConfigurationImporter(_portableConfigurationRunner);
            var portableImportResult = await importer.PerformImportAsync(_importFileContents.NceFilePath);

            _logger.WriteLine();
            _logger.WriteLine(portableImportResult.DetailedResults);

            return portableImportResult.ReturnCode;
        }

        /// <summary>
        /// Writes a summary by the overall code (zero succeeded, positive no action, negative
        /// failed), then one entry per item.
        /// </summary>
        private void LogImportResults(ImportConfigurationResult result)
        {
            if (result.ReturnCode == ReturnCodeSuccess)
            {
                _logger.WriteLine(LocalizedStrings.ReportSummary_ImportSucceeded);
            }
            else if (result.ReturnCode > 0)
            {
                _logger.WriteLine(LocalizedStrings.ReportSummary_NoImportActionPerformed);
            }
            else
            {
                _logger.WriteLine(LocalizedStrings.ImportFailedReportSummary);

                // The raw status code is printed only when no item has a negative code, since
                // otherwise the item entries already show the cause.
                if (result.ItemResults.All(r => r.ReturnCode >= 0))
                {
                    _logger.WriteLine(LocalizedStrings.ReportLabel_StatusCode + result.ReturnCode);
                }
            }

            using (_logger.Indent())
            {
                // Both lookups are keyed by item URI and throw if two bags share one; destination
                // bags are read from the importer at logging time.
                var sourceBags = _importFileItems.PropertyBags.Cast<IReadOnlyPropertyBag>().ToDictionary(SystemApiHelpers.GetItemUri);
                var destinationBags = _importer.ExistingBagsInSystem.ToDictionary(SystemApiHelpers.GetItemUri);
                
                // Sorted by ascending code so negative results come first. Example: codes 1, -5
                // and 0 are logged in the order -5, 0, 1.
                foreach (var itemResult in result.ItemResults.OrderBy(r => r.ReturnCode))
                {
                    _logger.WriteLine();
                    LogItemResult(itemResult, sourceBags, destinationBags);
                }
            }
        }

        private void LogItemResult(ItemImportResult itemResult, IReadOnlyDictionary<string, IReadOnlyPropertyBag> sourceBags, IReadOnlyDictionary<string, IReadOnlyPropertyBag> destinationBags)
        {
            // Any negative code, including the two warning constants, gets the error label.
            var prefix = itemResult.ReturnCode < 0 ? LocalizedStrings.ReportLabel_Error : string.Empty;
            var itemType = GetItemTypeForResult(itemResult, sourceBags);
            var itemStatusMessage = GetItemStatusMessage(itemType, itemResult);
            _logger.WriteLine(prefix + itemStatusMessage);

            using (_logger.Indent())
            {
                // The source item is always logged; below it the report shows either the single
                // match or, when there is none, each possible match.
                LogItemNameWithLabelPrefix(LocalizedStrings.ReportLabel_Item, itemResult.SourceItemUri, sourceBags);

                if (!string.IsNullOrEmpty(itemResult.DestinationUri))
                {
                    LogItemNameWithLabelPrefix(LocalizedStrings.ReportLabel_Match, itemResult.DestinationUri, destinationBags);
                }
                else
                {
                    foreach (var possibleMatch in itemResult.PossibleDestinationUris)
                    {
                        LogItemNameWithLabelPrefix(LocalizedStrings.ReportLabel_PossibleMatch, possibleMatch, destinationBags);
                    }
                }

                if (!string.IsNullOrEmpty(itemResult.DetailedResults))
                {
                    _logger.WriteLine(LocalizedStrings.ReportLabel_Details + itemResult.DetailedResults);
                }

                // The attempted mode goes through LogInternal rather than WriteLine.
                _logger.LogInternal(LocalizedStrings.AttemptedModeReportLabel + itemResult.AttemptedImportMode);
            }
        }

        private string GetItemStatusMessage(ItemType itemType, ItemImportResult itemResult)
        {
            switch (itemResult.ReturnCode)
            {
                // An empty destination selects the ambiguous-destination text; when a destination
                // exists, the ambiguous-source text is used.
                case WarningCodeMultipleMatches:
                    return string.IsNullOrEmpty(itemResult.DestinationUri)
                        ? LocalizedStrings.ReportItemMessage_AmbiguousDestination
                        : LocalizedStrings.ReportItemMessage_AmbiguousSource;
                case WarningCodeNoMatch:
                    return LocalizedStrings.ReportItemMessage_MatchNotFound;
                case ReturnCodeSuccess:
                    return GetItemSuccessMessage(itemType, itemResult);
                case WarningCodeNoActionPerformed:
                    return SelectItemNoActionPerformedMessage(itemType);
                default:
                    // Any code not handled above is a failure; the text depends on whether the
                    // item was being simulated, followed by the resolved error text for the code.
                    var failureDescription = (itemResult.AttemptedImportMode == ItemImportMode.Simulate)
                        ? LocalizedStrings.ReportItemMessage_ItemSimulationFailed
                        : LocalizedStrings.ReportItemMessage_ItemImportFailed;

                    return failureDescription + LocalizedStrings.SentenceSeparator + SystemApiHelpers.ResolveErrorCodeToString(itemResult.ReturnCode);
            }
        }

        /// <summary>
        /// Create-new and simulate get type-specific texts, and a success with NoOperation mode
        /// reads as no action; any other mode, such as a merge, uses the generic success text.
        /// </summary>
        private string GetItemSuccessMessage(ItemType itemType, ItemImportResult itemResult)
        {
            switch (itemResult.AttemptedImportMode)
            {
                case ItemImportMode.CreateNewAtDestination:
                    return SelectItemAddedMessage(itemType);
                case ItemImportMode.Simulate:
                    return SelectItemSimulatedMessage(itemType);
                case ItemImportMode.NoOperation:
                    return SelectItemNoActionPerformedMessage(itemType);
                default:
                    return LocalizedStrings.ReportItemMessage_ImportSucceeded;
            }
        }

        private void LogItemNameWithLabelPrefix(
            string labelPrefix,
            string itemUri,
            IReadOnlyDictionary<string, IReadOnlyPropertyBag> bags)
        {
            // A URI missing from the dictionary falls back to searching the bags' driver entries.
            if (!bags.TryGetValue(itemUri, out IReadOnlyPropertyBag bag)) // Happens when importing embedded item.
            {
                bag = FindBagWithMatchingUri(itemUri, bags.Values.ToList());
            }

            // Falls back to the raw URI when no bag could be found.
            string formattedItemName = (bag == null) ? itemUri : SystemApiHelpers.FormatDeviceRepresentation(bag);
            _logger.WriteLine(labelPrefix + formattedItemName);
        }

        /// <summary>
        /// Tries to find a bag matching a URI by resource ID. This is a workaround for not having
        /// a match result with embedded bags.
        /// </summary>
        private IReadOnlyPropertyBag FindBagWithMatchingUri(string itemUri, IReadOnlyList<IReadOnlyPropertyBag> bags)
        {
            // The URI's expert and item pairs are tried in order, and for each pair every bag is
            // scanned, so an earlier pair takes priority over bag order; the first hit is
            // returned.
            foreach (var expertItemPair in SystemApiHelpers.SplitItemUriIntoExpertItemPairs(itemUri))
            {
                string expertName = expertItemPair.Key;
                string itemName = expertItemPair.Value;

                foreach (var bag in bags)
                {
                    // A bag with no driver count property reads as zero and is skipped. Example: a
                    // count of 2 checks the name tags at offsets 0 and 1 from DriverProgName0 and
                    // DriverItemName0.
                    var driverCount = (int)bag.GetPropertyOrDefault(AttributeTag.NumberOfDrivers, 0);
                    for (int i = 0; i < driverCount; i++)
                    {
                        // Both the driver name and the item name must match the pair.
                        if (bag[AttributeTag.DriverProgName0 + i] == expertName && bag[AttributeTag.DriverItemName0 + i] == itemName)
                        {
                            return bag;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Enumerates different import item types. These have different log messages.
        /// </summary>
        private enum ItemType
        {
            Chassis,
            Module,
            Device,
            Accessory
        }

        /// <summary>
        /// This selector and the next two map ItemType to type-specific texts, and Device and any
        /// other value share the default text.
        /// </summary>
        private string SelectItemAddedMessage(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Chassis:
                    return LocalizedStrings.ReportItemMessage_AddedChassis;
                case ItemType.Module:
                    return LocalizedStrings.ReportItemMessage_AddedModule;
                case ItemType.Accessory:
                    return LocalizedStrings.ReportItemMessage_AddedAccessory;
                default:
                    return LocalizedStrings.ReportItemMessage_AddedDevice;
            }
        }

        private string SelectItemSimulatedMessage(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Chassis:
                    return LocalizedStrings.ReportItemMessage_AddedSimulatedChassis;
                case ItemType.Module:
                    return LocalizedStrings.ReportItemMessage_AddedSimulatedModule;
                case ItemType.Accessory:
                    return LocalizedStrings.ReportItemMessage_AddedSimulatedAccessory;
                default:
                    return LocalizedStrings.ReportItemMessage_AddedSimulatedDevice;
            }
        }

        private string SelectItemNoActionPerformedMessage(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Chassis:
                    return LocalizedStrings.ReportItemMessage_NoChassisActionPerformed;
                case ItemType.Module:
                    return LocalizedStrings.ReportItemMessage_NoModuleActionPerformed;
                case ItemType.Accessory:
                    return LocalizedStrings.ReportItemMessage_NoAccessoryActionPerformed;
                default:
                    return LocalizedStrings.ReportItemMessage_NoDeviceActionPerformed;
            }
        }

        /// <summary>
        /// Deduces the type of a given <paramref name="itemResult"/> based on its matching source bag.
        /// </summary>
        private ItemType GetItemTypeForResult(ItemImportResult itemResult, IReadOnlyDictionary<string, IReadOnlyPropertyBag> sourceBags)
        {
            // Results whose source is not among the file's bags are reported as devices.
            if (!sourceBags.TryGetValue(itemResult.SourceItemUri, out var sourceBag))
            {
                return ItemType.Device;
            }

            // The chassis flag is checked before the bus type, so a chassis is never classified by
            // its bus.
            if ((bool)sourceBag.GetPropertyOrDefault(AttributeTag.ItemIsChassis, false))
            {
                return ItemType.Chassis;
            }

            var ioBusType = SystemApiHelpers.GetConnectsToBusType(sourceBag);

            // The listed bus types count as modules and USB as an accessory; every other bus type
            // is reported as a device.
            switch (ioBusType)
            {
                case AttrBusType.Cat1:
                case AttrBusType.Iso2:
                case AttrBusType.Dnet3:
                case AttrBusType.Fnet3:
                case AttrBusType.RIODnet3:
                case AttrBusType.Dnet6:
                case AttrBusType.Fnet6:
                case AttrBusType.HSDSA:
                    return ItemType.Module;
                case AttrBusType.USB:
                    return ItemType.Accessory;
                default:
                    return ItemType.Device;
            }
        }
    }
}
