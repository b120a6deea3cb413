/*
 * Hosts a WebBrowser in a separate window sized to a placement element and kept at a fixed offset
 * from its owner window. The owner is attached when it becomes visible, and each owner move
 * repositions the overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Chaos.GameLauncher
{
    /// <summary>
    /// Interaction logic for WebBrowserOverlay.xaml
    /// </summary>
    public partial class WebBrowserOverlay : Window
    {
        FrameworkElement m_placement_target;
        Window m_owner;

        public WebBrowser WebBrowser
        {
            get { return m_wb; }
        }

        public WebBrowserOverlay(Window owner, FrameworkElement placement_target)
        {
            this.InitializeComponent();
            m_owner = owner;
            m_placement_target = placement_target;
            // Only moves trigger an update; owner resizes do not.
            owner.LocationChanged += (e, x) =>
                {
                    onSizeLocationChanged();
                };
            if (owner.IsVisible)
            {
                this.Owner = owner;
                // Returning here skips the visibility handler, since Owner is already set.
                return;
            }
            owner.IsVisibleChanged += (e, x) =>
                {
                    if (owner.IsVisible)
                    {
                        this.Owner = owner;
                    }
                };
        }

        void onSizeLocationChanged()
        {
            this.Height = m_placement_target.Height;
            this.Width = m_placement_target.Width;
            this.Left = m_owner.Left + 515;
            this.Top = m_owner.Top + 125;
        }
    }
}
