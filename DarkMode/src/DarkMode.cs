/*
 * Quick Access plugin that shows a toggle for Windows dark mode and keeps it in step with the
 * registry. Initialize stores the host and ID, opens a per-user log only when a registry value
 * named after the assembly exists, builds the information panel with a link to the Windows color
 * settings, and sets the toggle from the two Personalize values before starting a key watcher
 * through GetRegistryKey. Flipping the toggle writes both AppsUseLightTheme and
 * SystemUsesLightTheme as 0 for dark or 1 for light. The watcher's handler rereads both values and
 * sets the toggle on the UI thread, and Release stops that watcher.
 */
using QuickAccess;
using RegistryMonitor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Documents;
using System.Reflection;
using System.Runtime.InteropServices;
using TsDotNetLib;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Timers;
using System.Windows.Navigation;

namespace DarkMode
{
    /// <summary>
    /// Initialize has to run before any other member, since PluginName, the toggle handler and the
    /// watcher handlers all use _host or _radioBtn, which are only set there.
    /// </summary>
    public class DarkMode : IPlugin
    {
        IQuickAccess _host = null;
        
        /// <summary>
        /// Stays -1 until Initialize; it is passed back to the host in every UI and
        /// loading-animation call.
        /// </summary>
        private int _pluginID = -1;
        private string _pluginName = null;
        private string _pluginDescription = null;
        private const string LOG_REGISTRY_PATH = @"SOFTWARE\OEM\Quick Access\Log";
        private const string QA_REG_PATH = @"SOFTWARE\OEM\Quick Access";
        private const string QA_FEATURES_PATH = @"SOFTWARE\OEM\Metadata\Quick Access Features";

        /// <summary>
        /// Assigned only when the log registry value exists, so it stays null otherwise.
        /// </summary>
        private Log _log;
        private ToggleSwitchButton _radioBtn;

        private RegistryKeyChange keychange;
        /// <summary>
        /// Watcher on HKEY_USERS for the Themes key; keyChange_win32 replaces it and Release stops
        /// it.
        /// </summary>
        private RegistryKeyChange keychange_win32;
        
        private RegistryValueChange valuechange_win32;
        /// <summary>
        /// Serves as the probe path in InitializeREG that decides which HKEY_USERS subkey name gets
        /// prefixed to both paths.
        /// </summary>
        private string uwp_keypath = @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\webcam\\NonPackaged";
        private string win32_keypath = @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes";
        /// <summary>
        /// Index 0 holds the probe path and index 1 the Themes path; InitializeREG rewrites these
        /// entries in place.
        /// </summary>
        private string[] txbKeyPath;

        private DarkModeInformation information_border;
        /// <summary>
        /// Returns 0. txbKeyPath must be filled before GetRegistryKey runs, because InitializeREG
        /// reads and rewrites it.
        /// </summary>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // Keeps the text before the first comma of the assembly's full name, e.g. "Name,
            // Version=..., Culture=..." gives "Name", which serves as both the log value name and
            // the log file suffix.
            var pluginName = System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',')[0];

            if (Registry.ValueExistsLM(LOG_REGISTRY_PATH, pluginName))
            {
                // Builds a path such as %PROGRAMDATA%\OEM\Quick Access\Log\<user>_<plugin>.log.
                var logPath = System.Environment.GetEnvironmentVariable("PROGRAMDATA")
                        + @"\OEM\Quick Access\Log\"
                        + System.Environment.UserName
                        + "_" + pluginName + ".log";
                _log = new Log(logPath, pluginName);

            }

            information_border = new DarkModeInformation();
            _host.SetPluginCustomUI(_pluginID, information_border);
            string information_text = _host.GetStringByKey("MUI_Dark_Mode_Content1");
            // Expects the localized text to contain '[' before ']'. For "Open [Settings] now" the
            // runs become "Open [", the link text "Settings" and "] now", so the brackets stay
            // visible around the link.
            int openBracket = information_text.IndexOf("[");
            int closeBracket = information_text.IndexOf("]");

