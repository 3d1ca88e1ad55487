using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement;

namespace NationalInstruments.ImportHardwareConfiguration
{
    /// <summary>
    /// The driver runtimes that an import file needs, and those of them that this system lacks.
    /// </summary>
    internal class DriverRuntimePackageInfoCache
    {
        private readonly IReadOnlyList<DriverRuntimePackageInfo> _requiredRuntimes;

        public DriverRuntimePackageInfoCache(IEnumerable<DriverRuntimePackageInfo> requiredRuntimes)
        {
            // Copies the sequence once, so a lazy query over the file is enumerated a single time
            // and every initialization compares against the same list.
            _requiredRuntimes = requiredRuntimes.ToList();
        }

        /// <summary>
        /// Gets the required runtimes that are not installed, or installed at a lower version, as of the last initialization.
        /// </summary>
        public IReadOnlyList<MissingDriverInfo> MissingDrivers { get; private set; } = Array.Empty<MissingDriverInfo>();

        /// <summary>
        /// Compares the required runtimes with the packages installed on this system.
        /// </summary>
        public async Task InitializeAsync(PackageManagerWrapper packageManager)
        {
            var installedPackages = await packageManager.GetInstalledPackagesAsync();
            // A runtime counts as missing when no installed package has its name, or when the
            // first installed package with that name is older. An equal or newer version is
            // enough. The result keeps the order of the required list.
            MissingDrivers = _requiredRuntimes
                .Select(r => (Required: r, Installed: installedPackages.FirstOrDefault(p => p.PackageName == r.Runtime.PackageName)))
                .Where(x => x.Installed is null || x.Installed.PackageVersion < x.Required.Runtime.PackageVersion)
                .Select(x => new MissingDriverInfo(x.Required.Runtime, x.Installed, x.Required.StoreItem))
                .ToList();
        }
    }
}
