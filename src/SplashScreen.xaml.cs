/*
 * A splash window that fades itself out and closes, either after eight seconds or when the enable
 * handler fires. Both paths go through CloseSplash, and the timer is stopped once the window has
 * closed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Talteno
{
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
            StartSelfCloseTimer();
        }

        private void StartSelfCloseTimer()
        {
            // Create a 8-second timer to auto-close if user doesn't act
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            timer.Tick += (s, e) =>
            {
                // The timer stops before closing so it fires at most once.
                timer.Stop();
                CloseSplash();
            };
            timer.Start();
            // Closing by the button first must not leave the timer to close the window again.
            Closed += (s, e) => timer.Stop();
        }

        /// <summary>
        /// Dismissing by click goes through the same fade as the timeout.
        /// </summary>
        private void EnableNightGuard_Click(object sender, MouseButtonEventArgs e)
        {
            CloseSplash();
        }

        private void CloseSplash()
        {
            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(500)
            };
            // The window closes only after the 500 ms fade to zero opacity finishes.
            anim.Completed += (s, e) =>
            {
                this.Close();
            };
            this.BeginAnimation(Window.OpacityProperty, anim);
        }
    }
}
