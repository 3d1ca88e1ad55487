/*
 * Clears keyboard focus when its trigger fires on the attached ComboBox, ignoring the trigger
 * parameter.
 */
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Input;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    public class ClearFocusTriggerAction : TriggerAction<ComboBox>
    {
        protected override void Invoke(object parameter)
        {
            Keyboard.ClearFocus();
        }
    }
}
