using NationalInstruments.Composition;
using NationalInstruments.PackageManagement;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// The <see cref="ImportController"/> of the host: imports into the hardware of this system.
    /// </summary>
    internal sealed class HardwareConfigurationImportController : ImportController
    {
        /// <param name="host">The composition host that provides the shared package manager.</param>
        /// <param name="options">The options of the import.</param>
        /// <param name="logger">The logger that writes the report.</param>
        /// <param name="hardwareManager">The hardware manager to use, or null to use this machine's own instance.</param>
        public HardwareConfigurationImportController(ICompositionHost host, ImportHardwareConfigurationOptions options, ImportLogger logger, HardwareManager hardwareManager)
            : base(
                options.ImportFilePath,
                new HardwareConfigurationImporter(host, hardwareManager),
                new PortableConfigurationRunner(),
                logger,
                host.GetSharedExportedValue<PackageManagerWrapper>(),
                options.ShowAddHardwareDialogAction,
                options.CanSimulatePropertyBagPredicate,
                options.NonHardwareTypeNameLookup)
        {
        }
    }
}
