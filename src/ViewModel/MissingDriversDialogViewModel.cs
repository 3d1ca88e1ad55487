using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using NationalInstruments.Core;
using NationalInstruments.PackageManagement;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    /// <summary>
    /// The view model of the dialog that lists the drivers an import file needs and this system lacks.
    /// </summary>
    internal class MissingDriversDialogViewModel : ViewModelBase
    {
        private readonly IPackageManagerUserInterface _packageManagerUserInterface;

        public MissingDriversDialogViewModel(string filePath, DriverRuntimePackageInfoCache driverRuntimePackageInfoCache, IPackageManagerUserInterface packageManagerUserInterface)
        {
            // Only the file name is shown in the title, not the full path.
            Title = string.Format(CultureInfo.CurrentCulture, LocalizedStrings.MissingDriversDialog_Title, Path.GetFileName(filePath));
            // The cache's list is read once, here; the dialog shows what was missing when it
            // opened.
            MissingDrivers = driverRuntimePackageInfoCache.MissingDrivers;
            _packageManagerUserInterface = packageManagerUserInterface;
            // Closing is left to whoever handles CloseRequested; with no handler, the command does
            // nothing.
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
            // Execute returns before the install finishes. The command's name is handed to
            // IgnoreAwait to identify the operation.
            LaunchPackageManagerCommand = new RelayCommand(_ => InstallMissingDriversAsync().IgnoreAwait(nameof(LaunchPackageManagerCommand)));
        }

        /// <summary>
        /// Occurs to indicate that the user would like to close the dialog.
        /// </summary>
        public event EventHandler CloseRequested;

        public string Title { get; }

        public IReadOnlyList<MissingDriverInfo> MissingDrivers { get; }

        public ICommand CloseCommand { get; }

        /// <summary>
        /// Gets the command that asks NI Package Manager to install the missing drivers.
        /// </summary>
        public ICommand LaunchPackageManagerCommand { get; }

        private Task InstallMissingDriversAsync()
        {
            // The store item is the available version of the driver; without one, ask for the runtime itself.
            return _packageManagerUserInterface.InstallPackagesAsync(MissingDrivers.Select(d => d.StoreItem ?? d.Runtime));
        }
    }
}
