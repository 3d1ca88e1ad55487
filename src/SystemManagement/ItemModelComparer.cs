/*
 * Orders item models for display: an item that is, or directly contains, a CPU-application item
 * comes first, then lower slot numbers, then model names compared with NaturalSort ignoring case.
 */
using NationalInstruments.Core;
using NationalInstruments.SystemApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    internal static class ItemModelComparer
    {
        public static IComparer<ItemModel> Instance { get; } = Comparer<ItemModel>.Create(CompareItemModels);

        private static int CompareItemModels(ItemModel x, ItemModel y)
        {
            if (x == y)
            {
                return 0;
            }

            // Only the item's own service list and its direct children are checked, not deeper
            // descendants.
            if (ItemOrChildIsLocalSystem(x))
            {
                return -1; // Local System always sorts first
            }

            if (ItemOrChildIsLocalSystem(y))
            {
                return 1; // Local System always sorts first
            }

            var xSlot = x.SlotNumber;
            var ySlot = y.SlotNumber;

            if (xSlot != ySlot)
            {
                // Slot order wins over names; e.g. slot 2 against slot 5 gives -3, and an unknown
                // slot of -1 sorts ahead of every installed slot.
                return xSlot - ySlot; // Leave on top, no matter the label or device alias
            }

            return NaturalSort.Compare(x.ModelName, y.ModelName, StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool ItemOrChildIsLocalSystem(ItemModel itemModel)
        {
            if (itemModel.PropertyBag.HasService(ServiceType.CpuApplication))
            {
                return true;
            }

            return itemModel.Children.Any(x => x.PropertyBag.HasService(ServiceType.CpuApplication));
        }
    }
}
