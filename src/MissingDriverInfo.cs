using NationalInstruments.PackageManagement;

namespace NationalInstruments.ImportHardwareConfiguration
{
    /// <summary>
    /// Container for an outdated driver runtime package needed by a device.
    /// </summary>
    public class MissingDriverInfo : DriverRuntimePackageInfo
    {
        /// <summary>
        /// Initializes a new instance of the MissingDriverInfo class.
        /// </summary>
        /// <param name="requiredRuntime">Package of the driver runtime required by the project.</param>
        /// <param name="installedRuntime"> The installed driver runtime required by the project.</param>
        /// <param name="storeItem"> The available version of driver runtime required by the project.</param>
        public MissingDriverInfo(Package requiredRuntime, Package installedRuntime, Package storeItem) : base(requiredRuntime, storeItem)
        {
            // The base class receives the required runtime and store item; this class adds only
            // the installed package, fixed here because the property has no setter.
            InstalledRuntime = installedRuntime;
        }

        /// <summary>
        /// The installed package of the driver runtime required by the project
        /// </summary>
        public Package InstalledRuntime
        {
            get;
        }
    }
}
