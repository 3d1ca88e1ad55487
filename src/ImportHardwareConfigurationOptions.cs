using System;
using System.IO;
using System.Threading.Tasks;
using NationalInstruments.SystemApi;

namespace NationalInstruments.ImportHardwareConfiguration
{
    /// <summary>
    /// The options with which the host starts an import.
    /// </summary>
    public class ImportHardwareConfigurationOptions
    {
        /// <summary>
        /// Starts as a completed no-op, so callers can await the action without a null check.
        /// </summary>
        private Func<Task> _refreshHardwareAction = () => Task.CompletedTask;

        /// <summary>
        /// The path is stored as given. The file is read only when the controller initializes, so
        /// an unreadable file surfaces then as a user-visible error.
        /// </summary>
        public ImportHardwareConfigurationOptions(string importFilePath)
        {
            ImportFilePath = importFilePath;
        }

        /// <summary>
        /// Gets the path of the hardware configuration file to import.
        /// </summary>
        public string ImportFilePath { get; }

        /// <summary>
        /// Gets the name of the hardware configuration file.
        /// </summary>
        public string ConfigurationFileName => Path.GetFileName(ImportFilePath);

        /// <summary>
        /// Gets or sets when the user resolves conflicts.
        /// </summary>
        public ConflictResolutionInteractionMode InteractionBehavior { get; set; }

        /// <summary>
        /// Gets or sets when the dialog closes by itself.
        /// </summary>
        public ExitMode ExitBehavior { get; set; }

        /// <summary>
        /// Gets or sets whether the import merges into or replaces the configuration of this system.
        /// </summary>
        public ImportMode ImportBehavior { get; set; }

        /// <summary>
        /// Gets or sets whether a failed import is retried.
        /// </summary>
        public bool RetryOnFailure { get; set; }

        /// <summary>
        /// Gets or sets the host's action that refreshes its view of the hardware after an import; never null.
        /// </summary>
        public Func<Task> RefreshHardwareAction
        {
            get => _refreshHardwareAction;
            // Assigning null falls back to the no-op, which keeps the getter's result non-null.
            set => _refreshHardwareAction = value ?? (() => Task.CompletedTask);
        }

        /// <summary>
        /// Gets or sets the host's action that shows its dialog for adding hardware, or null when it has none.
        /// </summary>
        public Action ShowAddHardwareDialogAction { get; set; }

        /// <summary>
        /// Gets or sets the host's test of whether an item can be simulated, or null.
        /// </summary>
        public Predicate<IReadOnlyPropertyBag> CanSimulatePropertyBagPredicate { get; set; }

        /// <summary>
        /// Gets or sets the host's lookup of the display name of a non-hardware item type, or null.
        /// </summary>
        public Func<Guid, string> NonHardwareTypeNameLookup { get; set; }
    }

    /// <summary>
    /// When the user resolves the conflicts of an import.
    /// </summary>
    public enum ConflictResolutionInteractionMode
    {
        /// <summary>Never: the import runs with the default choices.</summary>
        None,

        /// <summary>When the import fails.</summary>
        OnFailure,

        /// <summary>Always, before the import.</summary>
        Force,
    }

    /// <summary>
    /// When the import dialog closes by itself.
    /// </summary>
    public enum ExitMode
    {
        /// <summary>
        /// The dialog stays open until the user closes it.
        /// </summary>
        Never,
        /// <summary>
        /// The dialog closes by itself only after a successful import.
        /// </summary>
        Success,
        /// <summary>
        /// The dialog closes by itself after any import, whether it succeeded or not.
        /// </summary>
        Always,
    }
}
