/*
 * Defines a choice that keeps a separate popup label beside its main label and passes no image to
 * its base.
 */
using NationalInstruments.Core;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    internal class ImportItemChoice : ChoiceCommandParameterChoice
    {
        /// <summary>
        /// Each choice made here gets its own new object as its value and uses one label for both
        /// texts.
        /// </summary>
        public ImportItemChoice(string label)
            : this(new object(), label, label)
        {
        }

        public ImportItemChoice(object value, string label, string labelForPopup)
            : base(value, (PlatformImage)null, label)
        {
            LabelForPopup = labelForPopup;
        }

        public string LabelForPopup { get; }
    }
}
