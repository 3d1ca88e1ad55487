using System.Threading.Tasks;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Runs NI Portable Configuration, which imports the additional (non-hardware) configuration.
    /// </summary>
    internal interface IPortableConfigurationRunner
    {
        /// <summary>
        /// Gets the path of the portable configuration executable, or an empty string when it is not installed.
        /// </summary>
        string PortableConfigurationExecutablePath { get; }

        /// <summary>
        /// Runs the executable with the arguments and returns its exit code.
        /// </summary>
        Task<int> ImportPortableConfigurationAsync(string executablePath, string arguments);
    }
}
