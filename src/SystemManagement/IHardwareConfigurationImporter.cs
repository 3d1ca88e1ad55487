using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Imports hardware configuration into the hardware of this system.
    /// </summary>
    internal interface IHardwareConfigurationImporter : IDisposable
    {
        /// <summary>
        /// Gets the property bags of the items that exist in this system.
        /// </summary>
        IEnumerable<IReadOnlyPropertyBag> ExistingBagsInSystem { get; }

        /// <summary>
        /// Occurs when the items that exist in this system have changed.
        /// </summary>
        event EventHandler ExistingBagsInSystemChanged;

        /// <summary>
        /// Connects to the hardware of this system.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Refreshes the hardware before an import, clearing all of its configuration when asked to.
        /// </summary>
        Task PrepareForImportAsync(bool clearAllConfiguration);

        /// <summary>
        /// Validates importing the bags with the options, without changing the system.
        /// </summary>
        Task<ImportConfigurationResult> ValidateImportAsync(IEnumerable<PropertyBag> bagsToImport, IEnumerable<ItemImportOption> importOptions);

        /// <summary>
        /// Imports the bags with the options into the system.
        /// </summary>
        Task<ImportConfigurationResult> PerformImportAsync(IEnumerable<PropertyBag> bagsToImport, IEnumerable<ItemImportOption> importOptions);
    }
}
