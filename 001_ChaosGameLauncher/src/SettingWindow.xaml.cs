/*
 * Backs a settings dialog for render options and download speed. The constructor loads an XML
 * render config into the combo boxes, creating missing elements with defaults and saving the file
 * back. Later, the graphics selection handlers rewrite the same file, while the speed handler sets
 * a rate on the update service and touches no file. loadFromConfig runs before the Loaded event,
 * so the m_is_loaded flag makes the selection handlers ignore the indexes it sets during
 * construction. Closing the window only hides it, so one instance keeps its state between
 * showings.
 */
using System;
using System.Xml;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;

namespace Chaos.GameLauncher
{
    /// <summary>
    /// SettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// The path must be stored before loadFromConfig, which reads it; loadFromConfig also needs
        /// the combos that InitializeComponent creates.
        /// </summary>
        public SettingWindow(string render_config_path)
        {
            m_render_config_path = render_config_path;
            InitializeComponent();
            this.loadFromConfig();

            // The graphics API choice is shown only when the reported OS major version is 10 or
            // higher; Hidden, unlike Collapsed, keeps its layout space.
            m_graphics_api_label.Visibility  = ( Environment.OSVersion.Version.Major >= 10 ) ? Visibility.Visible : Visibility.Hidden;
            GraphicsAPIComboBox .Visibility  = ( Environment.OSVersion.Version.Major >= 10 ) ? Visibility.Visible : Visibility.Hidden;
        }


        /// <summary>
        /// Aligns the text of the five labels and five combo boxes to the right for right-to-left
        /// display, or to the left otherwise.
        /// </summary>
        public void setRightToLeftDisplay(bool right_to_left_display)
        {
            if ( right_to_left_display )
            {
                m_display_mode_label            .HorizontalContentAlignment = HorizontalAlignment.Right;
                m_monitor_label                 .HorizontalContentAlignment = HorizontalAlignment.Right;
                m_resolution_label              .HorizontalContentAlignment = HorizontalAlignment.Right;
                m_graphics_api_label            .HorizontalContentAlignment = HorizontalAlignment.Right;
                m_download_speed_label          .HorizontalContentAlignment = HorizontalAlignment.Right;

                WindowComboBox                  .HorizontalContentAlignment = HorizontalAlignment.Right;
                MonitorComboBox                 .HorizontalContentAlignment = HorizontalAlignment.Right;
                GraphicsAPIComboBox             .HorizontalContentAlignment = HorizontalAlignment.Right;
                ResolutionComboBox              .HorizontalContentAlignment = HorizontalAlignment.Right;
                DownloadSpeedLimitComboBox      .HorizontalContentAlignment = HorizontalAlignment.Right;
            }
            else
            {
                m_display_mode_label            .HorizontalContentAlignment = HorizontalAlignment.Left;
                m_monitor_label                 .HorizontalContentAlignment = HorizontalAlignment.Left;
                m_resolution_label              .HorizontalContentAlignment = HorizontalAlignment.Left;
                m_graphics_api_label            .HorizontalContentAlignment = HorizontalAlignment.Left;
                m_download_speed_label          .HorizontalContentAlignment = HorizontalAlignment.Left;

                WindowComboBox                  .HorizontalContentAlignment = HorizontalAlignment.Left;
                MonitorComboBox                 .HorizontalContentAlignment = HorizontalAlignment.Left;
                GraphicsAPIComboBox             .HorizontalContentAlignment = HorizontalAlignment.Left;
                ResolutionComboBox              .HorizontalContentAlignment = HorizontalAlignment.Left;
                DownloadSpeedLimitComboBox      .HorizontalContentAlignment = HorizontalAlignment.Left;
            }
        }


        private void onGraphicsQualitySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections set by loadFromConfig during construction arrive before m_is_loaded is
            // set and are ignored here, so they do not trigger a second save.
            if (m_is_loaded == false)
            {
                return;
            }

