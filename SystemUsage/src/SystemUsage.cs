/*
 * Quick Access plugin that lists the fan or system-usage modes a machine supports in a combo box
 * and switches between them through the local named pipe treadstone_qa_service. Initialize reads
 * the BIOS version from the registry into two flags, builds the combo box and calls GetFanStatus,
 * which asks the service for a capability status and has SetComboxUI add the matching items and
 * description. InitialComBoxStatus then asks for the current mode and selects its item, and host
 * message 32770 repeats that. Closing the drop-down sends the chosen item's tag back as the new
 * mode. Each exchange opens, uses and closes its own pipe connection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security.Principal;
using System.Reflection;
using System.IO.Pipes;
using TsDotNetLib;
using QuickAccess;
using System.Windows.Automation;
using System.Threading.Tasks;
using System.Threading;

namespace SystemUsage
{
    /// <summary>
    /// Keeps the host reference and plugin id from Initialize. Every host call below passes
    /// _pluginID back, so the host acts on this plugin's UI, loading animation and error text.
    /// </summary>
    public class SystemUsage : QuickAccess.IPlugin
    {
        public enum PLATFORM
        {
            Notebook,
            Desktop,
        } 

        /// <summary>
        /// Created by InitialComboxUI and filled by SetComboxUI. Its items carry mode tags as the
        /// strings "0" to "3". Combox_DropDownChange and SetComboSelectIndex read these tags rather
        /// than the localized item text.
        /// </summary>
        private ComboBox _combobox;

        /// <summary>
        /// Registry key under local machine that holds the Platform and SystemUsage values. Every
        /// pipe query checks these two values before it runs.
        /// </summary>
        protected const string QUICKACCESS_REG_PATH = @"SOFTWARE\OEM\Quick Access";
        protected const string SystemUsage_REG_VALUE = "SystemUsage";
        private const string REG_VALUE_PLATFORM = "Platform";
        private const string NORMAL_MODE = "Normal mode"; 
        private const string COOLBOOST_MODE = "CoolBoost Mode"; 
        private const string SILENT_MODE = "Silence mode"; 
        private const string PERFORMANCE_MODE = "Performance mode";
        private const string REG_VALUE_BIOS_VERSION = "BIOS_Version";

        /// <summary>
        /// Each tag string equals the numeric mode exchanged with the service.
        /// Combox_DropDownChange maps a tag to the same byte, and SetComboSelectIndex compares the
        /// parsed tag with the reported mode byte.
        /// </summary>
        private const string NORMAL_MODE_TAG = "0";
        private const string COOLBOOST_MODE_TAG = "1";
        private const string SILENT_MODE_TAG = "2";
        private const string PERFORMANCE_MODE_TAG = "3";

        private QuickAccess.IQuickAccess _host = null;

        /// <summary>
        /// Stays -1 until Initialize stores the id the host assigned.
        /// </summary>
        private int _pluginID = -1;
        private string _pluginName = null;
        private string _pluginDescription = null;
        /// <summary>
        /// Holds the last capability byte SetComboxUI accepted: 1, 2, 4 or 6. It keeps its previous
        /// value, initially 0, when the service reports 0 or an unlisted value.
        /// GetpluginDescription uses it to choose two-mode or three-mode text.
        /// </summary>
        private int _nSwitchFanTableCapability = 0;
        /// <summary>
        /// Set in Initialize from the BIOS_Version string. GetFanStatus uses them to decide which
        /// bits of its status reply hold the capability byte. Both stay false if the value is
        /// missing or is not of the form major.minor.
        /// </summary>
        private bool is_bios_larger_equal_2_62 = false;
        private bool is_bios_larger_equal_2_76 = false;

        private ToggleSwitchButton _radioBtn = null;

        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // The version is parsed as major.minor integers. For example, "2.70" gives 2 and 70
            // and sets only the 2.62 flag, while "3.01" sets both flags because any major above 2
            // counts. A string without exactly one dot leaves both flags false. A non-numeric part
            // makes int.Parse throw out of Initialize before any UI is built.
            string bios_version = TsDotNetLib.Registry.GetStringLM(_host.QuickAccessRegPath, REG_VALUE_BIOS_VERSION);
            if (bios_version != null) {
                string[] strList = bios_version.Split('.');
                if (strList.Length == 2) {
                    int main_version = int.Parse(strList[0]);
                    int sub_version = int.Parse(strList[1]);
                    if (main_version > 2) {
                        is_bios_larger_equal_2_62 = true;
                        is_bios_larger_equal_2_76 = true;
                    } else {
                        if (main_version == 2 && sub_version >= 62) {
                            is_bios_larger_equal_2_62 = true;
                        }
                        if (main_version == 2 && sub_version >= 76) {
                            is_bios_larger_equal_2_76 = true;
                        }
                    }
                }
            }

            // The combo box must exist before GetFanStatus runs, because SetComboxUI adds items to
            // it. GetFanStatus connects and then waits on its pipe task on this thread, so
            // Initialize can pause for up to the 3000 ms connect timeout plus the service's reply
            // time. When GetFanStatus returns, the items have been added or an error has been
            // shown.
            InitialComboxUI();
            GetFanStatus();
            TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.FILE, MethodInfo.GetCurrentMethod().Name, "GetFanStatus result: End");

            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            TextBlock tb = new TextBlock();

            // SelectedValuePath is set to Tag so that SelectedValue yields the mode tag. Index 0
            // preselects the first item. That item is Silence in capability layouts 2 and 6, and
            // Normal in the other layouts.
            _combobox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _combobox.SelectedValuePath = "Tag";
            _combobox.SelectedIndex = 0;
            _combobox.SetValue(AutomationProperties.NameProperty, _host.GetStringByKey("MUI_SystemUsage"));

            sp.Children.Add(_combobox);
            
            _host.SetPluginCustomUI(_pluginID, sp);
            // The handler is attached after the preselection and listens to DropDownClosed rather
            // than selection changes. As a result, the initial index and the programmatic
            // selection made by SetComboSelectIndex send no command. A command is sent each time
            // the list closes, even if the choice did not change.
            _combobox.DropDownClosed += new EventHandler(Combox_DropDownChange);

            // This call returns to Initialize at its first await. The selection is set later, when
            // the service's reply arrives.
            InitialComBoxStatus();


            return 0;
        }

        /// <summary>
        /// Nothing is held open between calls, because each handler closes its own pipe.
        /// </summary>
        public int Release()
        {
            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // The host forwards window messages here. Message 32770 re-reads the current mode and
            // reselects the matching item; every other message is ignored.
            switch (msg)
            {
                case 32770:
                    InitialComBoxStatus();
                    break;
            }
        }

        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            
            try
            {
                
                _host.HideErrInfoUI(_pluginID);
                string sLogstring = ((ToggleSwitchButton)sender).IsChecked ? "On" : "Off";
                _host.SendTrackEvent(sLogstring, "FunctionControl", SystemUsage_REG_VALUE);

                _host.StartLoadingAnimation(_pluginID);

                client_stream =
                    new System.IO.Pipes.NamedPipeClientStream(
                        ".",
                        "treadstone_qa_service",
                        System.IO.Pipes.PipeDirection.InOut);

                client_stream.Connect(3000);

                Int64 input = 7 | ((_radioBtn.IsChecked ? 2 : 0) << 16);

                int nError = await Task.Run(() => {
                    IPCMethods.SendCommandByNamedPipe(client_stream, 8, input);

                    client_stream.WaitForPipeDrain();

                    byte[] buffer = new byte[5 + sizeof(Int32)];
                    client_stream.Read(buffer, 0, buffer.Length);
                    Thread.Sleep(1000);

                    return BitConverter.ToInt32(buffer, 5);
                });

                if((nError & 0xFF)!=0)
                {
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }
 
                client_stream.Close();
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (System.Exception ec)
            {
                client_stream?.Close();
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }

        }

        private async void Combox_SelectedIndexChanged(object sender, SelectionChangedEventArgs EventArgs)
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            try
            {
                client_stream =
                    new System.IO.Pipes.NamedPipeClientStream(
                        ".",
                        "treadstone_qa_service",
                        System.IO.Pipes.PipeDirection.InOut);

                client_stream.Connect(3000);

                Int64 input = 0;

                int nError = await Task.Run(() => {
                    IPCMethods.SendCommandByNamedPipe(client_stream, 8, input);

                    client_stream.WaitForPipeDrain();

                    byte[] buffer = new byte[5 + sizeof(Int32)];
                    client_stream.Read(buffer, 0, buffer.Length);
                    Thread.Sleep(1000);

                    return BitConverter.ToInt32(buffer, 5);
                });

                if ((nError & 0xFF) != 0)
                {
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }

                client_stream.Close();
                _host.StopLoadingAnimation(_pluginID);
                
            }
            catch (System.Exception ec)
            {
                client_stream?.Close();
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }
        }
        /// <summary>
        /// Sends the selected mode to the service as command 8. If the low byte of the reply is
        /// non-zero, it shows the localized error text. The loading animation starts before
        /// connecting and is stopped on both the success path and the exception path.
        /// </summary>
        private async void Combox_DropDownChange(object sender, EventArgs e)
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            try
            {
                // Defaults to 0, the Normal mode, if the tag matches none of the four cases below.
                byte mode = 0;
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                client_stream =
                    new System.IO.Pipes.NamedPipeClientStream(
                        ".",
                        "treadstone_qa_service",
                        System.IO.Pipes.PipeDirection.InOut);

                client_stream.Connect(3000);

                // If the list is empty, SelectedItem is null and reading its Tag throws. The catch
                // below then closes the pipe, stops the animation and logs the error.
                Int64 input = 0;
                // use combox tag instead of combox Item
                // maybe easy to prevent language change error.

                switch ( ((ComboBoxItem)_combobox.SelectedItem).Tag.ToString() ) {
                    
                    case NORMAL_MODE_TAG :
                        mode = 0;
                        break;
                    case COOLBOOST_MODE_TAG :
                        mode = 1;
                        break;
                    case SILENT_MODE_TAG :
                        mode = 2;
                        break;
                    case PERFORMANCE_MODE_TAG :
                        mode = 3;
                        break;
                }
                // Shift binds tighter than |, so the mode lands in bit 16 and up, above the fixed
                // low value 7. For Performance (mode 3) the input is 7 | 0x30000 = 0x30007.
                input = 7 | mode << 16; 

                // The blocking write, drain and read run on a worker thread instead of the UI
                // thread. The reply is 5 leading bytes followed by a 32-bit result read from
                // offset 5. The one-second sleep after the read keeps the loading animation up,
                // and any error display waits that long.
                int nError = await Task.Run(() => {
                    IPCMethods.SendCommandByNamedPipe(client_stream, 8, input);

                    client_stream.WaitForPipeDrain();

                    byte[] buffer = new byte[5 + sizeof(Int32)];
                    client_stream.Read(buffer, 0, buffer.Length);
                    Thread.Sleep(1000);

                    return BitConverter.ToInt32(buffer, 5);
                });

                // Only the low byte of the result is checked, and any non-zero value there shows
                // the generic radio-control error.
                if ((nError & 0xFF) != 0)
                {
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }

                client_stream.Close();
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (System.Exception ec)
            {
                // Connection timeouts, pipe errors and a missing selection all end up here. They
                // are logged, but no error text is shown to the user, which differs from
                // InitialComBoxStatus.
                client_stream?.Close();
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }
        }

        /// <summary>
        /// Each read fetches the localized name from the host again, so a value passed to the
        /// setter is replaced on the next get.
        /// </summary>
        public string PluginName {
            get
            {
                _pluginName = _host.GetStringByKey("MUI_SystemUsage");
                return _pluginName;
            }
            set
            {
                _pluginName = value;
            }
        }
        /// <summary>
        /// Rebuilt on each read from the stored capability, so it follows whatever SetComboxUI last
        /// recorded. A value passed to the setter does not survive the next get.
        /// </summary>
        public string PluginDescription {
            get
            {
                _pluginDescription = GetpluginDescription(_nSwitchFanTableCapability);
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }

        public bool CanNotify
        {
            get {
                return false;
            }
        }

        private bool _toastEnabled = true;
        public bool NotificationEnabled
        {
            get { return _toastEnabled; }
            set
            {
                _toastEnabled = value;
            }
        }
        private async void InitialUIState()
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            try
            {
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, 0) != 1 )
                {
                    if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, SystemUsage_REG_VALUE, 0) == 1)
                    {
                        client_stream =
                            new System.IO.Pipes.NamedPipeClientStream( ".", "treadstone_qa_service", System.IO.Pipes.PipeDirection.InOut);
                        client_stream.Connect(3000);

                        int input = 519;

                        long lstatus = await Task.Run(() => {
                            IPCMethods.SendCommandByNamedPipe(client_stream, 9, input);

                            client_stream.WaitForPipeDrain();

                            byte[] buffer = new byte[5 + sizeof(Int64)];
                            client_stream.Read(buffer, 0, buffer.Length);

                            return BitConverter.ToInt64(buffer, 5);
                        });
                        if ((lstatus & 0xFF) == 0)
                        {
                            _radioBtn.IsChecked = (((lstatus & 0xFF00) >> 8) == 2);
                            
                        }
                        else
                        {
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                            _host.ShowErrInfoUI(_pluginID);
                        }

                        client_stream.Close();
                    }
                }
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (System.Exception ec)
            {
                client_stream?.Close();
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }

        }

        /// <summary>
        /// Reads the current mode with command 9 and input 519, then selects the matching item
        /// through SetComboSelectIndex. The query runs only if CheckLM does not report 1 for
        /// Platform and does report 1 for SystemUsage. Otherwise the method just starts and stops
        /// the loading animation.
        /// </summary>
        private async void InitialComBoxStatus()
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            try
            {
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, 0) != 1 )
                {
                    if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, SystemUsage_REG_VALUE, 0) == 1)
                    {
                        client_stream =
                            new System.IO.Pipes.NamedPipeClientStream( ".", "treadstone_qa_service", System.IO.Pipes.PipeDirection.InOut);
                        client_stream.Connect(3000);

                        int input = 519;

                        // The reply is 5 leading bytes followed by a 64-bit status at offset 5. A
                        // low byte of 0 means success, and bits 8 to 15 then hold the mode, which
                        // SetComboSelectIndex extracts.
                        long lstatus = await Task.Run(() => {
                            IPCMethods.SendCommandByNamedPipe(client_stream, 9, input);

                            client_stream.WaitForPipeDrain();

                            byte[] buffer = new byte[5 + sizeof(Int64)];
                            client_stream.Read(buffer, 0, buffer.Length);

                            return BitConverter.ToInt64(buffer, 5);
                        });
                        if ((lstatus & 0xFF) == 0)
                        {
                            SetComboSelectIndex(lstatus);
                            
                        }
                        else
                        {
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                            _host.ShowErrInfoUI(_pluginID);
                        }

                        client_stream.Close();
                    }
                }

                _host.StopLoadingAnimation(_pluginID);
            }
            catch (System.Exception ec)
            {
                client_stream?.Close();
                _host.StopLoadingAnimation(_pluginID);
                // Unlike the other handlers, a failure here also shows the error text. A service
                // that cannot be reached within 3000 ms is therefore visible to the user, not only
                // logged.
                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                _host.ShowErrInfoUI(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }
        }
        /// <summary>
        /// Queries a status with command 9 and input 7, picks the capability byte out of it
        /// according to the BIOS flags, and passes that byte to SetComboxUI. Unlike the other
        /// queries, it waits on the task synchronously before awaiting it. When called from
        /// Initialize, the combo box is therefore filled before the panel is handed to the host.
        /// </summary>
        private async void GetFanStatus()
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            try
            {
                int nError = 0;
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, 0) != 1)
                {
                    if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, SystemUsage_REG_VALUE, 0) == 1)
                    {
                        client_stream =
                            new System.IO.Pipes.NamedPipeClientStream( ".", "treadstone_qa_service", System.IO.Pipes.PipeDirection.InOut);
                        client_stream.Connect(3000);

                        // The pipe framing matches InitialComBoxStatus: a command and input go
                        // out, and a 64-bit status is read from offset 5 of the reply.
                        int input = 7;
                        Task<long> resultTask = Task.Run(()=> {
                            IPCMethods.SendCommandByNamedPipe(client_stream, 9, input);

                            client_stream.WaitForPipeDrain();

                            byte[] buffer = new byte[5 + sizeof(Int64)];
                            client_stream.Read(buffer, 0, buffer.Length);

                            return BitConverter.ToInt64(buffer, 5);
                            }
                        );

                        // WhenAll over one task only wraps that task. Wait rethrows a fault as an
                        // AggregateException, which is logged here and not rethrown. The status
                        // check below then logs whether the task completed or faulted.
                        Task t = Task.WhenAll(resultTask);
                        try
                        {
                            t.Wait();
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An UnauthorizedAccessException error occurred: " + ex.Message);
                        }
                        catch (AggregateException ec)
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "Caught aggregate exception-Task.Wait behavior: " + ec.Message);
                        }
                        catch (System.Exception ex)
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
                        }

                        if(t.Status == TaskStatus.RanToCompletion)
                            Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "Init GetFanStatus result: 1" );
                        else if ( t.Status == TaskStatus.Faulted)
                            Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "Init GetFanStatus result: " + nError.ToString());

                        // resultTask has already finished at this point, so this await continues
                        // immediately without yielding. If the task faulted, the await rethrows
                        // its exception. The outer catch then closes the pipe and stops the
                        // animation, and the combo box stays empty.
                        long lstatus = await resultTask;
                        Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "output result: " + lstatus.ToString());
                        if ((lstatus & 0xFF) == 0)
                        {
                            
                            // Before 2.62 the capability is bits 8 to 15; from 2.76 it is bits 16
                            // to 23; in between, only bits 16 and 17 are kept. Any version at or
                            // above 2.76 also passes 2.62, which is why the branches are ordered
                            // this way. For a status of 0x060000, a 2.80 BIOS yields 6 (three
                            // modes) and a 2.70 BIOS yields 6 & 3 = 2 (Silence and Normal). A 2.50
                            // BIOS reads bits 8 to 15 and yields 0 (Normal only).
                            if (!is_bios_larger_equal_2_62) {
                                SetComboxUI((byte)((lstatus & 0xFF00) >> 8));
                            } else if (is_bios_larger_equal_2_76) {
                                SetComboxUI((byte)((lstatus & 0xFF0000 ) >> 16));
                            } else {
                                lstatus = lstatus >> 16;
                                lstatus = lstatus & 0x0003;
                                SetComboxUI((byte)lstatus);
                            }

                        }
                        else
                        {
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                            _host.ShowErrInfoUI(_pluginID);
                        }

                        client_stream.Close();
                        
                    }
                }
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (System.Exception ec)
            {
                client_stream?.Close();
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }
        }
        private async void GetFanStatus_1()
        {
            System.IO.Pipes.NamedPipeClientStream client_stream = null;
            try
            {
                int nError = 0;
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, 0) != 1)
                {
                    if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, SystemUsage_REG_VALUE, 0) == 1)
                    {
                        client_stream =
                            new System.IO.Pipes.NamedPipeClientStream( ".", "treadstone_qa_service", System.IO.Pipes.PipeDirection.InOut);
                        client_stream.Connect(3000);

                        int input = 7;
                        Task<long> resultTask = Task.Run(()=> {
                            IPCMethods.SendCommandByNamedPipe(client_stream, 9, input);

                            client_stream.WaitForPipeDrain();

                            byte[] buffer = new byte[5 + sizeof(Int64)];
                            client_stream.Read(buffer, 0, buffer.Length);

                            return BitConverter.ToInt64(buffer, 5);
                            }
                        );

                        Task t = Task.WhenAll(resultTask);
                        try
                        {
                            t.Wait();
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An UnauthorizedAccessException error occurred: " + ex.Message);
                        }
                        catch (AggregateException ec)
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "Caught aggregate exception-Task.Wait behavior: " + ec.Message);
                        }
                        catch (System.Exception ex)
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
                        }

                        if(t.Status == TaskStatus.RanToCompletion)
                            Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "Init GetFanStatus result: 1" );
                        else if ( t.Status == TaskStatus.Faulted)
                            Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "Init GetFanStatus result: " + nError.ToString());

                        long lstatus = await resultTask;
                        Log.LogWrite(_host.Log, LogType.FILE, MethodInfo.GetCurrentMethod().Name, "output result: " + lstatus.ToString());
                        if ((lstatus & 0xFF) == 0)
                        {
                            
                            if (!is_bios_larger_equal_2_62) {
                                SetComboxUI((byte)((lstatus & 0xFF00) >> 8));
                            } else if (is_bios_larger_equal_2_76) {
                                SetComboxUI((byte)((lstatus & 0xFF0000 ) >> 16));
                            } else {
                                lstatus = lstatus >> 16;
                                lstatus = lstatus & 0x0003;
                                SetComboxUI((byte)lstatus);
                            }

                        }
                        else
                        {
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                            _host.ShowErrInfoUI(_pluginID);
                        }

                        client_stream.Close();
                        
                    }
                }
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (System.Exception ec)
            {
                client_stream?.Close();
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ec.Message);
            }
        }

        /// <summary>
        /// Creates an empty combo box with the host's QAComboBox style. Items are added later by
        /// SetComboxUI.
        /// </summary>
        private void InitialComboxUI()
        {
            _combobox = new ComboBox();
            _combobox.Margin = new Thickness(0, 12, 0, 0);
            _combobox.Style = (Style)_host.ResourceDict["QAComboBox"];
        }
        /// <summary>
        /// Turns the capability byte into combo box items in a fixed order and updates the host's
        /// description text. Items are appended rather than replaced, so each call adds to whatever
        /// the list already holds.
        /// </summary>
        private void SetComboxUI(byte byFanTableCapability)
        {
            ComboBoxItem NormalMode_item = new ComboBoxItem();
            ComboBoxItem CoolBoostMode_item = new ComboBoxItem();
            ComboBoxItem SilenceMode_item = new ComboBoxItem();


            // Capability 0 adds only Normal and leaves _nSwitchFanTableCapability unchanged, which
            // is 0 on the first call. The description therefore comes from the case-0 branch of
            // GetpluginDescription.
            if ((byFanTableCapability & 0xFF) == 0)
            {
                NormalMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_NormalMode");
                NormalMode_item.Tag = NORMAL_MODE_TAG;
                _combobox.Items.Add(NormalMode_item);

                _host.SetPluginDescriptionInfo(_pluginID, GetpluginDescription(_nSwitchFanTableCapability));
            }
            else
            {
                // Four values pick a layout: 1 gives Normal and CoolBoost, 2 gives Silence and
                // Normal, 4 gives Normal and Performance, and 6 gives Silence, Normal and
                // Performance. Any other non-zero value adds no items and keeps the previous
                // capability for the description.
                switch (byFanTableCapability)
                {
                    case 1:
                        NormalMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_NormalMode");
                        NormalMode_item.Tag = NORMAL_MODE_TAG;
                        // The CoolBoost label is the fixed constant rather than a host-localized
                        // string, here and in the description.
                        CoolBoostMode_item.Content = COOLBOOST_MODE;
                        CoolBoostMode_item.Tag = COOLBOOST_MODE_TAG;
                        _combobox.Items.Add(NormalMode_item);
                        _combobox.Items.Add(CoolBoostMode_item);
                        _nSwitchFanTableCapability = 1;
                        break;
                    case 2:
                        SilenceMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_SilenceMode");
                        SilenceMode_item.Tag = SILENT_MODE_TAG;
                        NormalMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_NormalMode");
                        NormalMode_item.Tag = NORMAL_MODE_TAG;
                        _combobox.Items.Add(SilenceMode_item);
                        _combobox.Items.Add(NormalMode_item);
                        _nSwitchFanTableCapability = 2;
                        break;
                    case 4:
                        NormalMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_NormalMode");
                        NormalMode_item.Tag = NORMAL_MODE_TAG;
                        CoolBoostMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_PerformanceMode");
                        // For capability 4, the second item object carries the Performance text
                        // and tag, so selecting it sends mode 3.
                        CoolBoostMode_item.Tag = PERFORMANCE_MODE_TAG;
                        _combobox.Items.Add(NormalMode_item);
                        _combobox.Items.Add(CoolBoostMode_item);
                        _nSwitchFanTableCapability = 4;
                        break;
                    case 6:
                        SilenceMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_SilenceMode");
                        SilenceMode_item.Tag = SILENT_MODE_TAG;
                        NormalMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_NormalMode");
                        NormalMode_item.Tag = NORMAL_MODE_TAG;
                        ComboBoxItem PerformanceMode_item = new ComboBoxItem();
                        PerformanceMode_item.Content = _host.GetStringByKey("MUI_SystemUsage_PerformanceMode");
                        PerformanceMode_item.Tag = PERFORMANCE_MODE_TAG;
                        _combobox.Items.Add(SilenceMode_item);
                        _combobox.Items.Add(NormalMode_item);
                        _combobox.Items.Add(PerformanceMode_item);
                        _nSwitchFanTableCapability = 6;
                        break;
                }

                _host.SetPluginDescriptionInfo(_pluginID, GetpluginDescription(_nSwitchFanTableCapability));
            }
        }
        /// <summary>
        /// Takes bits 8 to 15 of the status as the mode; the cast to byte drops any higher bits. It
        /// selects the first item whose tag parses to that byte, and sets index 0 if none matches.
        /// For a status of 0x0300 the mode is 3: that is index 2 in layout 6 and index 1 in layout
        /// 4. In layout 2 there is no match, so index 0 (Silence) is selected.
        /// </summary>
        private void SetComboSelectIndex(long lindex)
        {
            int index = 0;
            byte byMode = (byte)(lindex >> 8);

            for (int i = 0; i < _combobox.Items.Count; i++)
            {
                if (Convert.ToByte(((ComboBoxItem)_combobox.Items[i]).Tag.ToString()) == byMode)
                {
                    index = i;
                    break;
                }
            }

            _combobox.SelectedIndex = index;
        }

        /// <summary>
        /// Builds the description from localized mode names and notes. Capabilities 1, 2 and 4 get
        /// the two-mode title and two entries, in the same order as the combo box items. Every
        /// other value gets the three-mode title with Silence, Normal and Performance entries.
        /// </summary>
        private string GetpluginDescription(int nSwitchFanTableCapability)
        {
            string strDescription = string.Empty;
            string strTitle = string.Empty;

            string strNormalMode = _host.GetStringByKey("MUI_SystemUsage_NormalMode");
            string strSilenceMode = _host.GetStringByKey("MUI_SystemUsage_SilenceMode");
            string strPerformanceMode = _host.GetStringByKey("MUI_SystemUsage_PerformanceMode");

            string strNormalModeNote = _host.GetStringByKey("MUI_SystemUsage_NormalModeNote");
            string strSilenceModeNote = _host.GetStringByKey("MUI_SystemUsage_SilenceModeNote");
            string strPerformanceModeNote = _host.GetStringByKey("MUI_SystemUsage_PerformanceModeNote");


            switch (nSwitchFanTableCapability)
            {
                case 1:
                    strTitle = _host.GetStringByKey("MUI_SystemUsage_Two_Note");
                    // Each entry is a "- name" line followed by its note, with blank lines between
                    // entries. The CoolBoost entry in case 1 has a name but no note line.
                    strDescription = string.Format("{0}\n\n- {1}\n{2}\n\n- {3}\n", strTitle,
                                                            strNormalMode, strNormalModeNote,
                                                            COOLBOOST_MODE);
                    break;
                case 2:
                    strTitle = _host.GetStringByKey("MUI_SystemUsage_Two_Note");
                    strDescription = string.Format("{0}\n\n- {1}\n{2}\n\n- {3}\n{4}\n", strTitle,
                                                            strSilenceMode, strSilenceModeNote,
                                                            strNormalMode, strNormalModeNote);
                    break;
                case 4:
                    strTitle = _host.GetStringByKey("MUI_SystemUsage_Two_Note");
                    strDescription = string.Format("{0}\n\n- {1}\n{2}\n\n- {3}\n{4}\n", strTitle,
                                                            strNormalMode, strNormalModeNote,
                                                            strPerformanceMode, strPerformanceModeNote);
                    break;
                // Values 0, 3, 5 and 6 and the default branch all produce identical three-mode
                // text. A capability that SetComboxUI never stored, such as 0, still yields a full
                // description.
                case 0:
                case 3:
                case 5:
                case 6:
                    strTitle = _host.GetStringByKey("MUI_SystemUsage_Three_Note");
                    strDescription = string.Format("{0}\n\n- {1}\n{2}\n\n- {3}\n{4}\n\n- {5}\n{6}\n", strTitle,
                                                            strSilenceMode, strSilenceModeNote,
                                                            strNormalMode, strNormalModeNote,
                                                            strPerformanceMode, strPerformanceModeNote);
                    break;
                default:
                    strTitle = _host.GetStringByKey("MUI_SystemUsage_Three_Note");
                    strDescription = string.Format("{0}\n\n- {1}\n{2}\n\n- {3}\n{4}\n\n- {5}\n{6}\n", strTitle,
                                                            strSilenceMode, strSilenceModeNote,
                                                            strNormalMode, strNormalModeNote,
                                                            strPerformanceMode, strPerformanceModeNote);
                    break;

            }
            return strDescription;
        }
    }

}
