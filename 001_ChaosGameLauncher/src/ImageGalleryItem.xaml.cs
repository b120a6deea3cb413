using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace Chaos.GameLauncher
{
    /// <summary>
    /// The states that ImageGalleryItem.setState takes; each begins the storyboard "animation_" + state.
    /// </summary>
    public class ImageState
    {
        public const int Hand = 0;
        public const int Compress = 1;
        public const int CompressHand = 2;
        public const int BlurShow = 3;
        public const int BlurShowHand = 4;
        public const int Hide = 5;
        public const int HideHand = 6;
    }

    /// <summary>
    /// ImageGalleryItem.xaml 的交互逻辑
    /// </summary>
    public partial class ImageGalleryItem : UserControl
    {
        public ImageGalleryItem()
        {
            this.InitializeComponent();
        }

        // Using a DependencyProperty as the backing store for m_image_url.  This enables animation, styling, binding, etc...
        protected static readonly DependencyProperty _m_image_url =
            DependencyProperty.Register("m_image_url", typeof(string), typeof(ImageGalleryItem), null);
        // Using a DependencyProperty as the backing store for m_activity_image_url.  This enables animation, styling, binding, etc...
        protected static readonly DependencyProperty _m_activity_image_url =
            DependencyProperty.Register("m_activity_image_url", typeof(string), typeof(ImageGalleryItem), null);
        // Using a DependencyProperty as the backing store for m_website.  This enables animation, styling, binding, etc...
        protected static readonly DependencyProperty _m_website =
            DependencyProperty.Register("m_website", typeof(string), typeof(ImageGalleryItem), null);
        // Using a DependencyProperty as the backing store for m_text.  This enables animation, styling, binding, etc...
        protected static readonly DependencyProperty _m_text =
            DependencyProperty.Register("m_text", typeof(string), typeof(ImageGalleryItem), null);
        // Using a DependencyProperty as the backing store for m_desc.  This enables animation, styling, binding, etc...
        protected static readonly DependencyProperty _m_desc =
            DependencyProperty.Register("m_desc", typeof(string), typeof(ImageGalleryItem), null);

        public string m_image_url
        {
            get
            {
                return (string)GetValue(_m_image_url);
            }
            set
            {
                SetValue(_m_image_url, value);
            }
        }

        public string m_activity_image_url
        {
            get
            {
                return (string)GetValue(_m_activity_image_url);
            }
            set
            {
                SetValue(_m_activity_image_url, value);
            }
        }

        public string m_website
        {
            get
            {
                return (string)GetValue(_m_website);
            }
            set
            {
                SetValue(_m_website, value);
            }
        }

        public string m_text
        {
            get
            {
                return (string)GetValue(_m_text);
            }
            set
            {
                SetValue(_m_text, value);
            }
        }

        public string m_desc
        {
            get
            {
                return (string)GetValue(_m_desc);
            }
            set
            {
                SetValue(_m_desc, value);
            }
        }

        /// <summary>
        /// Stays -1 until setState is first called.
        /// </summary>
        public int m_state = -1;

        /// <summary>
        /// Passes this control's Name to the listener, then drops the hover highlight. Clicks on
        /// the activity window never reach here because onLinkMouseDown marks them handled.
        /// </summary>
        private void onCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(m_mouse_down_event != null)
            {
                m_mouse_down_event(this.Name);
            }

            m_content_highlight.Visibility = Visibility.Hidden;
        }

        private void onMouseLeave(object sender, MouseEventArgs e)
        {
            m_content_highlight.Visibility = Visibility.Hidden;
        }

        private void onMouseEnter(object sender, MouseEventArgs e)
        {
            // While the activity window shows, hovering gives no highlight and no sound.
            if (m_is_display_state)
            {
                return;
            }
            m_content_highlight.Visibility = Visibility.Visible;
            SoundService.playSound("mouseover");
        }

        private void onLinkMouseDown(object sender, MouseButtonEventArgs e)
        {
            // During the 0.2 s fade-out the window is still visible and clickable, so a click
            // there plays the sound but opens nothing.
            if(m_is_display_state)
            {
                UtilityService.openWebsite(m_website);
            }
            SoundService.playSound("click");
            e.Handled = true;
        }

        /// <summary>
        /// Enter makes the window visible, then fades its opacity from 0 to 1 over 0.2 s. Exit
        /// fades it to 0 and collapses it at 0.2 s. Setting the same value again replays the
        /// animation.
        /// </summary>
        public bool m_is_display_state {
            get {
                return _m_is_display_state;
            }
            set {
                if(value)
                {
                    m_content_highlight.Visibility = Visibility.Hidden;
                    ((Storyboard)this.FindResource("activity_enter_animation")).Begin();
                } else
                {
                    ((Storyboard)this.FindResource("activity_exit_animation")).Begin();

                }
                _m_is_display_state = value;
            }
        }

        /// <summary>
        /// Each ImageState value has its storyboard (animation_0 to animation_6). FindResource
        /// throws for any other state, and by then m_state already holds it.
        /// </summary>
        public void setState(int state)
        {
            m_state = state;

            Storyboard animation = (Storyboard)this.FindResource("animation_" + state.ToString());

            animation.Begin();
        }

        /// <summary>
        /// Receives the tile's Name on click; null means nobody listens.
        /// </summary>
        public Action<string> m_mouse_down_event = null;

        private bool _m_is_display_state;
    }
}
