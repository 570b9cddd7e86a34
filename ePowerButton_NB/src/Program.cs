using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Interop;
using System.Globalization;

namespace ePowerButton_NB
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public class App : Application, System.Windows.Markup.IComponentConnector
    {
        internal enum ACTIONSTATE
        {
            None,
            Lock,
            Sleep,
            Hibernate,
            Restart,
            Shutdown,
            Turn_Display_Off
        }

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int SetForegroundWindow(IntPtr hwnd);
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern int SetActiveWindow(IntPtr hwnd);
        
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern int FindWindow(string strclassName, string strWindowName);
        [DllImport("user32.dll")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);

        [STAThread]
        public static void Main(string[] args)
        {
            if (CheckGuestAccount() == true)
            {
                return;
            }
            else
            {
                String prod_name = "Alririo";
                RegistryKey reg_key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OEM\Quick Access");
                if (reg_key != null)
                {
                    try
                    {
                        prod_name = reg_key.GetValue("Manufacturer_Name").ToString();
                    }
                    catch { }
                    reg_key.Close();
                }
                window_name = new CultureInfo("en-US", false).TextInfo.ToTitleCase(prod_name) + window_name;
                int handle = FindWindow(null, window_name);
                if (handle > 0)
                {
                    if (args.Length <= 0)
                    {
                        SendMessage(handle, ePowerButton_NB.MainWindow.WM_SHOW_POWER_BUTTON, 0, 0);
                        return;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    if (args.Length > 0)
                    {
                        RunCommand(args[0]);
                        if (args[0] == "-s")
                        {
                            apprun_check(args[0]);
                            return;
                        }
                    }
                    else
                    {
                        apprun_check("0");
                        return;
                    }
                }
            }
        }

        internal static String window_name = " Power Button";

        // Runs a command-line action: 1 sleep, 2 hibernate, 3 shut down, 4 display off.
        internal static void RunCommand(string command)
        {
            bool modernstandby = false;
            if (TsDotNetLib.Registry.ValueExistsLM(@"SOFTWARE\OEM\Quick Access", "ModernStandby") &&
                TsDotNetLib.Registry.CheckLM(@"SOFTWARE\OEM\Quick Access", "ModernStandby") == 1)
            {
                modernstandby = true;
            }

            if (command == "1" && !modernstandby)
                System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, true, false);
            else if (command == "2")
                System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Hibernate, true, false);
            else if (command == "3")
            {
                if (DoShutdownAndUpdate() == true)
                {
                    Win32Methods.DoExitWin(Win32Methods.EWX_SHUTDOWN);
                }
                else
                {
                    Win32Methods.DoExitWin(Win32Methods.EWX_SHUTDOWN | Win32Methods.EWX_HYBRID_SHUTDOWN);
                }
            }
            else if (command == "4" || (command == "1") && modernstandby)
            {
                //turn off display.
                bool isStandby = true;
                SendMessage(-1, WM_SYSCOMMAND, SC_MONITORPOWER, isStandby ? 2 : -1);
            }
        }

        protected static void apprun_check(string command)
        {

            App app = new App();
            app.InitializeComponent();
            //run as hide
            Process proc = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(proc.ProcessName);
            bool isLaunch = false;
            if (command == "-s")
                isLaunch = false;
            else
                isLaunch = true;

            if (procs.Length == 1)
            {
                app.Run(new MainWindow(isLaunch));
            }
            else
            {
                bool showFrmHid = false;
                for (int i = 0; i < procs.Length; i++)
                {
                    if (procs[i].Id != proc.Id)
                    {
                        if (procs[i].SessionId == proc.SessionId)
                        {
                            ShowWindowAsync(procs[i].MainWindowHandle, 1);
                            SetForegroundWindow(procs[i].MainWindowHandle);
                            SetActiveWindow(procs[i].MainWindowHandle);
                            showFrmHid = false;
                            break;
                        }
                        else
                        {
                            showFrmHid = true;
                        }
                    }
                }
                if (showFrmHid)
                {
                    app.Run(new MainWindow(isLaunch));
                }
            }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);

                if (RenderCapability.Tier >> 16 >= 2)
                {
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                }
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
            catch
            {
            }
            Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        private static bool CheckGuestAccount()
        {
            bool bRet = false;

            WindowsIdentity userIdentity = new WindowsIdentity(WindowsIdentity.GetCurrent().Token);

            if (userIdentity.IsGuest)
            {
                bRet = true;
            }

            return bRet;
        }

        private static Boolean DoShutdownAndUpdate()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (key != null)
            {
                try
                {
                    object obj = key.GetValue("SecurityUpdatesRebootRequiredNotificationTime", null);
                    if(obj != null)
                    {
                        // E.g. "yyyy-MM-dd HH:mm:ss"
                        string[] s = obj.ToString().Split(' ');
                        string date = s[0];
                        string time = s[1];

                        string[] dateParams = date.Split('-');
                        string[] timeParams = time.Split(':');

                        DateTime dateTime = new DateTime(
                            int.Parse(dateParams[0]),
                            int.Parse(dateParams[1]),
                            int.Parse(dateParams[2]),
                            int.Parse(timeParams[0]),
                            int.Parse(timeParams[1]),
                            int.Parse(timeParams[2]));

                        dateTime = dateTime.AddDays(-1);
                        dateTime = dateTime.AddHours(-15);

                        DateTime now = System.DateTime.Now;
                        return (now.Ticks - dateTime.Ticks) > 0;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    key.Close();
                }
            }
            return false;
        }

        private static int WM_SYSCOMMAND = 274;
        private static int SC_MONITORPOWER = 0xF170;
        private bool _contentLoaded;

        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            
            (Application.Current.MainWindow as MainWindow).Window_Closing(sender, e);
            e.Cancel = false;
            Environment.Exit(0);
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.SessionEnding += new System.Windows.SessionEndingCancelEventHandler(this.App_SessionEnding);
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ePowerButton_NB;component/app.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);        
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;
        }
    }
}
