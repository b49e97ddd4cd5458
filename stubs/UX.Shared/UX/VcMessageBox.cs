// Stand-in for the host API (VisualComponents.UX.Shared): the host's themed message box. Without the host's
// theme it shows the plain WPF MessageBox (the `theme` flag has no effect here).
using System.Windows;

namespace VisualComponents.UX.Shared
{
    public static class VcMessageBox
    {
        public static MessageBoxResult Show(string message, bool theme)
        {
            return MessageBox.Show(message);
        }

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, bool theme)
        {
            return MessageBox.Show(message, caption, button);
        }

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image, bool theme)
        {
            return MessageBox.Show(message, caption, button, image);
        }
    }
}