            this.saveToConfig();
        }

        private void onGraphicsAPISelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_is_loaded == false)
            {
                return;
            }

            this.saveToConfig();
            // Saves first, then shows the warning for any index other than 0, which includes D3D12
            // at index 1.
            if (GraphicsAPIComboBox.SelectedIndex != 0)
            {
                MessageService.showErrorMessage("graphics_api_warning", "warning", "");
            }
        }


        /// <summary>
        /// Rebuilds render_setting from the current combo indexes. An existing file is loaded first
        /// so unrelated elements survive, and each of the five managed elements is created if
        /// missing, then overwritten below. Unlike loadFromConfig, a file that fails to parse is
        /// not deleted here; Load throws to the caller.
        /// </summary>
        public void saveToConfig()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            if (File.Exists(m_render_config_path))
            {
                doc.Load(m_render_config_path);
            }

            // The indexer finds the document element by name; it is null for a new or empty
            // document.
            XmlElement elem_root                = doc[  "render_setting"   ];
            if (elem_root == null)
            {
                elem_root = doc.CreateElement("render_setting");
                doc.AppendChild(elem_root);
            }

            XmlElement elem_is_fullscreen       = elem_root[    "is_fullscreen"    ];
            if (elem_is_fullscreen == null)
            {
                elem_is_fullscreen = doc.CreateElement("is_fullscreen");
                elem_is_fullscreen.InnerText = "0";
                elem_root.AppendChild(elem_is_fullscreen);
            }


            XmlElement elem_monitor_index       = elem_root[    "monitor_index"    ];
            if (elem_monitor_index == null)
            {
                elem_monitor_index = doc.CreateElement("monitor_index");
                elem_monitor_index.InnerText = "0";
                elem_root.AppendChild(elem_monitor_index);
            }


            XmlElement elem_graphics_api        = elem_root[    "graphics_backend" ];
            if (elem_graphics_api == null)
            {
                elem_graphics_api = doc.CreateElement("graphics_backend");
                elem_graphics_api.InnerText = "D3D11";
                elem_root.AppendChild(elem_graphics_api);
            }

            XmlElement elem_window_width        = elem_root[    "window_width"     ];
            if (elem_window_width == null)
            {
                elem_window_width = doc.CreateElement("window_width");
                // These screen-size defaults only make sure the element exists; the resolution
                // mapping below always overwrites width and height.
                elem_window_width.InnerText = SystemParameters.PrimaryScreenWidth.ToString();
                elem_root.AppendChild(elem_window_width);
            }

            XmlElement elem_window_height       = elem_root[    "window_height"    ];
            if (elem_window_height == null)
            {
                elem_window_height = doc.CreateElement("window_height");
                elem_window_height.InnerText = SystemParameters.PrimaryScreenHeight.ToString();
                elem_root.AppendChild(elem_window_height);
            }


            // Indexes 0, 1 and 2 are written as the same digits. Any other index, such as -1 for
            // no selection, writes "1", whereas loadFromConfig reads unknown text as index 0.
            if (WindowComboBox.SelectedIndex == 0)
            {
                elem_is_fullscreen.InnerText = "0";
            }
            else if (WindowComboBox.SelectedIndex == 1)
            {
                elem_is_fullscreen.InnerText = "1";
            }
            else if (WindowComboBox.SelectedIndex == 2)
            {
                elem_is_fullscreen.InnerText = "2";
            }
            else
            {
                elem_is_fullscreen.InnerText = "1";
            }


            // Only two monitor values exist: index 0 writes "0", anything else writes "1".
            if (MonitorComboBox.SelectedIndex == 0)
            {
                elem_monitor_index.InnerText = "0";
            }
            else
            {
                elem_monitor_index.InnerText = "1";
            }


            // Index 1 writes D3D12; every other index, including 0 and -1, writes D3D11.
            if (GraphicsAPIComboBox.SelectedIndex == 1)
            {
                elem_graphics_api.InnerText = "D3D12";
            }
            else
            {
                elem_graphics_api.InnerText = "D3D11";
            }


            // Indexes 0–6 map to fixed sizes from 3840x2160 down to 1280x720, and any other index
            // also writes 1280x720. This table must match the one in loadFromConfig, e.g. index 3
            // is 1920x1080 in both.
            if(ResolutionComboBox.SelectedIndex == 0)
            {
                elem_window_width.InnerText = "3840";
                elem_window_height.InnerText = "2160";
            }
            else if(ResolutionComboBox.SelectedIndex == 1)
            {
                elem_window_width.InnerText = "2560";
                elem_window_height.InnerText = "1440";
            }
            else if (ResolutionComboBox.SelectedIndex == 2)
            {
                elem_window_width.InnerText = "1920";
                elem_window_height.InnerText = "1200";
            }
            else if (ResolutionComboBox.SelectedIndex == 3)
            {
                elem_window_width.InnerText = "1920";
                elem_window_height.InnerText = "1080";
            }
            else if (ResolutionComboBox.SelectedIndex == 4)
            {
                elem_window_width.InnerText = "1600";
                elem_window_height.InnerText = "900";
            }
            else if (ResolutionComboBox.SelectedIndex == 5)
            {
                elem_window_width.InnerText = "1440";
                elem_window_height.InnerText = "900";
            }
            else if (ResolutionComboBox.SelectedIndex == 6)
            {
                elem_window_width.InnerText = "1280";
                elem_window_height.InnerText = "720";
            }
            else
            {
                elem_window_width.InnerText = "1280";
                elem_window_height.InnerText = "720";
            }

            doc.Save(m_render_config_path);
        }

        /// <summary>
        /// Reads the render config into the combo boxes. A file that fails to parse is deleted and
        /// replaced by defaults, and each missing element is added with a default. The document is
        /// saved at the end, so after a normal return the file holds all five elements.
        /// </summary>
        public void loadFromConfig()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            if (File.Exists(m_render_config_path))
            {
                try
                {
                    doc.Load(m_render_config_path);
                }
                catch
                {
                    // The rebuilt document needs XmlResolver cleared again because it is a new
                    // instance.
                    File.Delete(m_render_config_path);
                    doc = new XmlDocument();
                    doc.XmlResolver = null;
                }
            }


            XmlElement elem_root                = doc[  "render_setting"   ];
            if (elem_root == null)
            {
                elem_root = doc.CreateElement("render_setting");
                doc.AppendChild(elem_root);
            }

            XmlElement elem_is_fullscreen       = elem_root[    "is_fullscreen"    ];
            if (elem_is_fullscreen == null)
            {
                elem_is_fullscreen = doc.CreateElement("is_fullscreen");
                elem_is_fullscreen.InnerText = "0";
                elem_root.AppendChild(elem_is_fullscreen);
            }


            XmlElement elem_monitor_index       = elem_root[    "monitor_index"    ];
            if (elem_monitor_index == null)
            {
                elem_monitor_index = doc.CreateElement("monitor_index");
                elem_monitor_index.InnerText = "0";
                elem_root.AppendChild(elem_monitor_index);
            }


            XmlElement elem_graphics_api        = elem_root[    "graphics_backend" ];
            if (elem_graphics_api == null)
            {
                elem_graphics_api = doc.CreateElement("graphics_backend");
                elem_graphics_api.InnerText = "D3D11";
                elem_root.AppendChild(elem_graphics_api);
            }

            XmlElement elem_window_width        = elem_root[    "window_width"     ];
            if (elem_window_width == null)
            {
                elem_window_width = doc.CreateElement("window_width");
                // Here the defaults do feed the combo. WPF reports the primary screen in
                // device-independent units, so a 1920x1080 screen at 100% scaling selects index 3,
                // while at 150% it reads as 1280x720 and selects index 6.
                elem_window_width.InnerText = SystemParameters.PrimaryScreenWidth.ToString();
                elem_root.AppendChild(elem_window_width);
            }

            XmlElement elem_window_height       = elem_root[    "window_height"    ];
            if (elem_window_height == null)
            {
                elem_window_height = doc.CreateElement("window_height");
                elem_window_height.InnerText = SystemParameters.PrimaryScreenHeight.ToString();
                elem_root.AppendChild(elem_window_height);
            }


            // Unknown fullscreen text falls back to index 0, not to the "1" that saveToConfig
            // writes for unknown indexes.
            if (elem_is_fullscreen.InnerText == "0")
            {
                WindowComboBox.SelectedIndex = 0;
            }
            else if (elem_is_fullscreen.InnerText == "1")
            {
                WindowComboBox.SelectedIndex = 1;
            }
            else if (elem_is_fullscreen.InnerText == "2")
            {
                WindowComboBox.SelectedIndex = 2;
            }
            else
            {
                WindowComboBox.SelectedIndex = 0;
            }

            // Any text other than "0" selects the second monitor entry.
            if (elem_monitor_index.InnerText == "0")
            {
                MonitorComboBox.SelectedIndex = 0;
            }
            else
            {
                MonitorComboBox.SelectedIndex = 1;
            }

            // Only the exact text D3D12 selects index 1.
            if (elem_graphics_api.InnerText == "D3D12")
            {
                GraphicsAPIComboBox.SelectedIndex = 1;
            }
            else
            {
                GraphicsAPIComboBox.SelectedIndex = 0;
            }

            // Both texts must match exactly, so "1920.0" or "1366" fall through to index 4, the
            // 1600x900 entry.
            if (elem_window_width.InnerText == "3840" && elem_window_height.InnerText == "2160")
            {
                ResolutionComboBox.SelectedIndex = 0;
            }
            else if (elem_window_width.InnerText == "2560" && elem_window_height.InnerText == "1440")
            {
                ResolutionComboBox.SelectedIndex = 1;
            }
            else if (elem_window_width.InnerText == "1920" && elem_window_height.InnerText == "1200")
            {
                ResolutionComboBox.SelectedIndex = 2;
            }
            else if (elem_window_width.InnerText == "1920" && elem_window_height.InnerText == "1080")
            {
                ResolutionComboBox.SelectedIndex = 3;
            }
            else if (elem_window_width.InnerText == "1600" && elem_window_height.InnerText == "900")
            {
                ResolutionComboBox.SelectedIndex = 4;
            }
            else if (elem_window_width.InnerText == "1440" && elem_window_height.InnerText == "900")
            {
                ResolutionComboBox.SelectedIndex = 5;
            }
            else if (elem_window_width.InnerText == "1280" && elem_window_height.InnerText == "720")
            {
                ResolutionComboBox.SelectedIndex = 6;
            }
            else
            {
                ResolutionComboBox.SelectedIndex = 4;
            }

            // Saving persists any defaults added above, so a missing or unparsable file is
            // replaced by a complete one.
            doc.Save(m_render_config_path);
        }

        private void onGraphicsSettingWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this instance alive for reuse.
            e.Cancel = true;
            this.Hide();
        }

        private void onControlLoaded(object sender, RoutedEventArgs e)
        {
            // From here on, the selection handlers save or apply changes.
            m_is_loaded = true;
        }

        private void onDownloadSpeedLimitSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_is_loaded == false)
            {
                return;
            }
            // Index 0 sets 0x40000000 (1,073,741,824). Indexes 1–12 set n*1024 for n from 128 to
            // 51200, e.g. index 4 gives 1,048,576. Any other index leaves the current value
            // unchanged, and nothing here is written to the render config.
            if (this.DownloadSpeedLimitComboBox.SelectedIndex == 0)
            {
                UpdateService.getSingleton().m_download_speed_limited = 0x40000000;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 1)
            {
                UpdateService.getSingleton().m_download_speed_limited = 128 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 2)
            {
                UpdateService.getSingleton().m_download_speed_limited = 256 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 3)
            {
                UpdateService.getSingleton().m_download_speed_limited = 512 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 4)
            {
                UpdateService.getSingleton().m_download_speed_limited = 1024 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 5)
            {
                UpdateService.getSingleton().m_download_speed_limited = 2048 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 6)
            {
                UpdateService.getSingleton().m_download_speed_limited = 3072 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 7)
            {
                UpdateService.getSingleton().m_download_speed_limited = 4096 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 8)
            {
                UpdateService.getSingleton().m_download_speed_limited = 5120 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 9)
            {
                UpdateService.getSingleton().m_download_speed_limited = 7168 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 10)
            {
                UpdateService.getSingleton().m_download_speed_limited = 10240 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 11)
            {
                UpdateService.getSingleton().m_download_speed_limited = 25600 * 1024;
            }
            else if (this.DownloadSpeedLimitComboBox.SelectedIndex == 12)
            {
                UpdateService.getSingleton().m_download_speed_limited = 51200 * 1024;
            }
        }

        private void onCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, which the handler above cancels, so this button only hides the
            // window.
            this.Close();
        }

        private void onWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, which this handler guarantees, and lets a press
            // anywhere on the window move it.
            this.DragMove();
        }


        /// <summary>
        /// Set once by the constructor and used by both load and save.
        /// </summary>
        private string    m_render_config_path;
        /// <summary>
        /// False until the Loaded event; gates all three selection handlers.
        /// </summary>
        private bool      m_is_loaded;
    }
}
