/*
 * Implements a host plugin that shows one toggle switch for a drive password lock and keeps it in
 * step with a local service reached over a named pipe. The host calls Initialize, then sends
 * display, foreground and mode-change messages to ProcessMessage, which re-query the drive state
 * through CheckSwitchLockState. Flipping the switch runs radioBtn_RadioChanged, which sends a set
 * command and reverts the switch if it fails. Both paths hold the same cross-process named mutex
 * around their pipe exchange. A registry value packs three flags: bit 0 for switch on, bit 1 for
 * notifications and bit 2 for the helper window.
 */
using System;
using System.Windows;
using QuickAccess;
using TsDotNetLib;
using System.Threading;
using System.Reflection;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace SwitchLock
{
    public class SwitchLock : IPlugin
    {
        private const Boolean ShowLoadingAnimation = true;
        private const Boolean HideLoadingAnimation = false;

        /// <summary>
        /// Message codes the host passes to ProcessMessage; display and foreground trigger a state
        /// refresh, mode change checks the posture in wParam.
        /// </summary>
        private const uint ICMD_DISPLAY_PLUGIN = 0x8002;
        private const uint ICMD_FOREGROUND_PLUGIN = 0x8003;
        private const uint ICMD_MODE_CHANGE = 0x8004;

        /// <summary>
        /// Command ids sent through IPCMethods: the first carries a sub-command (1 to switch on, 3
        /// to switch off, 4 to query), the second asks the service to launch a helper executable.
        /// </summary>
        private const int QAS_DRV_CFG_GUID = 7;
        private const int QAS_RUNCMD_HELPER_V2 = 11;

        private QuickAccess.IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;
        protected ToggleSwitchButton _radioBtn;
        /// <summary>
        /// Both flags are overwritten from the registry in Initialize, so these defaults only last
        /// until then.
        /// </summary>
        private Boolean _toastEnabled = true;
        private Boolean _isShowWindowEnabled = true;

        /// <summary>
        /// Parsed form of the 19-byte query reply; a default instance has IsSuccess false, which
        /// CheckSwitchLockState treats as "hide the plugin".
        /// </summary>
        private struct GetStateResult
        {
            public Boolean IsSuccess;
            public Boolean IsPwdSet;
            public uint SecurityStatus;
        }

        private enum SensorUsageMode
        {
            SUM_Laptop = 1,
            SUM_NonDiscreteTablet = 2,
            SUM_DiscreteTablet = 4,
            SUM_Stand = 8,
            SUM_Tent = 16,
            SUM_Floating = 32,
            SUM_Viewing = 64,
        }

        /// <summary>
        /// Bit flags tested against GetStateResult.SecurityStatus; only SecurityEnabled and
        /// SecurityLocked are read here.
        /// </summary>
        private enum IDENTIFY_DEVICE_SECURITY_STATUS
        {
            SecuritySupported = 0x1,
            SecurityEnabled = 0x2,
            SecurityLocked = 0x4,
            SecurityFrozen = 0x8,
            SecurityCountExpired = 0x10,
            EnhancedSecurityEraseSupported = 0x20,
            MasterPasswordCapability = 0x100,
        }

        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // Example: a stored value of 6 (0b110) gives notifications on and the helper window
            // on; a missing value falls back to 0, turning both off.
            int state = Registry.CheckLM(_host.QuickAccessRegPath, "SwitchLockState", 0);
            _toastEnabled = ((state & 0b_0010) >> 1) == 1;
            _isShowWindowEnabled = ((state & 0b_0100) >> 2) == 1;

            _radioBtn = _host.CreateQaStyleToggleSwitchButton();
            // Kept disabled until CheckSwitchLockState has a successful reply, so the user cannot
            // toggle before the real state is known.
            _radioBtn.IsEnabled = false;

            CheckSwitchLockState();
           
            // Subscribed after the first state check is started, so the handler is not attached
            // while the switch is first set up.
            _radioBtn.ToggleSwitchButtonChange += new RoutedEventHandler(radioBtn_RadioChanged);

            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            return 0;
        }

        public int Release()
        {
            return 0;
        }

        public void ProcessMessage(System.IntPtr hwnd, uint msg, System.IntPtr wParam, System.IntPtr lParam)
        {
            if (msg == ICMD_DISPLAY_PLUGIN || msg == ICMD_FOREGROUND_PLUGIN)
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodBase.GetCurrentMethod().Name, "(UICMD_REFRESH_CONTROLS*) Entering.");
                // Only the notification bit is re-read here; the helper-window flag keeps the
                // value loaded in Initialize.
                int state = Registry.CheckLM(_host.QuickAccessRegPath, "SwitchLockState", 0);
                _toastEnabled = ((state & 0b_0010) >> 1) == 1;
                CheckSwitchLockState();
            }
            else if(msg == ICMD_MODE_CHANGE)
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodBase.GetCurrentMethod().Name, "(UICMD_MODE_CHANGED) Entering.");
                // Laptop (1), stand (8) and viewing (64) re-check and show the plugin; any other
                // posture, such as tent (16), hides it.
                switch ((uint)(int)wParam)
                {
                    case (uint)SensorUsageMode.SUM_Laptop:
                    case (uint)SensorUsageMode.SUM_Viewing:
                    case (uint)SensorUsageMode.SUM_Stand:
                        CheckSwitchLockState();
                        break;
                    default:
                        _host.HidePluginUI(_pluginID);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs the blocking mutex and pipe work on a worker thread via Task.Run, then updates the
        /// UI after the await; the outer catch makes sure the loading animation is stopped on any
        /// exception.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                _host.StartLoadingAnimation(_pluginID);
                ToggleSwitchButton cb = (ToggleSwitchButton)sender;
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodBase.GetCurrentMethod().Name, "Entering (SwitchLock), RadioButtonChecked=" + cb.IsChecked);
                _host.HideErrInfoUI(_pluginID);

                string status = (cb.IsChecked == true) ? "On" : "Off";
                _host.SendTrackEvent(status, "FunctionControl", "SwitchLock");

                int subcmd = cb.IsChecked == true ? 0x01 : 0x03;
                bool result = await Task.Run(() =>
                {
                    Mutex sync_mutex = null;

                    // The mutex is only opened, never created, so the set command fails unless
                    // another process has already created it.
                    if (!Mutex.TryOpenExisting("SwitchLock_sync_9MaLRy2G", out sync_mutex))
                    {
                        Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "Cannot open mutex.(ID:cRAod)");
                        return false;
                    }

                    // Waits up to 30 seconds; on timeout the mutex is disposed here because the
                    // finally block below is not yet in effect.
                    if (!sync_mutex.WaitOne(30000))
                    {
                        Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "Waiting for mutex timeout expired.(ID:cRAod)");
                        sync_mutex.Dispose();
                        return false;
                    }

                    NamedPipeClientStream pipe = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                    try
                    {
                        // Connect waits up to 3 seconds; a timeout throws and lands in the catch,
                        // which returns false.
                        pipe.Connect(3000);
                        IPCMethods.SendCommandByNamedPipe(pipe, QAS_DRV_CFG_GUID, subcmd);
                        pipe.WaitForPipeDrain();
                        byte[] buffer = new byte[6];

                        pipe.Read(buffer, 0, buffer.Length);
                        // Byte 5 of the 6-byte reply is the outcome flag; any non-zero value
                        // counts as success.
                        bool setDrvCfgResult = Convert.ToBoolean(buffer[5]);
                        return setDrvCfgResult;
                    }
                    catch (Exception ex)
                    {
                        Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
                        return false;
                    }
                    finally
                    {
                        pipe.Close();
                        sync_mutex.ReleaseMutex();
                        sync_mutex.Dispose();
                    }
                });

                if (!result)
                {
                    // On failure the switch is flipped back so it shows the state the drive still
                    // has, and an error message is shown.
                    _radioBtn.IsChecked = !_radioBtn.IsChecked;
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }
                else if (_isShowWindowEnabled)
                {
                    // The helper window is launched only after a successful change and only if bit
                    // 2 was set; errors here are swallowed so they cannot undo the change already
                    // made.
                    NamedPipeClientStream pipe = null;
                    try
                    {
                        pipe = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                        pipe.Connect(3000);
                        if (_radioBtn.IsChecked == true)
                        {
                            IPCMethods.SendCommandByNamedPipe(pipe, QAS_RUNCMD_HELPER_V2, @"Plugins\SwitchLock\SwitchLockWindow.exe", 0x71L, "-msg check");
                        }
                        else
                        {
                            IPCMethods.SendCommandByNamedPipe(pipe, QAS_RUNCMD_HELPER_V2, @"Plugins\SwitchLock\SwitchLockWindow.exe", 0x71L, "-msg warning");
                        }
                        pipe.Close();
                    }
                    catch (Exception) { pipe?.Close(); }

                }

                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// The getter always resets the field to the fixed name, so a value given to the setter is
        /// never returned.
        /// </summary>
        public string PluginName
        {
            get
            {
                _pluginName = "SwitchLock™";
                return _pluginName;
            }
            set
            {
                _pluginName = value;
            }
        }

        public string PluginDescription
        {
            get
            {
                // Read from the host's localised strings on every get, which also overwrites any
                // value given to the setter.
                _pluginDescription = _host.GetStringByKey("MUI_SwitchLock_Info");
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }

        public bool CanNotify { get { return true; } }

        public bool NotificationEnabled
        {
            get
            {
                return _toastEnabled;
            }
            set
            {
                if (_toastEnabled != value)
                {
                    _toastEnabled = value;
                    // Only written when the value actually changes; the whole packed value is
                    // rebuilt from the current fields, so the switch and window bits are saved
                    // again as well.
                    uint state = GenerateFeatureState();
                    Registry.SetValueLM(_host.QuickAccessRegPath, "SwitchLockState", state);
                }
            }
        }

        /// <summary>
        /// Queries the drive state with sub-command 4 under the shared mutex, then decides
        /// visibility, enabled state and checked state of the switch on the UI thread.
        /// </summary>
        private async void CheckSwitchLockState()
        {
            Log.LogWrite(_host.Log, LogType.FileOnly, "CheckSwitchLockState", "Entering");

            GetStateResult stateResult = await Task.Run(() =>
            {
                GetStateResult result = new GetStateResult();

                Mutex sync_mutex = null;

                if (!Mutex.TryOpenExisting("SwitchLock_sync_9MaLRy2G", out sync_mutex))
                {
                    Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "Cannot open mutex.(ID:P10Zz)");
                    result.IsSuccess = false;
                    return result;
                }

                if (!sync_mutex.WaitOne(30000))
                {
                    Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "Waiting for mutex timeout expired.(ID:P10Zz)");
                    sync_mutex.Dispose();
                    result.IsSuccess = false;
                    return result;
                }

                NamedPipeClientStream pipe = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                try
                {
                    pipe.Connect(3000);
                    IPCMethods.SendCommandByNamedPipe(pipe, QAS_DRV_CFG_GUID, 0x04);
                    pipe.WaitForPipeDrain();
                    // Reply layout read below: byte 5 success, byte 10 password set, bytes 15 to
                    // 18 the security status as a uint in machine byte order.
                    byte[] buff = new byte[19];

                    pipe.Read(buff, 0, buff.Length);
                    result.IsSuccess = Convert.ToBoolean(buff[5]);
                    result.IsPwdSet = Convert.ToBoolean(buff[10]);
                    result.SecurityStatus = BitConverter.ToUInt32(buff, 15);
                }
                catch (Exception ex)
                {
                    Log.LogWrite(_host.Log, LogType.FileAndEvent, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
                }
                finally
                {
                    pipe.Close();
                    sync_mutex.ReleaseMutex();
                    sync_mutex.Dispose();
                }
                return result;
            });

            // Any failure, including a missing mutex, a timeout or a pipe exception, leaves
            // IsSuccess false and hides the plugin.
            if (!stateResult.IsSuccess)
            {
                _host.HidePluginUI(_pluginID);
                return;
            }

            // Three inconsistent or locked states disable the switch. Example: password set with
            // status 0x7 (supported, enabled, locked) matches the first; password set with status
            // 0x3 matches none, so the switch stays usable.
            Boolean enabledAndLocked = (stateResult.IsPwdSet && ((stateResult.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) > 0) && ((stateResult.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityLocked) != 0));
            Boolean pwdSetButSecurityOff = (stateResult.IsPwdSet && ((stateResult.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) == 0));
            Boolean pwdNotSetButSecurityOn = (!stateResult.IsPwdSet && ((stateResult.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) > 0));

            if (enabledAndLocked || pwdSetButSecurityOff || pwdNotSetButSecurityOn )
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, "CheckSwitchLockState", "IsPwdSet=" + stateResult.IsPwdSet + ", SecurityEnabled=" + (stateResult.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) + ", SecurityLocked=" + (stateResult.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityLocked));
                _radioBtn.IsEnabled = false;
                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_SwitchLock_Fail"));
                _host.ShowErrInfoUI(_pluginID);
            }
            else
            {
                _radioBtn.IsEnabled = true;
                _host.HideErrInfoUI(_pluginID);
            }
            _host.ShowPluginUI(_pluginID);
            // The checked state always follows whether a password is set, even when the switch is
            // disabled because of an error.
            _radioBtn.IsChecked = stateResult.IsPwdSet;
        }

        /// <summary>
        /// Packs the flags back into the registry layout; example: window on, notifications off,
        /// switch on gives 0b101 = 5.
        /// </summary>
        private uint GenerateFeatureState()
        {
            uint state = 0;
            state = _isShowWindowEnabled ? state | 0b_0100 : state;
            state = _toastEnabled ? state | 0b_0010 : state;
            state = (_radioBtn.IsChecked == true) ? state | 0b_0001 : state;
            return state;
        }
    }
}
