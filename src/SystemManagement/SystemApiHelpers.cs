/*
 * Reads and formats System API property bags: builds a display string from slot or connector,
 * model name or alias, and serial number, maps known error codes to localized text, and offers
 * extension methods that read typed attributes with defaults, test services and embedded content,
 * and split item URIs into expert and item pairs. GetPrimaryIdentifier is shared by the display
 * string and by ItemModel.ModelName, so both use the same model-name fallback.
 */
using NationalInstruments.Core;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Common helper methods for System API.
    /// </summary>
    internal static class SystemApiHelpers
    {
        public const int UnknownSlot = -1;
        private const string NetworkExpertName = "network";
        private const uint NetworkServiceType = 5;

        internal static readonly AttributeTag EmbeddedContentParentUriTag = new AttributeTag(0x0D027000, PropertyType.External);

        public static string FormatDeviceRepresentation(IReadOnlyPropertyBag bag)
        {
            // For example, a bag with slot 3, a model name, an alias and a serial number yields
            // the slot or connector label for 3, then both names through
            // PrimarySecondaryIdentifierFormat, then the serial number label; each missing part
            // shrinks to its own fallback.
            return GetSlotOrConnectorNamePrefix(bag) + GetDeviceIdentification(bag) + GetSerialNumberSuffix(bag);
        }

        private static string GetSlotOrConnectorNamePrefix(IReadOnlyPropertyBag bag)
        {
            int slotOrConnector = (int)bag.GetPropertyOrDefault(AttributeTag.SlotNumber, SystemApiHelpers.UnknownSlot);
            // A missing slot defaults to UnknownSlot, so devices outside any slot get no prefix at
            // all.
            if (slotOrConnector == SystemApiHelpers.UnknownSlot)
            {
                return string.Empty;
            }

            switch (bag.GetConnectsToBusType())
            {
                // Backplane, RS232 and VirtualBrand positions use the connector wording; every
                // other bus type, including an unset one, uses the slot wording.
                case AttrBusType.Backplane:
                case AttrBusType.RS232:
                case AttrBusType.VirtualBrand:
                    return string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ReportLabel_ConnectorFormat, slotOrConnector);

                default:
                    return string.Format(CultureInfo.CurrentCulture, LocalizedStrings.ReportLabel_SlotFormat, slotOrConnector);
            }
        }

        private static string GetDeviceIdentification(IReadOnlyPropertyBag bag)
        {
            string? modelName = GetPrimaryIdentifier(bag);
            string alias = (string)bag.GetPropertyOrDefault(AttributeTag.DriverUserAlias0, string.Empty);
            bool hasModelName = !string.IsNullOrEmpty(modelName);
            bool hasAlias = !string.IsNullOrEmpty(alias);

            // Falls back from both names, to the model name alone, to the alias alone, and finally
            // to the localized unnamed-device text when both are empty.
            if (hasModelName && hasAlias)
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizedStrings.PrimarySecondaryIdentifierFormat, modelName, alias);
            }
            else if (hasModelName)
            {
                return modelName;
            }
            else if (hasAlias)
            {
                return alias;
            }
            else
            {
                return LocalizedStrings.UnnamedDevice;
            }
        }

        // This is the minimum bar GetItemFriendlyName should use for determining if an item has a name.
        public static string GetPrimaryIdentifier(IReadOnlyPropertyBag bag)
        {
            // Returns the empty string when the model name is empty and the driver item name is
            // missing or parses as a GUID.
            string modelName = bag.GetModelName();
            if (string.IsNullOrEmpty(modelName))
            {
                string driverItemName = (string)bag.GetPropertyOrDefault(AttributeTag.DriverItemName0, string.Empty);
                if (!Guid.TryParse(driverItemName, out _))
                {
                    // A driver item name that is a GUID is not a product name.
                    modelName = driverItemName;
                }
            }

            return modelName;
        }

        private static string GetSerialNumberSuffix(IReadOnlyPropertyBag bag)
        {
            string serialNumber = (string)bag.GetPropertyOrDefault(AttributeTag.SerialNumber, string.Empty);
            if (string.IsNullOrEmpty(serialNumber))
            {
                return string.Empty;
            }

            // Only a non-empty serial number produces a suffix, joined by the localized separator
            // and label.
            return LocalizedStrings.SentenceSeparator + LocalizedStrings.ReportLabel_SerialNumber + serialNumber;
        }

        public static string ResolveErrorCodeToString(int errorCode)
        {
            // Codes outside the listed cases fall to the default branch, which appends the code in
            // decimal to the status-code label, e.g. -5 becomes that label followed by -5.
            switch (errorCode)
            {
                case -2147467263:
                    return LocalizedStrings.SystemApiError_NotImplementedError;
                case -2147220448:
                    return LocalizedStrings.SystemApiError_OperationTimeout;
                case -2147220614:
                    return LocalizedStrings.SystemApiError_NameSyntaxError;
                case -2147220613:
                    return LocalizedStrings.SystemApiError_AliasAlreadyInUseErrorMessage;
                case -2147220610:
                    return LocalizedStrings.SystemApiError_ResourceHasDependenciesErrorMessage;
                case -2147220609:
                    return LocalizedStrings.SystemApiError_ValidationErrorMessage;
                case -2147220612:
                    return LocalizedStrings.SystemApiError_NoTagValidatedError;
                case -2147220595:
                    return LocalizedStrings.SystemApiError_SomeTagsNotValidated;
                case -2147220608:
                    return LocalizedStrings.SystemApiError_ValuesInconsistentError;
                case -2147220604:
                    return LocalizedStrings.SystemApiError_ResourceSimulatedError;
                case -2147220593:
                    return LocalizedStrings.SystemApiError_CannotDeletePresentError;
                default:
                    return LocalizedStrings.ReportLabel_StatusCode + errorCode.ToString();
            }
        }

        public static string? GetItemUri(this IReadOnlyPropertyBag bag)
        {
            return (string)bag[AttributeTag.ItemURI];
        }

        public static bool HasService(this IReadOnlyPropertyBag bag, ServiceType service)
        {
            // A service counts only if its value appears at an index below NumberOfServices; e.g.
            // a match at index 2 with a count of 2 is rejected, and a bag without the count never
            // reports any service.
            var numberOfServices = (int)bag.GetPropertyOrDefault(AttributeTag.NumberOfServices, 0);
            var indexOfService = bag.IndexOfPropertyValue(AttributeTag.ServiceType0, (uint)service);
            return indexOfService != -1 && indexOfService < numberOfServices;
        }

        public static string GetModelName(this IReadOnlyPropertyBag bag)
        {
            return (string)bag.GetPropertyOrDefault(AttributeTag.ModelName, string.Empty);
        }

        public static AttrBusType GetConnectsToBusType(this IReadOnlyPropertyBag bag)
        {
            // A missing bus attribute becomes the enum value 0; GetProvidesBusType below follows
            // the same rule.
            return (AttrBusType)(int)bag.GetPropertyOrDefault(AttributeTag.ConnectsToBusType, 0);
        }

        public static AttrBusType GetProvidesBusType(this IReadOnlyPropertyBag bag)
        {
            return (AttrBusType)(int)bag.GetPropertyOrDefault(AttributeTag.ProvidesBusType, 0);
        }

        public static bool IsDiscoveredHardwareRelevant(this IReadOnlyPropertyBag bag)
        {
            // A missing presence status is treated as Present, so bags lacking it are still
            // considered.
            var isPresentStatus = (IsPresentStatus)(int)bag.GetPropertyOrDefault(AttributeTag.IsPresentStatus, (int)IsPresentStatus.Present);
            if (isPresentStatus == IsPresentStatus.Present ||
                isPresentStatus == IsPresentStatus.Unknown)
            {
                // Items that are present or of unknown presence are kept unless their first driver
                // program name is the network expert or their first service type equals
                // NetworkServiceType.
                return bag.GetPropertyOrDefault(AttributeTag.DriverProgName0, string.Empty) != (SysProperty)NetworkExpertName &&
                    bag.GetPropertyOrDefault(AttributeTag.ServiceType0, 0) != (SysProperty)NetworkServiceType;
            }

            return false;
        }

        public static IEnumerable<KeyValuePair<string, string>> SplitItemUriIntoExpertItemPairs(string itemUri)
        {
            // The pattern skips text up to a double slash and one system segment, then captures
            // the next two slash-delimited segments; anything after the second captured segment is
            // ignored.
            const string ExtractExpertsAndItemsPattern = @"[^/]*//[^/]+/([^/]+)/([^/]+)";
            var match = Regex.Match(itemUri, ExtractExpertsAndItemsPattern);
            if (!match.Success)
            {
                throw new ArgumentException("The URI must be an item URI not a system URI.", nameof(itemUri));
            }

            // Both segments are comma lists paired by position; e.g. experts a,b with items x,y
            // give a to x and b to y, while a,b with x alone throws.
            var experts = match.Groups[1].Value.Split(',');
            var items = match.Groups[2].Value.Split(',');

            if (experts.Length != items.Length)
            {
                throw new ArgumentException("The URI must have the same number of experts and items.", nameof(itemUri));
            }

            return EnumerableHelper.Zip(experts, items);
        }

        public static string GetEmbeddedContentParentUri(this IReadOnlyPropertyBag bag)
        {
            return (string)bag.GetPropertyOrDefault(EmbeddedContentParentUriTag, string.Empty);
        }

        public static bool IsEmbeddedContent(this IReadOnlyPropertyBag bag)
        {
            // Any non-empty parent URI marks the bag as embedded content.
            return !string.IsNullOrEmpty(bag.GetEmbeddedContentParentUri());
        }
    }
}
