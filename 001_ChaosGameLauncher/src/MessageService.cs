using System;
using System.Windows;
using System.Windows.Controls;

namespace Chaos.GameLauncher
{
    class MessageService
    {
        /// <summary>
        /// Both texts are resource keys, looked up when the box is shown, and append_text is added
        /// untranslated. BeginInvoke lets any thread call this and return before the box closes.
        /// </summary>
        static public void showErrorMessage(String messageBoxText, string caption, string append_text = "") 
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBoxOptions message_box_opt = MessageBoxOptions.None;
                // Arabic UI gets right-aligned, right-to-left text.
                if(UtilityService.m_current_app_language == "ar")
                    message_box_opt = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;

                System.Windows.MessageBox.Show(Application.Current.TryFindResource(messageBoxText).ToString() + append_text,
                    Application.Current.TryFindResource(caption).ToString(), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, message_box_opt);
            }));
        }

        /// <summary>
        /// Marks the taskbar button as failed. It lives here with the other WPF calls, so that
        /// UpdateService names no WPF type and its update work also runs where WPF is not loaded.
        /// </summary>
        static public void showTaskbarError()
        {
            // Queued to the UI thread, so callers on worker threads return at once.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                Application.Current.MainWindow.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Error;
            }));
        }
    }
}
