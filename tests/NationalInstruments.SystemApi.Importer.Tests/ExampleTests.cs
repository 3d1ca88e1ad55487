using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace NationalInstruments.SystemApi.Importer.Tests
{
    /// <summary>
    /// Runs the example host program on its sample files, with their system as this machine.
    /// </summary>
    public class ExampleTests
    {
        /// <summary>
        /// The example program reads its input files from this folder, which is copied next to the
        /// test assembly.
        /// </summary>
        private static readonly string SampleFolder = Path.Combine(AppContext.BaseDirectory, "example");

        private static (int ExitCode, string Output) RunExample(string systemFile, params string[] args)
        {
            // Keep the real console writer so the finally block can put it back even if the
            // example throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // This variable makes the example use the given sample file as this machine's
            // hardware. It is cleared in the finally block so later tests start without it.
            Environment.SetEnvironmentVariable("NI_SIMULATED_SYSTEM", Path.Combine(SampleFolder, systemFile));
            try
            {
                // The example is started through its entry point with the given arguments. The
                // cast requires that entry point to return an int exit code.
                var exitCode = (int)Assembly.Load("NationalInstruments.SystemApi.Importer.Example").EntryPoint.Invoke(null, new object[] { args });
                return (exitCode, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("NI_SIMULATED_SYSTEM", null);
            }
        }

        [Fact]
        public void SampleFile_ImportsWithALineForEveryItem()
        {
            var (exitCode, output) = RunExample("SampleSystem.xml", Path.Combine(SampleFolder, "SampleConfiguration.xml"));

            Assert.Equal(0, exitCode);
            Assert.Contains("SampleConfiguration.xml: Results", output);
            Assert.Contains("Item: NI PXIe-1082 (PXI1). Serial number: 01A2B3C4", output);
            Assert.Contains("Item: Slot 2: NI PXIe-4139 (SMU1). Serial number: 01C0FFEE", output);
            Assert.Contains("Item: Slot 3: NI PXIe-5171 (Scope1). Serial number: 01D00D00", output);
            Assert.Contains("Item: USB-6001 (DAQ1). Serial number: 1F2E3D4C", output);
            Assert.Contains("Added a simulated device." + Environment.NewLine + "        Item: NI PXI-4071 (DMM1)", output);
        }

        [Fact]
        public void MisspeltFiles_PrintTheUserVisibleErrorAndExitNonZero()
        {
            // "SampleConfigration.xml" is misspelt on purpose, so the import file cannot be read.
            var (exitCode, output) = RunExample("SampleSystem.xml", Path.Combine(SampleFolder, "SampleConfigration.xml"), "Force");
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: The import file could not be read: ", output);

            (exitCode, output) = RunExample("SampleSystm.xml", Path.Combine(SampleFolder, "SampleConfiguration.xml"));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: The hardware on this system could not be discovered.", output);
        }
    }
}