            // 提取前、中、后的文本
            Run beforeRun = new Run(information_text.Substring(0, openBracket + 1));
            Run middleRun = new Run(information_text.Substring(openBracket + 1, closeBracket - openBracket - 1));
            Run afterRun = new Run(information_text.Substring(closeBracket));
            // Outside a navigation host a Hyperlink does not open its URI by itself, so
            // RequestNavigate passes it to Process.Start and the shell opens the settings page.
            Hyperlink hyperlink = new Hyperlink(middleRun) { NavigateUri = new Uri("ms-settings:colors") };
            hyperlink.RequestNavigate += RequestNavigateHandler;
            // Clearing first replaces whatever inlines the XAML declared with the three parts
            // built above.
            information_border.textblock_darkmode.Inlines.Clear();
            information_border.textblock_darkmode.Inlines.Add(beforeRun);
            information_border.textblock_darkmode.Inlines.Add(hyperlink);
            information_border.textblock_darkmode.Inlines.Add(afterRun);

            _radioBtn = _host.CreateQaStyleToggleSwitchButton();
            // Checked only when both values read 0. For example, apps 0 and system 1 leaves the
            // toggle unchecked.
            _radioBtn.IsChecked = Convert.ToInt32(Registry.CheckU(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme")) == 0
                && Convert.ToInt32(Registry.CheckU(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme")) == 0;
            // The handler is attached after the initial state is assigned, so that assignment
            // cannot reach it.
            _radioBtn.ToggleSwitchButtonChange += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            txbKeyPath = new string[] { uwp_keypath, win32_keypath };
            GetRegistryKey();
            return 0;
        }
        private void RequestNavigateHandler(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        public int Release()
        {
            keychange_win32?.Stop();
            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
        }

        /// <summary>
        /// By the time this runs, IsChecked already holds the new state. The handler reports a
        /// track event, shows the loading animation, waits 100 ms off the UI thread, then writes
        /// both registry values. On any exception it flips the toggle back and stops the animation.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                ToggleSwitchButton radioBtn = (ToggleSwitchButton)sender;
                string ev = radioBtn.IsChecked ? "On" : "Off";
                _host.SendTrackEvent(ev, "FunctionControl", "DarkMode");
                _host.StartLoadingAnimation(_pluginID);

                bool curr = !radioBtn.IsChecked;  // current status
                bool rslt = true;  // result after operation
                // 统一操作...
                rslt = await Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(100);
                    return rslt;
                });

                string appsUseLightThemeName = "AppsUseLightTheme";//应用
                string systemUsesLightThemeName = "SystemUsesLightTheme";//系统

                // Here 0 means dark, so checked writes 0 to both values and unchecked writes 1 to
                // both.
                if (radioBtn.IsChecked)
                {
                    Registry.SetValueUDword(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", appsUseLightThemeName , 0);
                    Registry.SetValueUDword(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", systemUsesLightThemeName, 0);

                }
                else
                {

                    Registry.SetValueUDword(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", appsUseLightThemeName , 1);
                    Registry.SetValueUDword(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", systemUsesLightThemeName, 1);
                }
                _host.StopLoadingAnimation(_pluginID);
            }

            catch (Exception ex)
            {
                // Restores the state from before the click, since the registry write did not
                // complete.
                _radioBtn.IsChecked = !_radioBtn.IsChecked;
                _host.StopLoadingAnimation(_pluginID);
                // Errors here go to the host's log, not to _log.
                Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }
        /// <summary>
        /// 插件名称
        /// </summary>
        public string PluginName
        {
            // Fetches the localized name on every read, overwriting anything stored through the
            // setter.
            get
            {
                
                    _pluginName = _host.GetStringByKey("MUI_DarkMode");
                
                return _pluginName;
            }
            set
            {
                _pluginName = value;
               
            }
        }
        /// <summary>
        /// 插件描述
        /// </summary>
        public string PluginDescription
        {
            // Always returns an empty string, because any value set is overwritten on the next
            // read.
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
        /// 是否可以提示
        /// </summary>
        public bool CanNotify
        {
            get
            {
                // Always false, so this plugin reports that it cannot notify.
                return false;
            }
        }

        /// <summary>
        /// 插件提示状态
        /// </summary>
        public bool NotificationEnabled
        {
            get
            {
                // Always false; the setter discards its value.
                return false;
            }
            set
            {
            }
        }
        /// <summary>
        /// Resolves the user-specific registry paths, then watches the Themes key. Initialize
        /// rebuilds txbKeyPath just before calling this, because InitializeREG prefixes the entries
        /// in place.
        /// </summary>
        public void GetRegistryKey()
        {
            InitializeREG();
            // Picks up the Themes path after InitializeREG may have prefixed it with a user subkey
            // name.
            win32_keypath = txbKeyPath[1];
            List<string> keypath_list = new List<string>();
            keypath_list.Add(win32_keypath);
           
            keyChange_win32(keypath_list);
            uwp_keypath = txbKeyPath[0];
            List<string> keyvalue_list = new List<string>();
            keyvalue_list.Add(uwp_keypath);
        }
        /// <summary>
        /// Scans HKEY_USERS for the first subkey that contains txbKeyPath[0], then prefixes every
        /// txbKeyPath entry with that subkey name. If none matches, or HKEY_CURRENT_USER has no
        /// subkeys, the entries stay unprefixed. Exceptions are logged to _log and not rethrown.
        /// </summary>
        private void InitializeREG()
        {
            try
            {
                if (keychange != null)
                {
                    keychange.Stop();
                }
                if (Microsoft.Win32.Registry.CurrentUser.SubKeyCount == 0)
                {
                    return;
                }
                string[] hk_users_subkeys = Microsoft.Win32.Registry.Users.GetSubKeyNames();

                for (int j = 0; j < hk_users_subkeys.Length; j++)
                {
                    // Opened read-only and closed at once, since only whether the key exists
                    // matters.
                    Microsoft.Win32.RegistryKey userKey = Microsoft.Win32.Registry.Users.OpenSubKey(hk_users_subkeys[j] + "\\\\" + txbKeyPath[0]);
                    if (userKey != null)
                    {
                        userKey.Close();

                        for (int i = 0; i < txbKeyPath.Length; i++)
                        {
                            txbKeyPath[i] = hk_users_subkeys[j] + "\\\\" + txbKeyPath[i];
                        }

                        // Stops at the first match, so the order returned by GetSubKeyNames
                        // decides which user's paths are used.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + e.ToString());
            }
        }
        /// <summary>
        /// Stops any earlier watcher before replacing it, so only one key watcher on HKEY_USERS is
        /// live. Every change it reports goes to keychange_RegistryKeyChanged_win32.
        /// </summary>
        public void keyChange_win32(List<string> keypath)
        {
            try
            {
                keychange_win32?.Stop();
                keychange_win32 = new RegistryKeyChange("HKEY_USERS", keypath);
                keychange_win32.RegistryKeyChanged += new EventHandler<RegistryKeyChangedEventArgs>(keychange_RegistryKeyChanged_win32);
                keychange_win32.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + ex.ToString());
            }
        }
        /// <summary>
        /// Starts a watcher for the named values under keypath in HKEY_USERS and routes its events
        /// to valuechange_RegistryValueChanged_win32. An earlier watcher in the field is not
        /// stopped here.
        /// </summary>
        public void valueChange_win32(string keypath,List<string> keyvalue)
        {
            try
            {
                valuechange_win32 = new RegistryValueChange("HKEY_USERS", keypath, keyvalue);
                valuechange_win32.RegistryValueChanged += new EventHandler<RegistryValueChangedEventArgs>(valuechange_RegistryValueChanged_win32);
                valuechange_win32.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + ex.ToString());
            }
        }
        /// <summary>
        /// Resyncs the toggle from the two Personalize values whenever a watched value changes. The
        /// values are read again through Registry.user_sid, not from the event's key path.
        /// </summary>
        public void valuechange_RegistryValueChanged_win32(object sender, RegistryValueChangedEventArgs e)
        {
            try
            {
                // get raw event data
                var data = String.Format(
                        "RegistryValueChangeEvent detected at {0} Event data: Hive: {1} KeyPath: {2} ValueName: {3}",
                        DateTime.FromFileTime((long)e.RegistryValueChangeData.TIME_CREATED).ToString(),
                        e.RegistryValueChangeData.Hive,
                        e.RegistryValueChangeData.KeyPath,
                        e.RegistryValueChangeData.ValueName);
                Console.WriteLine("value change"+data);

                int appsUseLightTheme_value = 0; 
                int systemUsesLightTheme_value = 0;
                // If a read throws, any value not yet read stays 0. A failure on the first read
                // therefore leaves both at 0, and the toggle gets checked.
                try
                {
                     appsUseLightTheme_value = Convert.ToInt32(Registry.CheckU(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme"));
                     systemUsesLightTheme_value = Convert.ToInt32(Registry.CheckU(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme"));
                }
                catch (System.Exception ex)
                {
                    TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + ex.ToString());
                }

                TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "appsUseLightTheme_value:" + appsUseLightTheme_value.ToString());
                TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "systemUsesLightTheme_value:" + systemUsesLightTheme_value.ToString());


                // Watcher events may arrive off the UI thread. When the caller already owns the
                // dispatcher the toggle is set directly; otherwise BeginInvoke queues the same
                // update asynchronously, and the lambda captures the two values read above.
                if (this._radioBtn.Dispatcher.CheckAccess())
                {
                    if (appsUseLightTheme_value == 0 && systemUsesLightTheme_value == 0)
                    {
                        _radioBtn.IsChecked = true;
                        TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = true");
                    }
                    else
                    {
                        _radioBtn.IsChecked = false;
                        TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = false");
                    }
                }
                else
                {
                    this._radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (appsUseLightTheme_value == 0 && systemUsesLightTheme_value == 0)
                        {
                            _radioBtn.IsChecked = true;
                            TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = true");
                        }
                        else
                        {
                            _radioBtn.IsChecked = false;
                            TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = false");
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + ex.ToString());
            }

        }

        /// <summary>
        /// Handler actually wired by keyChange_win32. Any change under the watched Themes key
        /// triggers a fresh read of both Personalize values through Registry.user_sid, and the
        /// toggle is set checked only when both are 0.
        /// </summary>
        public void keychange_RegistryKeyChanged_win32(object sender, RegistryKeyChangedEventArgs e)
        {
            try
            {

                // get raw event data
                var data = String.Format(
                        "RegistryKeyChangeEvent detected at {0} Event data: Hive: {1} KeyPath: {2}",
                        DateTime.FromFileTime((long)e.RegistryKeyChangeData.TIME_CREATED).ToString(),
                        e.RegistryKeyChangeData.Hive,
                        e.RegistryKeyChangeData.KeyPath);

                int appsUseLightTheme_value = 0;
                int systemUsesLightTheme_value = 0;
                // As in the value handler, a failed read leaves the unread values at 0, which
                // counts as dark.
                try
                {
                    appsUseLightTheme_value = Convert.ToInt32(Registry.CheckU(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme"));
                    systemUsesLightTheme_value = Convert.ToInt32(Registry.CheckU(Registry.user_sid, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme"));
                }
                catch (System.Exception ex)
                {
                    TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + ex.ToString());
                }

                TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "appsUseLightTheme_value:" + appsUseLightTheme_value.ToString());
                TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "systemUsesLightTheme_value:" + systemUsesLightTheme_value.ToString());


                if (this._radioBtn.Dispatcher.CheckAccess())
                {
                    if (appsUseLightTheme_value == 0 && systemUsesLightTheme_value == 0)
                    {
                        _radioBtn.IsChecked = true;
                        TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = true");
                    }
                    else
                    {
                        _radioBtn.IsChecked = false;
                        TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = false");
                    }
                }
                else
                {
                    // Queued asynchronously onto the toggle's UI thread, because WPF controls may
                    // only be changed by their owning thread.
                    this._radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        if (appsUseLightTheme_value == 0 && systemUsesLightTheme_value == 0)
                        {
                            _radioBtn.IsChecked = true;
                            TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = true");
                        }
                        else
                        {
                            _radioBtn.IsChecked = false;
                            TsDotNetLib.Log.LogWrite(_log, LogType.INFO, MethodBase.GetCurrentMethod().Name, "_radioBtn.IsChecked = false");
                        }
                    }));
                }
                



            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                TsDotNetLib.Log.LogWrite(_log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "Exception:" + ex.ToString());
            }
        }
       
    }
}
