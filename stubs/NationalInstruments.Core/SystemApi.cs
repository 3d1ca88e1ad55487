// Stand-in for the NI System API's property bags, attribute tags and enumerations (NationalInstruments.SystemApi).
// The tag ids are this stand-in's own; a bag reads its XML form:
// <Item><Property Tag="ModelName|0x0D025000" Type="String|Int32|UInt32|Boolean">value</Property>...</Item>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace NationalInstruments.SystemApi
{
    public enum PropertyType
    {
        External,
    }

    public sealed class AttributeTag : IEquatable<AttributeTag>
    {
        public static readonly AttributeTag ItemURI = new AttributeTag(0x1000, PropertyType.External);
        public static readonly AttributeTag ModelName = new AttributeTag(0x1001, PropertyType.External);
        public static readonly AttributeTag SerialNumber = new AttributeTag(0x1002, PropertyType.External);
        public static readonly AttributeTag SlotNumber = new AttributeTag(0x1003, PropertyType.External);
        public static readonly AttributeTag ConnectsToBusType = new AttributeTag(0x1004, PropertyType.External);
        public static readonly AttributeTag ConnectsToLinkName = new AttributeTag(0x1005, PropertyType.External);
        public static readonly AttributeTag ProvidesBusType = new AttributeTag(0x1006, PropertyType.External);
        public static readonly AttributeTag ProvidesLinkName = new AttributeTag(0x1007, PropertyType.External);
        public static readonly AttributeTag ItemIsChassis = new AttributeTag(0x1008, PropertyType.External);
        public static readonly AttributeTag IsPresentStatus = new AttributeTag(0x1009, PropertyType.External);
        public static readonly AttributeTag HasDriver = new AttributeTag(0x100A, PropertyType.External);
        public static readonly AttributeTag SimulatedVirtual = new AttributeTag(0x100B, PropertyType.External);
        public static readonly AttributeTag IconIdentifier = new AttributeTag(0x100C, PropertyType.External);
        public static readonly AttributeTag NumberOfDrivers = new AttributeTag(0x100D, PropertyType.External);
        public static readonly AttributeTag NumberOfServices = new AttributeTag(0x100E, PropertyType.External);
        public static readonly AttributeTag DriverProgName0 = new AttributeTag(0x1100, PropertyType.External);
        public static readonly AttributeTag DriverItemName0 = new AttributeTag(0x1200, PropertyType.External);
        public static readonly AttributeTag DriverUserAlias0 = new AttributeTag(0x1300, PropertyType.External);
        public static readonly AttributeTag ServiceType0 = new AttributeTag(0x1400, PropertyType.External);

        public AttributeTag(uint id, PropertyType type)
        {
            Id = id;
            Type = type;
        }

        public uint Id { get; }

        public PropertyType Type { get; }

        /// <summary>The tag of the index-th item of an indexed tag such as DriverProgName0.</summary>
        public static AttributeTag operator +(AttributeTag tag, int index) => new AttributeTag(tag.Id + (uint)index, tag.Type);

        /// <summary>Parses the name of a tag declared here, or a hexadecimal id such as 0x0D025000.</summary>
        public static AttributeTag Parse(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return new AttributeTag(uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture), PropertyType.External);
            }

            return typeof(AttributeTag).GetField(text, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as AttributeTag
                ?? throw new FormatException($"Unknown attribute tag '{text}'.");
        }

        public bool Equals(AttributeTag other) => other is not null && other.Id == Id;

        public override bool Equals(object obj) => Equals(obj as AttributeTag);

        public override int GetHashCode() => Id.GetHashCode();
    }

    /// <summary>A property value: a string, Int32, UInt32 or Boolean.</summary>
    public sealed class SysProperty : IEquatable<SysProperty>
    {
        private SysProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static implicit operator SysProperty(string value) => new SysProperty(value);

        public static implicit operator SysProperty(int value) => new SysProperty(value);

        public static implicit operator SysProperty(uint value) => new SysProperty(value);

        public static implicit operator SysProperty(bool value) => new SysProperty(value);

        public static explicit operator string(SysProperty property) => (string)property?.Value;

        public static explicit operator int(SysProperty property) => Convert.ToInt32(property.Value, CultureInfo.InvariantCulture);

        public static explicit operator bool(SysProperty property) => (bool)property.Value;

        public static bool operator ==(SysProperty left, SysProperty right) => Equals(left, right);

        public static bool operator !=(SysProperty left, SysProperty right) => !Equals(left, right);

        public bool Equals(SysProperty other) => other is not null && Equals(Value, other.Value);

        public override bool Equals(object obj) => Equals(obj as SysProperty);

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        internal static SysProperty Parse(string type, string text) => type switch
        {
            "String" => text,
            "Int32" => int.Parse(text, CultureInfo.InvariantCulture),
            "UInt32" => uint.Parse(text, CultureInfo.InvariantCulture),
            "Boolean" => bool.Parse(text),
            _ => throw new FormatException($"Unknown property type '{type}'."),
        };
    }

    public interface IReadOnlyPropertyBag
    {
        /// <summary>Gets the value of the tag, or null when the bag does not hold it.</summary>
        SysProperty this[AttributeTag tag] { get; }
    }

    public static class PropertyBagExtensions
    {
        public static SysProperty GetPropertyOrDefault(this IReadOnlyPropertyBag bag, AttributeTag tag, SysProperty defaultValue) => bag[tag] ?? defaultValue;

        /// <summary>Finds the index i at which tag + i holds the value, or -1.</summary>
        public static int IndexOfPropertyValue(this IReadOnlyPropertyBag bag, AttributeTag tag, SysProperty value)
        {
            for (int i = 0; bag[tag + i] is { } property; i++)
            {
                if (property == value)
                {
                    return i;
                }
            }

            return -1;
        }
    }

    public class PropertyBag : IReadOnlyPropertyBag
    {
        private readonly Dictionary<AttributeTag, SysProperty> _properties;

        public PropertyBag()
        {
            _properties = new Dictionary<AttributeTag, SysProperty>();
        }

        internal PropertyBag(PropertyBag bag)
        {
            _properties = new Dictionary<AttributeTag, SysProperty>(bag._properties);
        }

        public SysProperty this[AttributeTag tag]
        {
            get => _properties.GetValueOrDefault(tag);
            set => _properties[tag] = value;
        }

        public static PropertyBag FromXElement(XElement element)
        {
            var bag = new PropertyBag();
            foreach (var property in element.Elements("Property"))
            {
                bag[AttributeTag.Parse((string)property.Attribute("Tag"))] = SysProperty.Parse((string)property.Attribute("Type"), property.Value);
            }

            return bag;
        }
    }

    public enum AttrBusType
    {
        PCI = 1,
        USB,
        Ethernet,
        RS232,
        GPIB,
        XNET,
        CompactDAQ,
        Backplane,
        VirtualBrand,
        Cat1,
        Iso2,
        Dnet3,
        Fnet3,
        RIODnet3,
        Dnet6,
        Fnet6,
        HSDSA,
    }

    public enum ServiceType : uint
    {
        CpuApplication = 1,
        NiFpga,
    }

    public enum IsPresentStatus
    {
        Unknown,
        Present,
    }

    public enum ImportMode
    {
        Merge,
        Replace,
    }

    public enum ItemImportMode
    {
        UseExisting,
        MergeSettingToDestination,
        CreateNewAtDestination,
        CreateNewDevice,
        CreateNewSimulated,
        Simulate,
        NoOperation,
        AddMissingItems,
        ReplaceItems,
    }

    public enum CreateNewItemModes
    {
        UseExisting,
    }
}
