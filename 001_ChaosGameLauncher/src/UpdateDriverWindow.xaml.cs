/*
 * Offers links to the driver download pages of three graphics vendors, plus a skip option. Only
 * skipping ends the dialog, and it does so with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Chaos.GameLauncher
{
    public partial class UpdateDriverWindow : Window
    {
        public UpdateDriverWindow()
        {
            this.InitializeComponent();
        }

        private void onSkipMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and hands true back to
            // the caller.
            DialogResult = true;
        }

        private void onNvidiaMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The vendor links open a page but leave this dialog open.
            UtilityService.openWebsite("https://www.geforce.cn/drivers");
        }

        private void onAMDMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UtilityService.openWebsite("https://www.amd.com/zh-hans/support");
        }

        private void onIntelMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UtilityService.openWebsite("https://downloadcenter.intel.com/zh-cn");
        }
    }
}
