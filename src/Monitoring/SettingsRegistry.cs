/*
 * Shows a modal Windows Forms error box with a single OK button; the call blocks until the user
 * closes it.
 */
using System.Windows.Forms;

namespace Monitoring
{
    internal static class SettingsRegistry
    {
        public static void ShowError(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
