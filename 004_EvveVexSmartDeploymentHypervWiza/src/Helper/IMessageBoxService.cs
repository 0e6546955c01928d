/*
 * Lets callers show a message box with a caption, optionally choosing the buttons and the icon,
 * and get back the result.
 */
using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard.Helper
{
    public interface IMessageBoxService
    {
        MessageBoxResult Show(string message, string caption);
        MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image);
    }
}
