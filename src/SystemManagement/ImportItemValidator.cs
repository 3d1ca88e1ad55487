using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Validates the current mappings of source items to configuration items.
    /// </summary>
    public class ImportItemValidator
    {
        /// <summary>
        /// Null until InitializeItems runs; after that it holds a fixed snapshot of the mappings
        /// that is never replaced.
        /// </summary>
        private IReadOnlyList<IImportItemMapping>? _importItems;
        /// <summary>
        /// Holds one entry per mapping in _importItems, rewritten by every UpdateStates call.
        /// </summary>
        private readonly Dictionary<IImportItemMapping, ImportItemValidity> _states = new Dictionary<IImportItemMapping, ImportItemValidity>();

        /// <summary>
        /// May be called only once. A second call throws even if the first got an empty list.
        /// Validity is computed right away from importResults.
        /// </summary>
        internal void InitializeItems(IEnumerable<IImportItemMapping> importItems, IReadOnlyCollection<ItemImportResult> importResults)
        {
            if (_importItems is not null)
            {
                throw new InvalidOperationException("InitializeItems can only be called once.");
            }

            _importItems = importItems.ToList();

            UpdateStates(importResults);
        }

        /// <summary>
        /// Updates the collection of staged items and refreshes the validation results.
        /// </summary>
        /// <param name="importResults">
        /// Import results that are cached from a previous call to ImportItems
        /// </param>
        public void UpdateStates(IReadOnlyCollection<ItemImportResult> importResults)
        {
            // Before InitializeItems this does nothing and raises no event.
            if (_importItems is null)
            {
                return;
            }

            // Taken once before the loop so every item is checked for duplicates against the same
            // set of destinations.
            var currentSelections = _importItems.Select(i => i.Destination).ToList();
            foreach (var importItem in _importItems)
            {
                var itemUri = importItem.Source.PropertyBag.GetItemUri();
                // Only the first result with this URI is used. With no result, the item can't
                // reach FailedValidation.
                var itemResult = importResults.FirstOrDefault(x => x.SourceItemUri == itemUri);
                var validity = CalculateItemState(importItem, currentSelections, itemResult);
                _states[importItem] = validity;
                importItem.SetValidity(validity, GetFailedValidationMessage(validity, itemResult));
            }

            this.WarningStatesUpdated?.Invoke(this, EventArgs.Empty);
        }

        private string? GetFailedValidationMessage(ImportItemValidity validity, ItemImportResult? itemResult)
        {
            if (validity != ImportItemValidity.FailedValidation)
            {
                return null;
            }

            // itemResult is not null here, because FailedValidation is only returned when a result
            // exists.
            if (!string.IsNullOrEmpty(itemResult.DetailedResults))
            {
                // We give the more detailed results preference over the error code it returned
                return itemResult.DetailedResults;
            }
            else
            {
                return SystemApiHelpers.ResolveErrorCodeToString(itemResult.ReturnCode);
            }
        }

        /// <summary>
        /// The order of checks sets precedence. For example, a destination that is both duplicated
        /// and missing a driver reports DuplicateMapping.
        /// </summary>
        private ImportItemValidity CalculateItemState(IImportItemMapping item, IEnumerable<ItemModel?> currentSelections, ItemImportResult? itemResult)
        {
            var selection = item.Destination;
            if (selection is null)
            {
                return ImportItemValidity.NoMapping;
            }

            // Omit and Simulate are handled before the duplicate count, so any number of items can
            // share them.
            if (selection == ItemModel.Omit)
            {
                return ImportItemValidity.ValidOmitted;
            }

            if (selection == ItemModel.Simulate)
            {
                return ImportItemValidity.ValidSimulated;
            }

            // The count includes this item, so two items with the same destination both get
            // DuplicateMapping.
            if (currentSelections.Count(v => v == selection) > 1)
            {
                return ImportItemValidity.DuplicateMapping;
            }

            if (selection.IsMissingDriver)
            {
                return ImportItemValidity.MissingDriver;
            }

            // Only a negative return code counts as a failure; zero and positive codes pass.
            if (itemResult is not null && itemResult.ReturnCode < 0)
            {
                return ImportItemValidity.FailedValidation;
            }

            return ImportItemValidity.ValidMapping;
        }

        /// <summary>
        /// Gets the calculated import item validity state for the given import item.
        /// </summary>
        /// <param name="item">
        /// The import item to get the state for.
        /// </param>
        /// <returns>
        /// The validity state calculated by the last call to <see cref="UpdateStates(IReadOnlyCollection{ItemImportResult})"/>.
        /// </returns>
        public ImportItemValidity GetImportItemValidity(IImportItemMapping item)
        {
            // Throws KeyNotFoundException for a mapping that wasn't passed to InitializeItems.
            return _states[item];
        }

        /// <summary>
        /// Counts the number of items that are currently staged to trigger a warning.
        /// </summary>
        public int WarningCount => _states.Values.Count(v => v.IsWarning());

        /// <summary>
        /// Counts the number of items that will be mapped normally.
        /// </summary>
        public int ValidMappingCount => _states.Values.Count(v => v is ImportItemValidity.ValidMapping or ImportItemValidity.ValidSimulated);

        /// <summary>
        /// Raised when the states for the items have been updated.
        /// </summary>
        public event EventHandler? WarningStatesUpdated;
    }

    /// <summary>
    /// Provides extension methods for the <see cref="ImportItemValidity"/> enum.
    /// </summary>
    public static class ImportItemValidityExtensions
    {
        /// <summary>
        /// Indicates whether the import item validity is a warning.
        /// </summary>
        /// <param name="validity">
        /// The import item validity.
        /// </param>
        public static bool IsWarning(this ImportItemValidity validity)
        {
            // Every value except the three valid ones counts as a warning, including NoMapping.
            return validity is not ImportItemValidity.ValidMapping and
                 not ImportItemValidity.ValidOmitted and
                 not ImportItemValidity.ValidSimulated;
        }
    }
}
