/*
 * Runs up to four gallery items as an auto-advancing carousel. start arms a timer and selects the
 * first item, each timer tick moves the selection to the next visible item, and a mouse-down on an
 * item selects it directly. Every selection goes through onImageItemClick, which sets all four
 * items' visual states and display flags and then restarts the timer, so a click delays the next
 * automatic step by a full interval. m_image_item_list fixes the order used for advancing, and
 * m_image_count decides when the interval lengthens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Chaos.GameLauncher
{
    public partial class ImageGallery : UserControl
    {
        /// <summary>
        /// Announcement data exposed for XAML binding; it is registered with no metadata, so it has
        /// no default value and no change callback.
        /// </summary>
        public ObservableCollection<AnnouncementInfo> m_announcement_with_image_list
        {
            get { return (ObservableCollection<AnnouncementInfo>)GetValue(_m_announcement_with_image_list); }
            set { SetValue(_m_announcement_with_image_list, value); }
        }
        protected static readonly DependencyProperty _m_announcement_with_image_list =
            DependencyProperty.Register("m_announcement_with_image_list",
            typeof(ObservableCollection<AnnouncementInfo>), typeof(ImageGallery), null);

        /// <summary>
        /// The order of this list is the carousel order, and nextAnnouncementImage advances by
        /// index within it, so it must stay item 1 to item 4.
        /// </summary>
        List<ImageGalleryItem> m_image_item_list = new List<ImageGalleryItem>();
        private ImageGalleryItem m_current_image_item;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread; the 1000 ms interval holds
        /// until the last loaded image is reached, after which it becomes 5000 ms.
        /// </summary>
        Timer m_change_announcement_with_image_timer = new Timer(1000);

        /// <summary>
        /// Number of images actually loaded; the item at index m_image_count - 1 counts as the last
        /// one when the interval is lengthened.
        /// </summary>
        int m_image_count;

        public ImageGallery()
        {
            this.InitializeComponent();

            m_image_item_list.Add(m_image_item_1);
            m_image_item_list.Add(m_image_item_2);
            m_image_item_list.Add(m_image_item_3);
            m_image_item_list.Add(m_image_item_4);

            // All four items share one handler, which tells them apart by Name.
            m_image_item_1.m_mouse_down_event += onImageItemClick;
            m_image_item_2.m_mouse_down_event += onImageItemClick;
            m_image_item_3.m_mouse_down_event += onImageItemClick;
            m_image_item_4.m_mouse_down_event += onImageItemClick;
        }

        /// <summary>
        /// May be called again on each announcement load: the Elapsed handler is removed before it
        /// is added, so the timer never holds it twice.
        /// </summary>
        public void start(int image_count)
        {
            m_image_count = image_count;

            // Removing before adding keeps exactly one subscription across repeated calls.
            m_change_announcement_with_image_timer.Elapsed -= onChangeAnnouncementWithImageTimerElapsed;
            m_change_announcement_with_image_timer.Elapsed += onChangeAnnouncementWithImageTimerElapsed;
            m_change_announcement_with_image_timer.Start();

            // Selecting item 1 also restarts the timer, so the first automatic step comes one full
            // interval after start.
            onImageItemClick(m_image_item_1.Name);
        }

        private void onImageItemClick(string name)
        {
            // Each item has a base look (Hand, Compress, BlurShow, Hide); the items up to and
            // including the selected one take their Hand variant, the rest keep the plain one, and
            // item 1 is Hand in every case. Only the selected item has m_is_display_state set.
            if (name == m_image_item_1.Name)
            {
                m_image_item_1.setState(ImageState.Hand);
                m_image_item_2.setState(ImageState.Compress);
                m_image_item_3.setState(ImageState.BlurShow);
                m_image_item_4.setState(ImageState.Hide);

                m_image_item_1.m_is_display_state = true;
                m_image_item_2.m_is_display_state = false;
                m_image_item_3.m_is_display_state = false;
                m_image_item_4.m_is_display_state = false;

                m_current_image_item = m_image_item_1;
            }
            else if (name == m_image_item_2.Name)
            {
                m_image_item_1.setState(ImageState.Hand);
                m_image_item_2.setState(ImageState.CompressHand);
                m_image_item_3.setState(ImageState.BlurShow);
                m_image_item_4.setState(ImageState.Hide);

                m_image_item_1.m_is_display_state = false;
                m_image_item_2.m_is_display_state = true;
                m_image_item_3.m_is_display_state = false;
                m_image_item_4.m_is_display_state = false;

                m_current_image_item = m_image_item_2;
            }
            else if (name == m_image_item_3.Name)
            {
                m_image_item_1.setState(ImageState.Hand);
                m_image_item_2.setState(ImageState.CompressHand);
                m_image_item_3.setState(ImageState.BlurShowHand);
                m_image_item_4.setState(ImageState.Hide);

                m_image_item_1.m_is_display_state = false;
                m_image_item_2.m_is_display_state = false;
                m_image_item_3.m_is_display_state = true;
                m_image_item_4.m_is_display_state = false;

                m_current_image_item = m_image_item_3;
            }
            else if (name == m_image_item_4.Name)
            {
                m_image_item_1.setState(ImageState.Hand);
                m_image_item_2.setState(ImageState.CompressHand);
                m_image_item_3.setState(ImageState.BlurShowHand);
                m_image_item_4.setState(ImageState.HideHand);

                m_image_item_1.m_is_display_state = false;
                m_image_item_2.m_is_display_state = false;
                m_image_item_3.m_is_display_state = false;
                m_image_item_4.m_is_display_state = true;

                m_current_image_item = m_image_item_4;
            }

            // Stop followed by Start resets the countdown; a name matching no item changes no
            // state but still resets it.
            m_change_announcement_with_image_timer.Stop();
            m_change_announcement_with_image_timer.Start();
        }

        void onChangeAnnouncementWithImageTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The items are WPF elements owned by the UI thread, so the tick is marshalled through
            // the Dispatcher before any item is touched.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                nextAnnouncementImage();
            }));
        }

        private void nextAnnouncementImage()
        {
            // The search starts just after the current item and skips items that are not Visible.
            int idx = m_image_item_list.IndexOf(m_current_image_item) + 1;
            while (idx < m_image_item_list.Count)
            {
                if (m_image_item_list[idx].Visibility == System.Windows.Visibility.Visible)
                {
                    // With m_image_count 3 and items 1–3 visible: item 1 shows for 1 s, item 2 for
                    // 1 s, and when index 2 is selected the interval becomes 5000 ms.
                    if (idx == this.m_image_count - 1)
                    {
                        m_change_announcement_with_image_timer.Interval = 5000;
                    }
                    onImageItemClick(m_image_item_list[idx].Name);
                    break;
                }

                ++idx;
            }
            // No visible item was found after the current one, so the carousel wraps to item 1
            // even if it is hidden and keeps the 5000 ms interval.
            if (idx == m_image_item_list.Count)
            {
                m_change_announcement_with_image_timer.Interval = 5000;
                idx = 0;
                onImageItemClick(m_image_item_list[idx].Name);
            }
        }
    }
}
