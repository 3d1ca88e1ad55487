/*
 * Locates the portable configuration executable through the 32-bit view of the local machine
 * registry and runs it as a windowless child process, completing a task with the process exit code
 * once it exits.
 */
using Microsoft.Win32;
using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <inheritdoc />
    internal class PortableConfigurationRunner : IPortableConfigurationRunner
    {
        private const string NipcExecutableName = @"nipcrunw.exe";
        private const string NipcRegistryPath = @"Software\National Instruments\Portable Configuration";
        private const string NipcPathRegistryKey = @"Path";

        /// <inheritdoc />
        public string PortableConfigurationExecutablePath
        {
            get
            {
                using var registry32Hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var registryKey = registry32Hive.OpenSubKey(NipcRegistryPath);
                // When the key is absent the empty string is returned, which
                // PortableConfigurationImporter tests to report that the tool is not found.
                if (registryKey is null)
                {
                    return string.Empty;
                }

                // The registry Path value names a folder, and the fixed executable name is
                // appended to it.
                return LongPath.Combine((string)registryKey.GetValue(NipcPathRegistryKey), NipcExecutableName);
            }
        }

        /// <inheritdoc />
        public async Task<int> ImportPortableConfigurationAsync(string executablePath, string arguments)
        {
            // Need an event-based mechanism to determine when the executable is finished using the temp files or else
            // intermittent access issues could occur
            var executableTask = new NITaskCompletionSource<int>(nameof(ImportPortableConfigurationAsync));
            using (var process = this.CreatePortableConfigurationProcess(executablePath, arguments))
            {
                // The task completes only from the Exited event, which is raised because
                // EnableRaisingEvents is set when the process is created.
                process.Exited += (sender, args) =>
                {
                    executableTask.TrySetResult(process.ExitCode);
                };

                process.Start();

                // The process is disposed only after the awaited exit code arrives, so it stays
                // alive while the handler reads ExitCode.
                return await executableTask.Task;
            }
        }

        private Process CreatePortableConfigurationProcess(string executablePath, string arguments)
        {
            return new()
            {
                EnableRaisingEvents = true, // Needed to get the Exited event
                StartInfo = new()
                {
                    FileName = executablePath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                },
            };
        }
    }
}
