// Stand-in for the NI composition host (NationalInstruments.Composition): hands out the shared exports the
// importer asks for (TaskSchedulerManager, PackageManagerWrapper, IPackageManagerUserInterface).
using System;
using System.Collections.Generic;
using NationalInstruments.Core;
using NationalInstruments.PackageManagement;

namespace NationalInstruments.Composition
{
    public interface ICompositionHost
    {
        T GetSharedExportedValue<T>();
    }

    public sealed class CompositionHost : ICompositionHost
    {
        private readonly Dictionary<Type, object> _sharedExports = new Dictionary<Type, object>();

        /// <summary>Creates the host of this machine, whose installed packages come from NI_SIMULATED_SYSTEM.</summary>
        public CompositionHost()
            : this(PackageManagerWrapper.FromSimulatedSystem())
        {
        }

        public CompositionHost(PackageManagerWrapper packageManager)
        {
            _sharedExports[typeof(TaskSchedulerManager)] = new TaskSchedulerManager();
            _sharedExports[typeof(PackageManagerWrapper)] = packageManager;
            _sharedExports[typeof(IPackageManagerUserInterface)] = new PackageManagerUserInterface(packageManager);
        }

        public T GetSharedExportedValue<T>() => (T)_sharedExports[typeof(T)];
    }
}
