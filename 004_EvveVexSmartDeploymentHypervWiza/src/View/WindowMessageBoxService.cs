/*
 * Implements IMessageBoxService by handing each message to MessageBox.Show with the window given
 * at construction as owner, so boxes open over that window rather than anywhere.
 */
using System.Windows;
using EvveVex.SmartDeployment.HypervWizard.Helper;

namespace EvveVex.SmartDeployment.HypervWizard.View
{
    /// <summary>
    /// Shows a view model's messages as message boxes owned by its window.
    /// </summary>
    public class WindowMessageBoxService : IMessageBoxService
    {
        private readonly Window _owner;

        public WindowMessageBoxService(Window owner)
        {
            _owner = owner;
        }

        public MessageBoxResult Show(string message, string caption)
        {
            return MessageBox.Show(_owner, message, caption);
        }

        /// <summary>
        /// The result names the button pressed, such as Yes or No when button offers them.
        /// </summary>
        public MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(_owner, message, caption, button, image);
        }
    }
}
