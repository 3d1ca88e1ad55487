using NationalInstruments.Core;
using NationalInstruments.SystemApi;
using System.Collections.Generic;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Defines an item within Hardware Configuration.
    /// </summary>
    public class ItemModel
    {
        /// <summary>
        /// Only SetChildren and AddChild change this list, and both also set each child's Parent,
        /// so the two links stay in step.
        /// </summary>
        private readonly IList<ItemModel> _children = new List<ItemModel>();

        /// <summary>
        /// Internal, so items are created only inside this assembly. The bag reference is stored as
        /// given.
        /// </summary>
        internal ItemModel(IReadOnlyPropertyBag bag)
        {
            PropertyBag = bag;
        }

        /// <summary>
        /// Special item that can appear as a TargetModel but indicates that the source item will not be mapped to any item at configuration.
        /// </summary>
        public static ItemModel Omit { get; } = new ItemModel(new PropertyBag());

        /// <summary>
        /// Special item that can appear as a TargetModel but indicates that the source item will be mapped to a newly simulated device at configuration.
        /// </summary>
        public static ItemModel Simulate { get; } = new ItemModel(new PropertyBag());

        /// <summary>
        /// The parent item.
        /// </summary>
        public ItemModel? Parent { get; private set; }

        /// <summary>
        /// The collection of child items.
        /// </summary>
        public IEnumerable<ItemModel> Children
        {
            // Returns the live list typed as IEnumerable, so a caller that holds it sees later
            // changes made by SetChildren or AddChild.
            get { return _children; }
        }

        /// <summary>
        /// The property bag of aliases describing the item in all represented formats.
        /// </summary>
        public IReadOnlyPropertyBag PropertyBag { get; }

        /// <summary>
        /// The model name of the item. This is unique amongst its hierarchy siblings.
        /// </summary>
        public string ModelName => SystemApiHelpers.GetPrimaryIdentifier(PropertyBag);

        /// <summary>
        /// The device (alias) name of the item. It is possible for more than one item to have the same alias.
        /// </summary>
        public string DeviceName => (string)PropertyBag.GetPropertyOrDefault(AttributeTag.DriverUserAlias0, string.Empty);

        /// <summary>
        /// The slot number for this item, or -1 if the device isn't installed in a slot
        /// </summary>
        public int SlotNumber => (int)PropertyBag.GetPropertyOrDefault(AttributeTag.SlotNumber, SystemApiHelpers.UnknownSlot);

        /// <summary>
        /// True if the user does not have the correct driver necessary to configure the item.
        /// </summary>
        public bool IsMissingDriver => (int)PropertyBag.GetPropertyOrDefault(AttributeTag.HasDriver, -1) == 0;

        /// <summary>
        /// Replaces the whole child list, then points each new child's Parent at this item. A null
        /// argument throws before the list is cleared, so the existing children stay.
        /// </summary>
        internal void SetChildren(IEnumerable<ItemModel> children)
        {
            Verifier.VerifyArgumentIsNotNull(children, nameof(children));
            _children.Clear();
            _children.AddRange(children);
            foreach (var child in children)
            {
                child.Parent = this;
            }
        }

        /// <summary>
        /// Does not check for duplicates, so adding the same child twice lists it twice. A null
        /// child throws before anything is added.
        /// </summary>
        internal void AddChild(ItemModel child)
        {
            Verifier.VerifyArgumentIsNotNull(child, nameof(child));
            _children.Add(child);
            child.Parent = this;
        }
    }
}
