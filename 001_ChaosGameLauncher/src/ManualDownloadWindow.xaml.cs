/*
 * Lists patches the user must download by hand and opens a patch's link when it is clicked. It
 * also opens the local patch folder in Explorer. The window is hidden rather than closed, so the
 * same instance can be refreshed and shown again.
 */
using Chaos.GameLauncher.Properties;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;

namespace Chaos.GameLauncher
{
    /// <summary>
    /// ManualDownloadWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ManualDownloadWindow : Window
    {
        public ManualDownloadWindow()
        {
            InitializeComponent();
        }

        // 不要关闭窗口，只进行隐藏
        private void onWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A closed WPF window cannot be shown again, so cancelling the close keeps this
            // instance usable for later refresh calls.
            this.Hide();
            e.Cancel = true;
        }

        private void onPatchDirTextMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The folder sits under the current working directory and is created first if missing,
            // so Explorer opens the folder itself.
            string patch_dir = System.Environment.CurrentDirectory + "\\patch";
            if (!Directory.Exists(patch_dir))
            {
                Directory.CreateDirectory(patch_dir);
            }
            Process.Start("Explorer.exe", patch_dir);
        }

        private void onListViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            string key = ((sender as TextBlock).DataContext as string);
            // Each TextBlock's data context is a patch name, which is appended to the first entry
            // of the patch download URL list.
            UtilityService.openWebsite("https://" + UpdateService.getSingleton().getPatchDownloadUrls()[0] + ":/" + key);
        }

        public void refresh(List<string> manual_download_patch_list)
        {
            m_list_view.ItemsSource = manual_download_patch_list;
        }
    }
}
