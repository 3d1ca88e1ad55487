namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    /// <summary>
    /// The mapping of an item of the import file to its destination in this system.
    /// </summary>
    public interface IImportItemMapping
    {
        /// <summary>
        /// Gets the item of the import file.
        /// </summary>
        ImportItemModel Source { get; }

        /// <summary>
        /// Gets the destination: an item of this system, <see cref="ItemModel.Simulate"/>, <see cref="ItemModel.Omit"/>, or null when there is none.
        /// </summary>
        ItemModel? Destination { get; }

        /// <summary>
        /// Sets the validity of the mapping, with the message of a failed validation.
        /// </summary>
        void SetValidity(ImportItemValidity validity, string? message);
    }

    /// <summary>
    /// The validity of an <see cref="IImportItemMapping"/>.
    /// </summary>
    public enum ImportItemValidity
    {
        /// <summary>
        /// The first member is the enum's default value, so an unset validity reads as NoMapping.
        /// </summary>
        NoMapping,
        /// <summary>
        /// The three Valid members differ by destination: an item of this system, Omit, or
        /// Simulate.
        /// </summary>
        ValidMapping,
        ValidOmitted,
        ValidSimulated,
        DuplicateMapping,
        MissingDriver,
        FailedValidation,
    }
}
