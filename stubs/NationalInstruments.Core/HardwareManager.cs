// Stand-in for the NI System API hardware service (HardwareManager) and its import types
// (NationalInstruments.SystemApi.Hardware, NationalInstruments.Restricted.SystemApi.Hardware).
// It holds the items of "this system": those handed to its constructor, or for the local instance the
// Item elements of the XML file named by NI_SIMULATED_SYSTEM. ImportConfiguration matches each imported
// bag: an option naming a destination or a create mode wins; else the items with the same serial number,
// else those with the same model name. In Import mode it applies the result to its items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using NationalInstruments.Core;
using NationalInstruments.Restricted.SystemApi.Hardware;

namespace NationalInstruments.Restricted.SystemApi.Hardware
{
    public enum SystemImportMode
    {
        Validation,
        Import,
    }
}

namespace NationalInstruments.SystemApi.Hardware
{
    public class ItemImportOption
    {
        public ItemImportOption(string sourceItemUri, string destinationUri, ItemImportMode importMode)
        {
            SourceItemUri = sourceItemUri;
            DestinationUri = destinationUri;
            ImportMode = importMode;
        }

        public string SourceItemUri { get; }

        public string DestinationUri { get; }

        public ItemImportMode ImportMode { get; }
    }

    public class ItemImportResult
    {
        public ItemImportResult(int returnCode, string detailedResults, string sourceItemUri, string destinationUri, IEnumerable<string> possibleDestinationUris, CreateNewItemModes possibleCreateNewModes, ItemImportMode attemptedImportMode)
        {
            ReturnCode = returnCode;
            DetailedResults = detailedResults;
            SourceItemUri = sourceItemUri;
            DestinationUri = destinationUri;
            PossibleDestinationUris = possibleDestinationUris.ToList();
            PossibleCreateNewModes = possibleCreateNewModes;
            AttemptedImportMode = attemptedImportMode;
        }

        public int ReturnCode { get; }

        public string DetailedResults { get; }

        public string SourceItemUri { get; }

        public string DestinationUri { get; }

        public IEnumerable<string> PossibleDestinationUris { get; }

        public CreateNewItemModes PossibleCreateNewModes { get; }

        public ItemImportMode AttemptedImportMode { get; }
    }

    public class ImportConfigurationResult
    {
        public ImportConfigurationResult(int returnCode, bool areValidationWarningsIgnorable, IEnumerable<ItemImportResult> itemResults)
        {
            ReturnCode = returnCode;
            ItemResults = itemResults.ToList();
        }

        public int ReturnCode { get; }

        /// <summary>Gets whether the import needs a restart: never, for the stand-in's items.</summary>
        public bool RequiresRestart { get; }

        public IEnumerable<ItemImportResult> ItemResults { get; }
    }

    public class HardwareOperationResult
    {
        public HardwareOperationResult(int returnCode, string detailedResults)
        {
            ReturnCode = returnCode;
            DetailedResults = detailedResults;
        }

        public int ReturnCode { get; }

        public string DetailedResults { get; }
    }

    public class HardwareItemEventArgs : EventArgs
    {
        public HardwareItemEventArgs(IReadOnlyPropertyBag item)
        {
            Item = item;
        }

        public IReadOnlyPropertyBag Item { get; }
    }

    public class HardwareItemChangedEventArgs : HardwareItemEventArgs
    {
        public HardwareItemChangedEventArgs(IReadOnlyPropertyBag item, IReadOnlyPropertyBag oldItem)
            : base(item)
        {
            OldItem = oldItem;
        }

        public IReadOnlyPropertyBag OldItem { get; }
    }

    public sealed class HardwareManager : Disposable
    {
        private const int MultipleMatchesCode = -2147220589;
        private const int NoMatchCode = -2147220588;
        private static readonly AttributeTag EmbeddedContentParentUri = new AttributeTag(0x0D027000, PropertyType.External);

        private readonly object _lock = new object();
        private readonly List<PropertyBag> _items;
        private readonly Stack<Action> _undoImport = new Stack<Action>();

        /// <summary>Creates the hardware service over the items of this system.</summary>
        public HardwareManager(IEnumerable<PropertyBag> items)
        {
            _items = items.ToList();
        }

        public event EventHandler<HardwareItemEventArgs> ItemAdded;

        public event EventHandler<HardwareItemEventArgs> ItemRemoved;

        public event EventHandler<HardwareItemChangedEventArgs> ItemChanged;

        public event EventHandler RefreshAllStarted;

        public event EventHandler RefreshAllComplete;

