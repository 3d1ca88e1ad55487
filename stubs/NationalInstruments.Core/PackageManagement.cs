// Stand-in for NI Package Manager (NationalInstruments.PackageManagement): packages, the installed-package
// listing (the Package elements of the NI_SIMULATED_SYSTEM file: <Package Name="..." Version="1.2.3" />)
// and a user interface that "installs" at once by adding the packages to that listing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.SystemApi.Hardware;

namespace NationalInstruments.PackageManagement
{
    public sealed record Package(string PackageName, Version PackageVersion, string DisplayName, string DisplayVersion, string Architecture)
    {
        public static PackageMetadataBuilder CreateBuilder(string packageName) => new PackageMetadataBuilder(packageName);
    }

    public sealed class PackageMetadataBuilder
    {
        private readonly string _packageName;
        private Version _packageVersion;
        private string _displayName;
        private string _displayVersion;
        private string _architecture;

        internal PackageMetadataBuilder(string packageName)
        {
            _packageName = packageName;
        }

        public PackageMetadataBuilder WithPackageVersion(string version)
        {
            _packageVersion = Version.Parse(version);
            return this;
        }

        public PackageMetadataBuilder WithDisplayName(string displayName)
        {
            _displayName = displayName;
            return this;
        }

        public PackageMetadataBuilder WithDisplayVersion(string displayVersion)
        {
            _displayVersion = displayVersion;
            return this;
        }

        public PackageMetadataBuilder WithArchitecture(string architecture)
        {
            _architecture = architecture;
            return this;
        }

        public Package Build() => new Package(_packageName, _packageVersion, _displayName ?? _packageName, _displayVersion ?? _packageVersion.ToString(), _architecture);
    }

    public class PackageManagerWrapper
    {
        private readonly List<Package> _installedPackages;

        public PackageManagerWrapper(IEnumerable<Package> installedPackages)
        {
            _installedPackages = installedPackages.ToList();
        }

        /// <summary>Creates the wrapper over the packages that the NI_SIMULATED_SYSTEM file lists as installed.</summary>
        public static PackageManagerWrapper FromSimulatedSystem() => new PackageManagerWrapper(
            (SimulatedSystem.Load() ?? new XElement("System")).Elements("Package").Select(e => Package.CreateBuilder((string)e.Attribute("Name")).WithPackageVersion((string)e.Attribute("Version")).Build()));

        public Task<IReadOnlyList<Package>> GetInstalledPackagesAsync()
        {
            lock (_installedPackages)
            {
                return Task.FromResult<IReadOnlyList<Package>>(_installedPackages.ToList());
            }
        }

        internal void Install(Package package)
        {
            lock (_installedPackages)
            {
                _installedPackages.RemoveAll(p => p.PackageName == package.PackageName);
                _installedPackages.Add(package);
            }
        }
    }

    public interface IPackageManagerUserInterface
    {
        Task InstallPackagesAsync(IEnumerable<Package> packages);
    }

    public sealed class PackageManagerUserInterface : IPackageManagerUserInterface
    {
        private readonly PackageManagerWrapper _packageManager;

        public PackageManagerUserInterface(PackageManagerWrapper packageManager)
        {
            _packageManager = packageManager;
        }

        public Task InstallPackagesAsync(IEnumerable<Package> packages)
        {
            foreach (var package in packages)
            {
                _packageManager.Install(package);
            }

            return Task.CompletedTask;
        }
    }
}
