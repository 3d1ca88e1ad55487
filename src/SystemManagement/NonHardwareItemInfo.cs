using System;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Represents the information to show for a non-hardware item, but that will be configured by the import hardware.
    /// </summary>
    public class NonHardwareItemInfo
    {
        /// <summary>
        /// Optional lookup from ItemType to a display name. When it is null, ItemTypeDisplayName is
        /// empty. Otherwise the lookup runs again on every read of that property, because its
        /// result is not stored.
        /// </summary>
        private readonly Func<Guid, string>? _typeNameLookup;

        /// <summary>
        /// Initializes a new instance of the <see cref="NonHardwareItemInfo"/> class.
        /// </summary>
        public NonHardwareItemInfo(Guid itemType, string? name, Func<Guid, string>? typeNameLookup)
        {
            ItemType = itemType;
            Name = name;
            _typeNameLookup = typeNameLookup;
        }

        /// <summary>
        /// The name of the item to import
        /// </summary>
        public string? Name { get; }

        /// <summary>
        /// The item type guid
        /// </summary>
        public Guid ItemType { get; }

        /// <summary>
        /// The display name associated with the type
        /// </summary>
        public string ItemTypeDisplayName => _typeNameLookup is null ? string.Empty : _typeNameLookup(ItemType);
    }
}
