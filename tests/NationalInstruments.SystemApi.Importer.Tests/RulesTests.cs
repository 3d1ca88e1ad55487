/*
 * Checks the importer's rules on sample property bags built with the TestHost helpers: splitting
 * item URIs, naming devices, picking a primary identifier, building the hierarchy and ordering
 * items. Every test builds its input from the TestHost XML helpers, then asserts on what one
 * SystemApiHelpers method, the HierarchicalItemCache or ItemModelComparer returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using Xunit;
using static NationalInstruments.SystemApi.Importer.Tests.TestHost;

namespace NationalInstruments.SystemApi.Importer.Tests
{
    /// <summary>
    /// The rules the import rests on: item URIs, how items are named, their hierarchy and their order.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Builds the Item element with its URI, model name and any extra properties, then reads it
        /// back as a PropertyBag.
        /// </summary>
        private static PropertyBag Bag(string uri, string model, params System.Xml.Linq.XElement[] more) =>
            PropertyBag.FromXElement(Item(uri, model, more: more));

        [Fact]
        public void ItemUri_SplitsIntoExpertItemPairs()
        {
            // The expert list and the item list after the host are paired by position, so
            // "nidaqmx,nivisa/Dev1,ASRL1" gives nidaqmx→Dev1 and nivisa→ASRL1.
            Assert.Equal(
                new[] { KeyValuePair.Create("nidaqmx", "Dev1"), KeyValuePair.Create("nivisa", "ASRL1") },
                SystemApiHelpers.SplitItemUriIntoExpertItemPairs("ni://host/nidaqmx,nivisa/Dev1,ASRL1"));
            // A URI with no expert/item path after the host is rejected.
            Assert.Throws<ArgumentException>(() => SystemApiHelpers.SplitItemUriIntoExpertItemPairs("ni://host"));
            // Two experts but only one item name cannot be paired, so this also throws.
            Assert.Throws<ArgumentException>(() => SystemApiHelpers.SplitItemUriIntoExpertItemPairs("ni://host/nidaqmx,nivisa/Dev1"));
        }

        /// <summary>
        /// The expected strings trace the format: a bus value of 1 yields "Slot", 8 yields
        /// "Connector", and with no model the alias alone is used, or "Unnamed device" when both
        /// are missing.
        /// </summary>
        [Theory]
        [InlineData("NI PXIe-4139", "SMU1", "01A", 2, 1, "Slot 2: NI PXIe-4139 (SMU1). Serial number: 01A")]
        [InlineData("NI 9205", null, null, 3, 8, "Connector 3: NI 9205")]
        [InlineData(null, "Dev1", null, -1, 0, "Dev1")]
        [InlineData(null, null, null, -1, 0, "Unnamed device")]
        public void DeviceRepresentation_NamesSlotOrConnectorModelAliasAndSerialNumber(string? model, string? alias, string? serialNumber, int slot, int bus, string expected)
        {
            // Null arguments become null content, which XElement skips, so the missing properties
            // are truly absent from the bag.
            var bag = PropertyBag.FromXElement(new System.Xml.Linq.XElement(
                "Item",
                model is null ? null : Property("ModelName", model),
                alias is null ? null : Property("DriverUserAlias0", alias),
                serialNumber is null ? null : Property("SerialNumber", serialNumber),
                Property("SlotNumber", slot),
                Property("ConnectsToBusType", bus)));

            Assert.Equal(expected, SystemApiHelpers.FormatDeviceRepresentation(bag));
        }

        [Fact]
        public void PrimaryIdentifier_FallsBackToTheDriverItemNameUnlessItIsAGuid()
        {
            // With an empty model name, the primary identifier comes from DriverItemName0.
            Assert.Equal("ASRL1::INSTR", SystemApiHelpers.GetPrimaryIdentifier(Bag("ni://h/v/1", string.Empty, Property("DriverItemName0", "ASRL1::INSTR"))));
            // A GUID-shaped driver item name is not shown, so the result is empty.
            Assert.Equal(string.Empty, SystemApiHelpers.GetPrimaryIdentifier(Bag("ni://h/v/1", string.Empty, Property("DriverItemName0", Guid.NewGuid().ToString()))));
        }

        [Fact]
        public void Hierarchy_PutsChildrenUnderTheLinkTheirParentProvides_AndEmbeddedContentUnderItsParent()
        {
            // Item 2 joins item 1 because their bus type and link name match. Item 3 names item
            // 2's URI in its tag and sits under it. Item 4 names link PXI2, which no item
            // provides, so it stays top level. Items 5 and 6 are expected to be dropped entirely.
            var bags = new[]
            {
                Bag("ni://h/nipxi/1", "NI PXIe-1082", Property("ProvidesBusType", 1), Property("ProvidesLinkName", "PXI1")),
                Bag("ni://h/nidcpower/2", "NI PXIe-4139", Property("ConnectsToBusType", 1), Property("ConnectsToLinkName", "PXI1")),
                Bag("ni://h/embedded/3", "Settings", Property("0x0D027000", "ni://h/nidcpower/2")),
                Bag("ni://h/nidaqmx/4", "USB-6001", Property("ConnectsToBusType", 1), Property("ConnectsToLinkName", "PXI2")),
                Bag("ni://h/nidaqmx/5", "USB-6002", Property("IsPresentStatus", 2)),
                Bag("ni://h/network/6", "cRIO-9045", Property("DriverProgName0", "network")),
            };

            var cache = new HierarchicalItemCache<PropertyBag, ItemModel>(bags, b => new ItemModel(b));

            Assert.Equal(new[] { "ni://h/nipxi/1", "ni://h/nidaqmx/4" }, cache.TopLevelItemModels.Select(m => m.PropertyBag.GetItemUri()));
            var module = Assert.Single(cache.TopLevelItemModels[0].Children);
            Assert.Equal("NI PXIe-4139", module.ModelName);
            Assert.Equal("Settings", Assert.Single(module.Children).ModelName);
            // Four models are expected, not six, because item 5 (IsPresentStatus 2) and item 6
            // (DriverProgName0 "network") get no model.
            Assert.Equal(4, cache.UrisToModels.Count);
        }

        [Fact]
        public void ItemOrder_PutsTheLocalSystemFirst_ThenSlots_ThenModelNamesInNaturalOrder()
        {
            // The controller has ServiceType0 1, and the expected order puts it first. The module
            // with a slot number comes last in this set.
            var models = new[]
            {
                Bag("ni://h/a/1", "PXIe-10"),
                Bag("ni://h/a/2", "PXIe-9"),
                Bag("ni://h/a/3", "Module", Property("SlotNumber", 2)),
                Bag("ni://h/a/4", "Controller", Property("NumberOfServices", 1), Property("ServiceType0", 1u)),
                Bag("ni://h/a/5", "pxie-9b"),
            }.Select(b => new ItemModel(b));

            // Names compare numerically and case-insensitively, so 9 precedes 9b and 10.
            Assert.Equal(
                new[] { "Controller", "PXIe-9", "pxie-9b", "PXIe-10", "Module" },
                models.OrderBy(m => m, ItemModelComparer.Instance).Select(m => m.ModelName));
        }
    }
}
