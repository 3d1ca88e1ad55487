namespace NationalInstruments.ImportHardwareConfiguration.Controls
{
    /// <summary>
    /// The states of the import dialog.
    /// </summary>
    public enum ImportDialogState
    {
        /// <summary>Validation or an import is running.</summary>
        OperationInProgress,

        /// <summary>The user chooses where each item goes.</summary>
        ConflictResolution,

        /// <summary>The report of the import is shown.</summary>
        Results,
    }
}
