using NationalInstruments.Core;
using NationalInstruments.SystemApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// A ItemModel that can possibly be imported into the system.
    /// </summary>
    public class ImportItemModel : ItemModel
    {
        /// <summary>
        /// Tag under which the file's label is stored; Label reads it and falls back to an empty
        /// string when it is absent.
        /// </summary>
        internal static readonly AttributeTag ItemLabel = new AttributeTag(
            0x0D025000,
            PropertyType.External);

        internal ImportItemModel(IReadOnlyPropertyBag bag) : base(bag)
        {
        }

        /// <summary>
        /// The possible matches in the system that the source item could be mapped to.
        /// </summary>
        public IReadOnlyList<ItemModel> PossibleMatches { get; private set; } = Array.Empty<ItemModel>();

        /// <summary>
        /// The best match for the item.
        /// </summary>
        public ItemModel? BestMatch { get; private set; }

        /// <summary>
        /// The import mode that is to be used if the user doesn't perform any interaction.
        /// </summary>
        public ItemImportMode DefaultImportMode { get; internal set; } = ItemImportMode.UseExisting;

        /// <summary>
        /// The label from the property bag.  This is what shows up in the file, not the actual name or model.
        /// </summary>
        public string Label => (string)PropertyBag.GetPropertyOrDefault(ItemLabel, string.Empty);

        /// <summary>
        /// True if this model represents the embedded content for another item.
        /// </summary>
        public bool IsEmbeddedContent => PropertyBag.IsEmbeddedContent();

        /// <summary>
        /// Specifies whether or not the source item for this model can
        /// support simulation.
        /// </summary>
        public bool CanSimulate { get; set; }

        /// <summary>
        /// Raised when the possible matches for this item have changed.
        /// </summary>
        public event EventHandler<EventArgs>? PossibleMatchesChanged;

        /// <summary>
        /// Raised when the best match for this item has changed.
        /// </summary>
        public event EventHandler<EventArgs>? BestMatchChanged;

        /// <summary>
        /// This method updates the internal state of the ImportItemModel with regard to what possible items and its best match currently are.
        /// It raises the <see cref="BestMatchChanged"/> and <see cref="PossibleMatchesChanged"/> events when these properties have changed.
        /// </summary>
        /// <param name="bestMatch">
        /// The <see cref="ItemModel"/> from an internal set of possible matches that should be set as the BestMatch.
        /// It will override any previous best match if there was one.
        /// If the best match is already from the set of possible matches it needs to be one of the members of that set.
        /// </param>
        /// <param name="possibleMatches">
        /// An <see cref="IEnumerable{ItemModel}"/> of member of the internal set of possible matches.
        /// This will override any previously known possible matches.
        /// If the current possible matches are the same as these new possible matches no change will occur and there will be no associated event raised.
        /// </param>
        /// <param name="updatePossibleMatches">
        /// Indicates whether or not the possible matches should be updated.
        /// When working in single mode, this is set to false as not to overwrite the state set by the bulk import session after an individual item from that operation was reimported.
        /// </param>
        internal void UpdateMatches(ItemModel? bestMatch, IEnumerable<ItemModel> possibleMatches, bool updatePossibleMatches)
        {
            // Embedded content keeps its earlier matches and raises no events, whatever arguments
            // are passed.
            if (IsEmbeddedContent)
            {
                // Embedded content doesn't know enough to be smart about what this device is matching to.
                return;
            }

            // When updatePossibleMatches is false, the short circuit skips SequenceEqual and
            // possibleMatches is never enumerated. Otherwise it is enumerated up to twice
            // (compare, then copy), so it must yield the same items each time.
            var possibleMatchesChanged = updatePossibleMatches && !PossibleMatches.SequenceEqual(possibleMatches);
            if (possibleMatchesChanged)
            {
                // Copied so later changes to the caller's sequence don't alter PossibleMatches.
                this.PossibleMatches = possibleMatches.ToList();
            }

            // Checked against the list after any update. When updatePossibleMatches is false this
            // is the earlier list, so bestMatch must come from that list.
            Log.Assert(2645783875, bestMatch is null || this.PossibleMatches.Contains(bestMatch), "The best match should be one of the possible matches.");

            var bestMatchChanged = bestMatch != this.BestMatch;
            if (bestMatchChanged)
            {
                this.BestMatch = bestMatch;
            }

            // Events fire only after both properties are assigned, so a handler for either event
            // sees the new PossibleMatches and BestMatch together. PossibleMatchesChanged is
            // raised first.
            if (possibleMatchesChanged)
            {
                this.PossibleMatchesChanged?.Invoke(this, EventArgs.Empty);
            }

            if (bestMatchChanged)
            {
                this.BestMatchChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns a create mode only when knownCreateModes is exactly UseExisting and bag is not
        /// null. Every other case, including a null bag, gives UseExisting.
        /// </summary>
        internal static ItemImportMode CalculateDefaultImportMode(CreateNewItemModes knownCreateModes, IReadOnlyPropertyBag bag)
        {
            if (knownCreateModes == CreateNewItemModes.UseExisting && bag is not null)
            {
                // The simulated flag is checked first, so a simulated item on a virtual bus
                // becomes CreateNewSimulated. A missing flag counts as false.
                if ((bool)bag.GetPropertyOrDefault(AttributeTag.SimulatedVirtual, false))
                {
                    return ItemImportMode.CreateNewSimulated;
                }
                else if (bag.GetConnectsToBusType() == AttrBusType.VirtualBrand)
                {
                    return ItemImportMode.CreateNewDevice;
                }
            }

            return ItemImportMode.UseExisting;
        }
    }
}
