using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Controls interaction with System API for the lifetime of the import process.
    /// </summary>
    internal interface IImportController
    {
        ImportItemValidator ItemValidator { get; }

        /// <summary>
        /// Valid only after InitializeAsync has read the import file.
        /// </summary>
        DriverRuntimePackageInfoCache PackageInfoCache { get; }

        /// <summary>
        /// Null when the import file has no images.
        /// </summary>
        VectorImageCache ImageCache { get; }

        /// <summary>
        /// Null until InitializeAsync has built the cache of the file's items.
        /// </summary>
        IEnumerable<ImportItemModel> TopLevelItemModels { get; }

        IEnumerable<NonHardwareItemInfo> NonHardwareItemModels { get; }

        /// <summary>
        /// True when the file carried additional configuration for NI Portable Configuration.
        /// </summary>
        bool HasAdditionalConfiguration { get; }

        /// <summary>
        /// True when any item of the file is embedded content; requires InitializeAsync first.
        /// </summary>
        bool HasEmbeddedItems { get; }

        /// <summary>
        /// Reads the import file, discovers the hardware of this system and validates the file's items against it.
        /// </summary>
        Task<ImportConfigurationResult> InitializeAsync();

        /// <summary>
        /// Validates the item import results against the local system.
        /// </summary>
        Task<ImportConfigurationResult> ValidateAsync(IEnumerable<ItemImportOption> options);

        /// <summary>
        /// Imports with the default import options, retrying until an import succeeds.
        /// </summary>
        Task<bool> ImportAsync(ImportMode importBehavior, int maxRetryAttempts, int millisecondDelayPerAttempt, bool importNonHardwareItems);

        /// <summary>
        /// Imports the validated list of hardware items.
        /// </summary>
        Task<bool> ImportAsync(IReadOnlyList<ItemImportOption> importOptions, bool importNonHardwareItems);

        /// <summary>
        /// Imports the embedded items.
        /// </summary>
        Task<bool> ImportEmbeddedItemsAsync(IReadOnlyList<ItemImportOption> importOptions);
    }
}
