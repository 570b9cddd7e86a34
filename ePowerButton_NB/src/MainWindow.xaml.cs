/*
 * The power-button window. Each button names an App.ACTIONSTATE; the action runs through
 * Win32Methods or App.RunCommand and is written to the log. Started with -s the window stays
 * hidden until a second start sends it message 32769.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Interop;

namespace ePowerButton_NB
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The value lies in the WM_APP range that Windows leaves for private messages, so no
        /// system message uses it.
        /// </summary>
        internal const int WM_SHOW_POWER_BUTTON = 32769;
        /// <summary>
        /// True shows and activates the window at start; false keeps it hidden until WndProc
        /// receives WM_SHOW_POWER_BUTTON.
        /// </summary>
        private readonly bool isLaunch;
        /// <summary>
        /// Window_Closing sets this to null, and LogWrite does nothing for a null log, so a write
        /// after closing is skipped.
        /// </summary>
        private Log log = new Log(Path.Combine(Path.GetTempPath(), "ePowerButton_NB.log"), "ePowerButton_NB");

        public MainWindow(bool isLaunch)
        {
            InitializeComponent();
            this.isLaunch = isLaunch;
            Title = App.window_name;
            // For a hidden start, the window neither takes focus nor shows a taskbar button before
            // Window_Loaded hides it.
            ShowActivated = isLaunch;
            ShowInTaskbar = isLaunch;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook is added here because the window handle exists only from this point; in the
            // constructor it would still be zero.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SHOW_POWER_BUTTON)
            {
                Show();
                // The taskbar button is turned back on here because the constructor turned it off
                // for a hidden start.
                ShowInTaskbar = true;
                App.ShowWindowAsync(hwnd, 1);
                App.SetForegroundWindow(hwnd);
                handled = true;
            }
            // Every other message leaves handled false, so WPF still processes it.
            return IntPtr.Zero;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isLaunch)
                Hide();
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag must hold an ACTIONSTATE name, and the match is case-sensitive; an
            // unknown or null Tag makes Enum.Parse throw, which the catch below logs.
            string action = (string)((FrameworkElement)e.OriginalSource).Tag;
            Log.LogWrite(log, LogType.Info, "Action_Click", action);
            try
            {
                // Only Lock and Restart call Win32Methods; the other four actions pass codes "1"
                // to "4" to App.RunCommand, and a parsed value with no case does nothing.
                switch ((App.ACTIONSTATE)Enum.Parse(typeof(App.ACTIONSTATE), action))
                {
                    case App.ACTIONSTATE.Lock:
                        Win32Methods.LockWorkStation();
                        break;
                    case App.ACTIONSTATE.Sleep:
                        App.RunCommand("1");
                        break;
                    case App.ACTIONSTATE.Hibernate:
                        App.RunCommand("2");
                        break;
                    case App.ACTIONSTATE.Restart:
                        Win32Methods.DoExitWin(Win32Methods.EWX_REBOOT);
                        break;
                    case App.ACTIONSTATE.Shutdown:
                        App.RunCommand("3");
                        break;
                    case App.ACTIONSTATE.Turn_Display_Off:
                        App.RunCommand("4");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogWrite(log, LogType.Error, "Action_Click", ex.Message);
            }
        }

        public void Window_Closing(object sender, CancelEventArgs e)
        {
            Log.LogWrite(log, LogType.Info, "Window_Closing", "Closing");
            // The check guards against a second Closing call, when log is already null.
            if (log != null)
                log.Close();
            log = null;
        }
    }
}
