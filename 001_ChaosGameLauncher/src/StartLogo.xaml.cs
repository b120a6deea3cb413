/*
 * Splash window that gives itself a grayscale effect on one fixed calendar date. The date is
 * checked against local time once, in the constructor, before the XAML content is built.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Resources;

using GrayscaleEffect;

namespace Chaos.GameLauncher
{
    /// <summary>
    /// StartLogo.xaml 的交互逻辑
    /// </summary>
    public partial class StartLogoWindow : Window
    {
        public StartLogoWindow()
        {
            DateTime now_time = DateTime.Now;
            if(now_time.Year == 2020 && now_time.Month == 4 && now_time.Day == 4 )
            {
                this.Effect = new GrayscaleEffect.GrayscaleEffect();
            }

            InitializeComponent();
        }
    }
}
