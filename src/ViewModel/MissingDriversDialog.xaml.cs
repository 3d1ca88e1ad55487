/*
 * Creates the view model from the path, driver cache and package manager interface, and sets it as
 * DataContext before InitializeComponent so that XAML bindings find it. The window closes when the
 * view model raises CloseRequested.
 */
using NationalInstruments.PackageManagement;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    /// <summary>
    /// Interaction logic for MissingDriversDialog.xaml
    /// </summary>
    public partial class MissingDriversDialog
    {
        internal MissingDriversDialog(string filePath, DriverRuntimePackageInfoCache driverRuntimePackageInfoCache, IPackageManagerUserInterface packageManagerUserInterface)
        {
            DataContext = new MissingDriversDialogViewModel(filePath, driverRuntimePackageInfoCache, packageManagerUserInterface);
            InitializeComponent();

            ViewModel.CloseRequested += (sender, args) =>
            {
                Close();
            };
        }

        /// <summary>
        /// Yields null if DataContext is later replaced with another type.
        /// </summary>
        internal MissingDriversDialogViewModel ViewModel => DataContext as MissingDriversDialogViewModel;
    }
}
