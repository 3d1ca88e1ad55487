using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NationalInstruments.Core;
using NationalInstruments.Restricted.ImportHardwareConfiguration.Resources;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// Writes the import report.
    /// </summary>
    public class ImportLogger
    {
        /// <summary>
        /// An indent level of 2 gives 8 leading spaces.
        /// </summary>
        private const int SpacesPerIndent = 4;

        private readonly StringBuilder _report = new StringBuilder();
        private int _indentLevel;

        /// <summary>
        /// Gets the report of the most recent import/retry.
        /// </summary>
        public string Report => _report.ToString();

        /// <summary>
        /// Writes an empty line to the report.
        /// </summary>
        public void WriteLine()
        {
            // Blank lines carry no indentation.
            _report.AppendLine();
        }

        /// <summary>
        /// Writes a line to the report at the current indentation.
        /// </summary>
        public void WriteLine(string text)
        {
            _report.Append(' ', _indentLevel * SpacesPerIndent).AppendLine(text);
        }

        /// <summary>
        /// Indents the lines written until the returned object is disposed.
        /// </summary>
        public IDisposable Indent()
        {
            // Nested Indent calls stack, so dispose them in reverse order to restore each level.
            _indentLevel++;
            return new DisposeAction(() => _indentLevel--);
        }

        /// <summary>
        /// Writes a line to the diagnostic trace; it is not part of the report.
        /// </summary>
        public void LogInternal(string text)
        {
            // Goes to the Trace listeners only and is never added to the report.
            Trace.WriteLine(text);
        }

        /// <summary>
        /// Writes an error that stopped the import to the report.
        /// </summary>
        public void ReportCritical(string message)
        {
            WriteLine(LocalizedStrings.ReportLabel_Error + message);
        }

        /// <summary>
        /// Starts the report afresh for the next import.
        /// </summary>
        public void PrepareReportForRetry()
        {
            // Clears only the text, so the next report starts empty.
            _report.Clear();
        }

        /// <summary>
        /// Saves the report to a file.
        /// </summary>
        public void SaveReport(string filePath)
        {
            // Replaces any existing file at filePath.
            File.WriteAllText(filePath, Report);
        }
    }
}
