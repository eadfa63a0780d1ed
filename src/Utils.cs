/*
 * Host hooks for the services. The static App is the main application, used as dialog owner and
 * context holder. TAMessageBox takes the title before the text, the reverse of MessageBox.Show.
 * NotifyNoDialog raises the static Notified event.
 */
using System;
using System.Windows.Forms;
using CalroVex.PublicInterfaces.Utils.Enums;

namespace CalroVex.Utils
{
    public class MainApp : ApplicationContext
    {
        public static MainApp App { get; set; }
    }

    public interface IDocViewApp
    {
        string CurrentContext { get; set; }
    }

    public static class TAMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string title, string text, MessageBoxButtons buttons, MessageBoxIcon icon, string helpKeyword)
        {
            return MessageBox.Show(owner, text, title, buttons, icon);
        }
    }

    public static class MainAppNotify
    {
        // The main application shows each notification without a dialog.
        public static event Action<NotificationLevel, int, string> Notified;

        public static void NotifyNoDialog(NotificationLevel level, int durationMs, string text, object source, bool playSound)
        {
            // With no subscriber nothing happens; source and playSound are not passed on.
            Notified?.Invoke(level, durationMs, text);
        }
    }
}
