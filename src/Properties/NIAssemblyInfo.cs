#nullable enable
namespace NationalInstruments.Internal
{
    /// <summary>
    /// Common file containing the assembly's version.
    /// </summary>
    internal class NIAssemblyInfo
    {
        /// <summary>
        /// Version of this NationalInstruments.SystemApi.Importer assembly.
        /// </summary>
        public const string Version = "9.0.0.0";

        /// <summary>
        /// File version used for resource files.
        /// </summary>
        public const string ReadableFileVersion = "9.10.0f685";

        /// <summary>
        /// A file version that follows OS specification.
        /// </summary>
        public const string FileVersion = "9.10.0.49837";

        /// <summary>
        /// Product version used for installer.
        /// </summary>
        public const string ProductVersion = "2023 Q4";

        /// <summary>
        /// File build year.
        /// </summary>
        public const int FileBuildYear = 2023;
    }
}
