using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;
using NationalInstruments.SystemApi.Hardware;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Runs the portable configuration executable through the runner to import a file onto the
    /// local machine. It then reads the detailed report the executable writes to a temporary file.
    /// </summary>
    internal class PortableConfigurationImporter
    {
        private IPortableConfigurationRunner _runner;

        // Parameters passed into portable configuration
        private const string ConstantArgumentFlags = "-ni -silent -failIfNoItems -srcIsFile";
        /// <summary>
        /// The import target, placed on the command line after the source file path.
        /// </summary>
        private const string ImportDestination = "localhost";

        // Return codes of portable configuration that mean no source items were recognized,
        // the second one being a misleading code returned in that case
        private const int NoSourceItemsErrorCode = -2147220454;
        /// <summary>
        /// Treated the same as NoSourceItemsErrorCode in ResolveErrorCodeToString, so both give the
        /// same message.
        /// </summary>
        private const int MisleadingNoExpertsInstalledErrorCode = -2147024882;

        public PortableConfigurationImporter(IPortableConfigurationRunner runner)
        {
            _runner = runner;
        }

        /// <summary>
        /// Performs the import using portable configuration.
        /// </summary>
        /// <param name="nceFilePath">
        /// The path of the file to import.
        /// </param>
        /// <returns>
        /// The <see cref="HardwareOperationResult"/> of the import.
        /// </returns>
        public async Task<HardwareOperationResult> PerformImportAsync(string nceFilePath)
        {
            Verifier.VerifyArgumentIsNotNullOrEmpty(nceFilePath, nameof(nceFilePath));

            // A random name in the temp directory gives each import its own report file. The file
            // is deleted once it has been read.
            var resultsFileName = LongPath.Combine(TempFileManagement.TempDirectoryPath, LongPath.GetRandomFileName());

            // Prepare arguments to run the portable configuration executable with
            var arguments = $@"{ConstantArgumentFlags} ""{nceFilePath}"" {ImportDestination} -details ""{resultsFileName}""";
            var executablePath = this._runner.PortableConfigurationExecutablePath;
            // Checked before launching, so a missing path returns -1 with a not-found message and
            // no process is started.
            if (string.IsNullOrEmpty(executablePath))
            {
                return new HardwareOperationResult(-1, LocalizedStrings.PortableConfigurationNotFoundInRegistry);
            }

            try
            {
                // A Win32Exception from starting the process is caught below and reported as -1
                // with the generic import error.
                var returnCode = await this._runner.ImportPortableConfigurationAsync(executablePath, arguments);

                var importResult = ReadPortableConfigurationReport(resultsFileName, returnCode);
                // Runs even when the report could not be read, because read failures are caught
                // inside ReadPortableConfigurationReport.
                DeleteTempFile(resultsFileName);
                return importResult;
            }
            catch (Win32Exception)
            {
                // Exception thrown if started process cannot access the file
                return new HardwareOperationResult(-1, LocalizedStrings.PortableConfigurationImportError);
            }
        }

        // The first 8 bytes of the NIPC text report define the ReturnValue
        private HardwareOperationResult ReadPortableConfigurationReport(string reportFileName, int returnCode)
        {
            try
            {
                using (var portableConfigReport = new StreamReader(reportFileName))
                {
                    // Skips the 8-byte return value header, so only the detail text after it is
                    // read.
                    portableConfigReport.BaseStream.Seek(8, SeekOrigin.Begin);
                    var detailedResults = portableConfigReport.ReadToEnd();

                    // If the nipcrunw executable did not finish running, provide an explanation for why the import was not successful
                    if (string.IsNullOrEmpty(detailedResults) && returnCode < 0)
                    {
                        // A substitute message is used only when the report is empty and the code
                        // is negative. A negative code that comes with report text keeps that
                        // text.
                        detailedResults = ResolveErrorCodeToString(returnCode);
                    }

                    // The result carries the executable's return code, not the value in the report
                    // header.
                    return new HardwareOperationResult(returnCode, detailedResults);
                }
            }
            catch (IOException)
            {
                // Exception thrown because file could not be read
                return new HardwareOperationResult(-1, LocalizedStrings.PortableConfigurationImportError);
            }
        }

        /// <summary>
        /// Both no-source-items codes map to one message. Any other code becomes the status label
        /// followed by the number in decimal.
        /// </summary>
        private static string? ResolveErrorCodeToString(int errorCode)
        {
            if (errorCode == NoSourceItemsErrorCode || errorCode == MisleadingNoExpertsInstalledErrorCode)
            {
                return LocalizedStrings.ImportFailedNoSourceItemsRecognized;
            }
            else
            {
                return LocalizedStrings.MaxReportLabel_StatusCode + errorCode.ToString();
            }
        }

        private void DeleteTempFile(string fileName)
        {
            try
            {
                // An IOException is ignored so that a locked temporary file does not turn a
                // finished import into a failure.
                LongPathFile.Delete(fileName);
            }
            catch (IOException)
            {
                // File was inaccessible, do nothing
            }
        }
    }
}
