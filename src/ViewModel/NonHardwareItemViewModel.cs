using NationalInstruments.ImportHardwareConfiguration.SystemManagement;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    /// <summary>
    /// The view model of a non-hardware item of the import file.
    /// </summary>
    public class NonHardwareItemViewModel
    {
        /// <summary>
        /// Name and type are read from the item on each get, not copied.
        /// </summary>
        private readonly NonHardwareItemInfo _item;

        public NonHardwareItemViewModel(NonHardwareItemInfo item)
        {
            _item = item;
        }

        public string Name => _item.Name;

        public string ItemTypeDisplayName => _item.ItemTypeDisplayName;
    }
}
