/*
 * Shows a small modal message box owned by another window, with the headline colored by the
 * message kind. Show builds, fills and opens the dialog in one call, and returns once the user
 * closes it with OK.
 */
using System.Windows;
using System.Windows.Media;

namespace JallaTo.UI
{
    public partial class GarbevelMessageWindow : Window
    {
        public GarbevelMessageWindow()
        {
            WpfBootstrap.EnsureApplication();
            InitializeComponent();
        }

        public static void Show(Window owner, string headline, string message, GarbevelMessageKind kind = GarbevelMessageKind.Info)
        {
            var dialog = new GarbevelMessageWindow
            {
                Owner = owner,
                Title = "Melnomex — Upload 3D model"
            };

            if (owner == null)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            dialog.TxtHeadline.Text = headline ?? "";
            dialog.TxtMessage.Text = message ?? "";
            // Info, and any value not handled in the switch, keeps the GarbevelInk brush.
            // FindResource throws if a key is missing from the dialog's resources.
            Brush accent = (Brush)dialog.FindResource("GarbevelInk");
            switch (kind)
            {
                case GarbevelMessageKind.Success:
                    accent = (Brush)dialog.FindResource("GarbevelSuccess");
                    break;
                case GarbevelMessageKind.Warning:
                    accent = (Brush)dialog.FindResource("GarbevelWarning");
                    break;
                case GarbevelMessageKind.Error:
                    accent = (Brush)dialog.FindResource("GarbevelError");
                    break;
            }

            dialog.TxtHeadline.Foreground = accent;
            // ShowDialog blocks until OK or the window frame closes the dialog.
            dialog.ShowDialog();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    public enum GarbevelMessageKind
    {
        Info,
        Success,
        Warning,
        Error
    }
}
