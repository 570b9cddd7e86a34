using System;
using System.Threading.Tasks;
using System.Windows;
using QuickAccess;
using TsDotNetLib;
using System.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Linq;
using System.Reflection;
using System.Windows.Automation;
using System.Runtime.InteropServices;
using Rectangle = System.Drawing.Rectangle;

namespace Taskbarautohide
{
    public class Taskbarautohide : IPlugin
    {
        #region Private fields
        private QuickAccess.IQuickAccess _host = null;
        private int _pluginID = 0;
        private string _pluginName = null;
        private string _pluginDescription = null;
        // Objects
        private TsDotNetLib.Log _log = null;

        #endregion

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct APPBARDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public Rectangle rc;
            public int lParam;
        }
        public enum AppBarMessages
        {
            //Registers a new appbar and specifies the message that should be sent to this appbar
            New = 0x00000000,
            //Unregisters an appbar, removing the bar from the system's internal list
            Remove = 0x00000001,
            //Requests a size and screen position for an appbar
            QueryPos = 0x00000002,
            //Sets the size and screen position of an appbar
            SetPos = 0x00000003,
            //Retrieves the autohide and always-on-top states of the Taskbar.
            GetState = 0x00000004,
            //Retrieves the bounding rectangle of the Taskbar.
            GetTaskBarPos = 0x00000005,
            //Notifies the system that an appbar has been activated
            Activate = 0x00000006,
            //Retrieves the handle to the autohide appbar associated with a particular edge of the screen
            GetAutoHideBar = 0x00000007,
            //Registers or unregisters an autohide appbar for an edge of the screen
            SetAutoHideBar = 0x00000008,
            //Notifies the system when an appbar's position has changed
            WindowPosChanged = 0x00000009,
            //Sets the autohide and always-on-top states of the Taskbar.
            SetState = 0x0000000A
        }
        public enum AppBarStates
        {
            AutoHide = 0x00000001,
            AlwaysOnTop = 0x00000002
        }
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string strClassName, string strWindowName);
        //SHAPPBARDATA State properties
        [DllImport("shell32.dll")]
        public static extern UInt32 SHAppBarMessage(UInt32 dwMessage, ref APPBARDATA pData);
        private ToggleSwitchButton _radioBtn = null;
        public int Initialize(IQuickAccess host, int pluginID)
        {
            try
            {
                // Initialize variables
                _host = host;
                _pluginID = pluginID;
                _radioBtn = _host.CreateQaStyleToggleSwitchButton();
                AppBarStates currentState = GetTaskbarState();
                if ((currentState & AppBarStates.AutoHide) == AppBarStates.AutoHide)
                {
                    _radioBtn.IsChecked = true;
                }
                else
                {
                    _radioBtn.IsChecked = false;
                }

                _radioBtn.ToggleSwitchButtonChange += radioBtn_RadioChanged;
                _host.SetPluginControllerUI(_pluginID, _radioBtn);

                _radioBtn.SetValue(AutomationProperties.NameProperty, _host.GetStringByKey("MUI_Taskbarautohide"));
                Application.Current.MainWindow.SizeChanged += WindowSizeChanged;
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
            return 0;
        }
        private void WindowSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            HandleWindowState();
        }

        private void HandleWindowState()
        {
            WindowState windowState = Application.Current.MainWindow.WindowState;
        }


        /// <summary>
        /// Releases the plugin
        /// </summary>
        public int Release()
        {
            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == 32780)
            {
                if (_radioBtn.Dispatcher.CheckAccess())
                {
                    AppBarStates currentState = GetTaskbarState();
                    if ((currentState & AppBarStates.AutoHide) == AppBarStates.AutoHide)
                    {
                        _radioBtn.IsChecked = true;
                    }
                    else
                    {
                        _radioBtn.IsChecked = false;
                    }
                }
                else
                {
                    _radioBtn.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        AppBarStates currentState = GetTaskbarState();
                        if ((currentState & AppBarStates.AutoHide) == AppBarStates.AutoHide)
                        {
                            _radioBtn.IsChecked = true;
                        }
                        else
                        {
                            _radioBtn.IsChecked = false;
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Perform radioBtn actions when RadioBtn's are changed.
        /// </summary>
        /// <param name="sender">Object that sent call to function</param>
        /// <param name="e">Routed events args</param>
        private async void radioBtn_RadioChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                ToggleSwitchButton radioBtn = (ToggleSwitchButton)sender;
                string toggleSwitchStatus = radioBtn.IsChecked ? "On" : "Off";
                _host.SendTrackEvent(toggleSwitchStatus, "FunctionControl", "Taskbarautohide");
                // Show "Loading" animation.
                _host.StartLoadingAnimation(_pluginID);

                bool rslt = true;
                Task<bool> t = Task.Run(() => {
                    Thread.Sleep(100);
                    return rslt;
                });
                rslt = await t;

                if (radioBtn.IsChecked)
                {
                    Taskbarfunc taskbar = new Taskbarfunc();
                    taskbar.SetTaskbarState(Taskbarfunc.AppBarStates.AutoHide);
                }
                else
                {
                    Taskbarfunc taskbar = new Taskbarfunc();
                    taskbar.SetTaskbarState(Taskbarfunc.AppBarStates.AlwaysOnTop);
                }
                // Reset "Loading" animation.
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }
        /// <summary>
        /// PluginName to show on sidebar
        /// </summary>
        public string PluginName
        {
            get
            {
                _pluginName = _host.GetStringByKey("MUI_Taskbarautohide");
                return _pluginName;
            }
            set
            {
                _pluginName = value;
            }
        }
        /// <summary>
        /// PluginDescription to show in MouseHover
        /// </summary>
        public string PluginDescription
        {
            get
            {
                _pluginDescription = string.Empty;
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }
        /// <summary>
        /// Can plugin send notify to QA mainwindow
        /// </summary>
        public bool CanNotify
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Notification status of the plugin
        /// </summary>
        public bool NotificationEnabled
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
        public static AppBarStates GetTaskbarState()
        {
            APPBARDATA abd = new APPBARDATA();
            abd.cbSize = (uint)Marshal.SizeOf(abd);
            abd.hWnd = FindWindow("Shell_TrayWnd", null);
            uint state = SHAppBarMessage((uint)AppBarMessages.GetState, ref abd);
            return (AppBarStates)state;
        }
    }
    public class Taskbarfunc
    {
        public enum AppBarMessages
        {
            //Registers a new appbar and specifies the message that should be sent to this appbar
            New = 0x00000000,
            //Unregisters an appbar, removing the bar from the system's internal list
            Remove = 0x00000001,
            //Requests a size and screen position for an appbar
            QueryPos = 0x00000002,
            //Sets the size and screen position of an appbar
            SetPos = 0x00000003,
            //Retrieves the autohide and always-on-top states of the Taskbar.
            GetState = 0x00000004,
            //Retrieves the bounding rectangle of the Taskbar.
            GetTaskBarPos = 0x00000005,
            //Notifies the system that an appbar has been activated
            Activate = 0x00000006,
            //Retrieves the handle to the autohide appbar associated with a particular edge of the screen
            GetAutoHideBar = 0x00000007,
            //Registers or unregisters an autohide appbar for an edge of the screen
            SetAutoHideBar = 0x00000008,
            //Notifies the system when an appbar's position has changed
            WindowPosChanged = 0x00000009,
            //Sets the autohide and always-on-top states of the Taskbar.
            SetState = 0x0000000A
        }
        public enum AppBarStates
        {
            AutoHide = 0x00000001,
            AlwaysOnTop = 0x00000002
        }
        //Windows structure with Rectangle properties
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct APPBARDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public Rectangle rc;
            public int lParam;
        }
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string strClassName, string strWindowName);
        //SHAPPBARDATA State properties
        [DllImport("shell32.dll")]
        public static extern UInt32 SHAppBarMessage(UInt32 dwMessage, ref APPBARDATA pData);
        private IQuickAccess _host = null;


        public void SetTaskbarState(AppBarStates option)
        {
            try
            {
                APPBARDATA abd = new APPBARDATA();
                abd.cbSize = (uint)Marshal.SizeOf(abd);
                abd.hWnd = FindWindow("Shell_TrayWnd", null);
                abd.lParam = (int)option;
                SHAppBarMessage((uint)AppBarMessages.SetState, ref abd);
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }
        public static AppBarStates GetTaskbarState()
        {
            APPBARDATA abd = new APPBARDATA();
            abd.cbSize = (uint)Marshal.SizeOf(abd);
            abd.hWnd = FindWindow("Shell_TrayWnd", null);
            uint state = SHAppBarMessage((uint)AppBarMessages.GetState, ref abd);
            return (AppBarStates)state;
        }
    }
}
