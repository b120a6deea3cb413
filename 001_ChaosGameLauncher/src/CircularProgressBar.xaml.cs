/*
 * Maps a 0–1 progress value onto the arc's end angle, sweeping 216 degrees: 0 gives -108, 0.5
 * gives 0 and 1 gives 108.
 */
using System.Windows;
using System.Windows.Controls;

namespace Chaos.GameLauncher
{
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            this.InitializeComponent();
        }

        public void setProgress(double progress)
        {
            m_bar.EndAngle = -108 + progress * 108 * 2;
        }
    }
}
