using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using NationalInstruments.Core;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    /// <summary>
    /// The view model of an item of the import file and of the choice of where it goes in this system.
    /// </summary>
    public class ImportItemViewModel : ViewModelBase, IImportItemMapping
    {
        private readonly IImportController _importController;
        private ImportItemChoice _selectedOption;

        internal ImportItemViewModel(ImportItemModel source, IImportController importController)
        {
            Source = source;
            _importController = importController;
            // Children are built and sorted before this item's own options and selection, so the
            // whole subtree is ready before this item subscribes to its source's events.
            Children = source.Children
                .Cast<ImportItemModel>()
                .OrderBy(x => x, ItemModelComparer.Instance)
                .Select(x => new ImportItemViewModel(x, importController))
                .ToList();
            // Options must exist before SelectBestMatch, which looks the best match up among them.
            Options = CreateOptions();
            SelectBestMatch();

            // The handlers are attached after the first selection, so none of them runs during
            // construction. They are never detached, so the source keeps this view model reachable
            // for as long as the source itself is.
            source.PossibleMatchesChanged += HandlePossibleMatchesChanged;
            source.BestMatchChanged += HandleBestMatchChanged;
        }

        /// <summary>
        /// Gets the choice of simulating the item.
        /// </summary>
        internal static ImportItemChoice SimulateOption { get; } = new ImportItemChoice(LocalizedStrings.ImportItemChoice_Simulate);

        /// <summary>
        /// Gets the choice of not importing the item.
        /// </summary>
        internal static ImportItemChoice DoNotImportOption { get; } = new ImportItemChoice(LocalizedStrings.ImportItemChoice_DoNotImport);

        /// <summary>
        /// Occurs when the user changes the selected option.
        /// </summary>
        public event EventHandler UserChangedSelectedOption;

        public ImportItemModel Source { get; }

        /// <summary>
        /// Gets the view models of the item's children, sorted.
        /// </summary>
        public IEnumerable<ImportItemViewModel> Children { get; }

        /// <summary>
        /// Gets the choices of where the item goes: each possible match, simulation when it can be simulated, and not importing it.
        /// </summary>
        internal IReadOnlyList<ImportItemChoice> Options { get; private set; }

        /// <summary>
        /// Gets or sets the selected choice; the user sets it.
        /// </summary>
        internal ImportItemChoice SelectedOption
        {
            get => _selectedOption;
            set
            {
                // Only a real change raises UserChangedSelectedOption. SelectBestMatch goes
                // through SetSelectedOption directly, so a selection made in code is never
                // reported as the user's.
                if (SetSelectedOption(value))
                {
                    UserChangedSelectedOption?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <inheritdoc />
        public ItemModel? Destination =>
            SelectedOption == SimulateOption ? ItemModel.Simulate
            : SelectedOption == DoNotImportOption ? ItemModel.Omit
            : SelectedOption?.Value as ItemModel;

        /// <summary>
        /// Gets whether the user can choose where the item goes; embedded content follows its parent.
        /// </summary>
        public bool CanSelectOption => !Source.IsEmbeddedContent;

        public ImportItemValidity Validity { get; private set; }

        public string? ValidityMessage { get; private set; }

        public ImageSource? Image => VectorImageUtilities.SelectImageForPropertyBag(_importController.ImageCache, Source.PropertyBag);

        /// <inheritdoc />
        public void SetValidity(ImportItemValidity validity, string? message)
        {
            Validity = validity;
            ValidityMessage = message;
            NotifyPropertyChanged(nameof(Validity));
            NotifyPropertyChanged(nameof(ValidityMessage));
        }

        /// <summary>
        /// Selects the best match, else simulation when that is the item's default and it can be simulated, else nothing.
        /// </summary>
        internal void SelectBestMatch()
        {
            var bestMatch = Source.BestMatch;
            if (bestMatch is not null)
            {
                // If the best match has no choice in Options, FirstOrDefault gives null and the
                // selection is cleared.
                SetSelectedOption(Options.FirstOrDefault(o => o.Value == bestMatch));
            }
            else
            {
                // With no match, an item whose default is to create a simulated item starts on
                // Simulate, but only if it can be simulated. Otherwise it starts with nothing
                // selected.
                SetSelectedOption(Source.DefaultImportMode == ItemImportMode.CreateNewSimulated && Source.CanSimulate ? SimulateOption : null);
            }
        }

        /// <summary>
        /// Generates the import option of the selected choice.
        /// </summary>
        internal ItemImportOption GenerateImportOption()
        {
            var sourceUri = Source.PropertyBag.GetItemUri();
            var destination = Destination;
            // The two shared choices map to the ItemModel.Simulate and ItemModel.Omit markers in
            // Destination; they are turned back into import modes here.
            if (destination == ItemModel.Simulate)
            {
                return new ItemImportOption(sourceUri, null, ItemImportMode.CreateNewSimulated);
            }

            if (destination == ItemModel.Omit)
            {
                return new ItemImportOption(sourceUri, null, ItemImportMode.NoOperation);
            }

            // With nothing selected, the item falls back to its own default import mode. A chosen
            // match merges settings into that match's URI.
            return destination is null
                ? new ItemImportOption(sourceUri, null, Source.DefaultImportMode)
                : new ItemImportOption(sourceUri, destination.PropertyBag.GetItemUri(), ItemImportMode.MergeSettingToDestination);
        }

        private bool SetSelectedOption(ImportItemChoice option)
        {
            // SetProperty returns false for an equal value, so Destination is only re-announced
            // when the selection really changes.
            if (!SetProperty(ref _selectedOption, option, nameof(SelectedOption)))
            {
                return false;
            }

            NotifyPropertyChanged(nameof(Destination));
            return true;
        }

        private IReadOnlyList<ImportItemChoice> CreateOptions()
        {
            // Choices are ordered: possible matches in the source's order, then Simulate when
            // allowed, and DoNotImport always last.
            var options = Source.PossibleMatches.Select(CreateMatchChoice).ToList();

            if (Source.CanSimulate)
            {
                options.Add(SimulateOption);
            }

            options.Add(DoNotImportOption);
            return options;
        }

        private static ImportItemChoice CreateMatchChoice(ItemModel match)
        {
            var label = SystemApiHelpers.FormatDeviceRepresentation(match.PropertyBag);
            return new ImportItemChoice(match, label, label);
        }

        private void HandlePossibleMatchesChanged(object sender, EventArgs e)
        {
            // The list is rebuilt, so a selected match choice now points into the old list. The
            // call below re-selects it from the new one. Simulate and DoNotImport are shared
            // instances and keep their selection.
            Options = CreateOptions();
            NotifyPropertyChanged(nameof(Options));
            HandleBestMatchChanged(sender, e);
        }

        private void HandleBestMatchChanged(object sender, EventArgs e)
        {
            // A choice of simulating or of not importing the item stands until a match is found.
            if (Source.BestMatch is not null || SelectedOption?.Value is ItemModel)
            {
                SelectBestMatch();
            }
        }
    }
}
