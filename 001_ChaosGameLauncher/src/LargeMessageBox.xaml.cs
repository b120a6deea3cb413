/*
 * Shows a message window that closes from its button and can be dragged by holding the left mouse
 * button anywhere on it.
 */
using System.Windows;
using System.Windows.Input;

namespace Chaos.GameLauncher
{
    public partial class LargeMessageBox : Window
    {
        public LargeMessageBox()
        {
            this.InitializeComponent();
        }

        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void onWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