        /// <summary>Creates the instance for this machine from NI_SIMULATED_SYSTEM; null when that file cannot be read.</summary>
        public static Task<HardwareManager> TryInitializeLocalInstanceAsync(CancellationToken cancellationToken, TaskScheduler scheduler)
        {
            return Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        return SimulatedSystem.Load() is { } system ? new HardwareManager(system.Elements("Item").Select(PropertyBag.FromXElement)) : null;
                    }
                    catch (FormatException)
                    {
                        return null;
                    }
                },
                cancellationToken,
                TaskCreationOptions.None,
                scheduler);
        }

        public IEnumerable<IReadOnlyPropertyBag> GetAllItems()
        {
            lock (_lock)
            {
                return _items.ToList();
            }
        }

        public Task RefreshAllAsync(bool areOnlyRecognizedDevicesConfigured = true)
        {
            RefreshAllStarted?.Invoke(this, EventArgs.Empty);
            RefreshAllComplete?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        /// <summary>Adds hardware that appears on this system, as when a device is plugged in.</summary>
        public void AddItem(PropertyBag item)
        {
            lock (_lock)
            {
                _items.Add(item);
            }

            ItemAdded?.Invoke(this, new HardwareItemEventArgs(item));
        }

        /// <summary>Undoes everything the imports have done to this system.</summary>
        public Task ClearAllSystemConfigurationAsync()
        {
            lock (_lock)
            {
                while (_undoImport.Count > 0)
                {
                    _undoImport.Pop()();
                }
            }

            return Task.CompletedTask;
        }

        public ImportConfigurationResult ImportConfiguration(IEnumerable<PropertyBag> bags, SystemImportMode mode, IEnumerable<ItemImportOption> options, bool areValidationWarningsIgnorable)
        {
            var optionsBySource = options.ToDictionary(o => o.SourceItemUri);
            lock (_lock)
            {
                var results = bags.Select(b => ImportItem(b, optionsBySource.GetValueOrDefault((string)b[AttributeTag.ItemURI]), mode == SystemImportMode.Import)).ToList();
                var returnCode = results.Select(r => r.ReturnCode)
                    .Where(c => !(areValidationWarningsIgnorable && c is MultipleMatchesCode or NoMatchCode))
                    .Append(0)
                    .Min();
                return new ImportConfigurationResult(returnCode, areValidationWarningsIgnorable, results);
            }
        }

        private ItemImportResult ImportItem(PropertyBag source, ItemImportOption option, bool apply)
        {
            var sourceUri = (string)source[AttributeTag.ItemURI];
            var mode = option?.ImportMode ?? ItemImportMode.UseExisting;
            if (mode is ItemImportMode.NoOperation or ItemImportMode.CreateNewSimulated or ItemImportMode.Simulate or ItemImportMode.CreateNewDevice or ItemImportMode.CreateNewAtDestination)
            {
                var attemptedMode = mode switch
                {
                    ItemImportMode.CreateNewSimulated => ItemImportMode.Simulate,
                    ItemImportMode.CreateNewDevice => ItemImportMode.CreateNewAtDestination,
                    _ => mode,
                };
                var createdUri = apply && mode != ItemImportMode.NoOperation ? Create(source, attemptedMode == ItemImportMode.Simulate) : null;
                return new ItemImportResult(0, null, sourceUri, createdUri, Array.Empty<string>(), CreateNewItemModes.UseExisting, attemptedMode);
            }

            var candidates = FindCandidates(source, option?.DestinationUri);
            var candidateUris = candidates.Select(c => (string)c[AttributeTag.ItemURI]).ToList();
            if (candidates.Count != 1)
            {
                return new ItemImportResult(candidates.Count == 0 ? NoMatchCode : MultipleMatchesCode, null, sourceUri, null, candidateUris, CreateNewItemModes.UseExisting, mode);
            }

            if (apply)
            {
                Merge(source, candidates[0]);
            }

            var destinationUri = IsEmbeddedContent(source)
                ? $"ni://localhost/{(string)source[AttributeTag.DriverProgName0]}/{(string)source[AttributeTag.DriverItemName0]}"
                : candidateUris[0];
            return new ItemImportResult(0, null, sourceUri, destinationUri, candidateUris, CreateNewItemModes.UseExisting, ItemImportMode.MergeSettingToDestination);
        }

        private static bool IsEmbeddedContent(PropertyBag bag) => !string.IsNullOrEmpty((string)bag[EmbeddedContentParentUri]);

        private List<PropertyBag> FindCandidates(PropertyBag source, string destinationUri)
        {
            List<PropertyBag> ItemsWithSame(params AttributeTag[] tags) =>
                _items.Where(i => tags.All(t => source[t] is not null && i[t] == source[t])).ToList();

            if (destinationUri is not null)
            {
                return _items.Where(i => (string)i[AttributeTag.ItemURI] == destinationUri).ToList();
            }

            if (IsEmbeddedContent(source))
            {
                return ItemsWithSame(AttributeTag.DriverProgName0, AttributeTag.DriverItemName0);
            }

            var sameSerialNumber = ItemsWithSame(AttributeTag.SerialNumber);
            return sameSerialNumber.Count > 0 ? sameSerialNumber : ItemsWithSame(AttributeTag.ModelName);
        }

        private void Merge(PropertyBag source, PropertyBag destination)
        {
            var merged = new PropertyBag(destination)
            {
                [AttributeTag.DriverUserAlias0] = source[AttributeTag.DriverUserAlias0] ?? destination[AttributeTag.DriverUserAlias0],
            };
            Replace(destination, merged);
            _undoImport.Push(() => Replace(merged, destination));
        }

        private void Replace(PropertyBag item, PropertyBag replacement)
        {
            _items[_items.IndexOf(item)] = replacement;
            ItemChanged?.Invoke(this, new HardwareItemChangedEventArgs(replacement, item));
        }

        private string Create(PropertyBag source, bool simulated)
        {
            var uri = $"ni://localhost/{(string)source[AttributeTag.DriverProgName0] ?? "item"}/{Guid.NewGuid():N}";
            var item = new PropertyBag(source) { [AttributeTag.ItemURI] = uri };
            if (simulated)
            {
                item[AttributeTag.SimulatedVirtual] = true;
            }

            AddItem(item);
            _undoImport.Push(() =>
            {
                _items.Remove(item);
                ItemRemoved?.Invoke(this, new HardwareItemEventArgs(item));
            });
            return uri;
        }
    }

    /// <summary>The XML file named by NI_SIMULATED_SYSTEM that describes this machine.</summary>
    internal static class SimulatedSystem
    {
        /// <summary>Reads the file: no variable gives an empty system, a file that cannot be read null.</summary>
        public static XElement Load()
        {
            var path = Environment.GetEnvironmentVariable("NI_SIMULATED_SYSTEM");
            try
            {
                return string.IsNullOrEmpty(path) ? new XElement("System") : XElement.Load(path);
            }
            catch (Exception e) when (e is IOException or XmlException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
