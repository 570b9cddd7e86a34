/*
 * Stand-in for the Quick Access host, which is not shipped here: the shortest host example. It
 * creates each plug-in, calls Initialize with itself, shows what each hands in (switch, custom UI,
 * description, error info, loading state), forwards its window messages to ProcessMessage and
 * calls Release on exit. Start the AdminAgent stand-in first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using QuickAccess;

namespace QuickAccessHost
{
    public class HostWindow : Window, IQuickAccess
    {
        private class Slot
        {
            public GroupBox Box = new GroupBox { Margin = new Thickness(4) };
            public ContentControl Controller = new ContentControl();
            public ContentControl CustomUI = new ContentControl();
            public TextBlock Description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            public TextBlock ErrorInfo = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, Visibility = Visibility.Collapsed };
            public TextBlock Loading = new TextBlock { Text = "Loading...", Visibility = Visibility.Collapsed };
        }

        private readonly List<IPlugin> plugins = new List<IPlugin>
        {
            new BluelightShield.BluelightShield(),
            new DarkMode.DarkMode(),
            new SystemUsage.SystemUsage(),
            new Taskbarautohide.Taskbarautohide(),
            new SwitchLock.SwitchLock()
        };
        private readonly List<Slot> slots = new List<Slot>();

        [STAThread]
        public static void Main()
        {
            new Application().Run(new HostWindow());
        }

        public HostWindow()
        {
            Title = "Quick Access host example";
            Width = 420;
            Height = 640;
            ResourceDict = (ResourceDictionary)Application.LoadComponent(new Uri("/QuickAccessHost;component/Resources.xaml", UriKind.Relative));
            Log = new TsDotNetLib.Log(Path.Combine(Path.GetTempPath(), "QuickAccessHost.log"), "QuickAccessHost");
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            StackPanel panel = new StackPanel();
            Content = new ScrollViewer { Content = panel };
            for (int id = 0; id < plugins.Count; id++)
            {
                IPlugin plugin = plugins[id];
                Slot slot = new Slot();
                slot.Box.Content = new StackPanel { Children = { slot.Controller, slot.Loading, slot.CustomUI, slot.Description, slot.ErrorInfo } };
                slots.Add(slot);
                panel.Children.Add(slot.Box);
                plugin.Initialize(this, id);
                slot.Box.Header = plugin.PluginName;
                slot.Description.Text = plugin.PluginDescription;
                if (plugin.CanNotify)
                {
                    CheckBox notify = new CheckBox { Content = "Notifications", IsChecked = plugin.NotificationEnabled };
                    notify.Click += (sender, args) => plugin.NotificationEnabled = notify.IsChecked == true;
                    ((StackPanel)slot.Box.Content).Children.Add(notify);
                }
            }
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            foreach (IPlugin plugin in plugins)
                plugin.ProcessMessage(hwnd, (uint)msg, wParam, lParam);
            return IntPtr.Zero;
        }

        protected override void OnClosed(EventArgs e)
        {
            foreach (IPlugin plugin in plugins)
                plugin.Release();
            base.OnClosed(e);
        }

        public string AdminAgentPipeName
        {
            get { return "qa_admin_agent"; }
        }

        public string QuickAccessRegPath
        {
            get { return @"SOFTWARE\OEM\Quick Access"; }
        }

        public TsDotNetLib.Log Log { get; private set; }

        public ResourceDictionary ResourceDict { get; private set; }

        public ToggleSwitchButton CreateQaStyleToggleSwitchButton()
        {
            return new ToggleSwitchButton { MinWidth = 60 };
        }

        public string GetStringByKey(string key)
        {
            return (string)ResourceDict[key];
        }

        // Stands in for the usage tracking service: the event goes to the host's log.
        public void SendTrackEvent(string action, string category, string label)
        {
            TsDotNetLib.Log.LogWrite(Log, TsDotNetLib.LogType.INFO, "SendTrackEvent", category + ", " + label + ": " + action);
        }

        public void SetPluginControllerUI(int pluginID, UIElement controller)
        {
            slots[pluginID].Controller.Content = controller;
        }

        public void SetPluginCustomUI(int pluginID, UIElement customUI)
        {
            slots[pluginID].CustomUI.Content = customUI;
        }

        public void SetPluginDescriptionInfo(int pluginID, string description)
        {
            slots[pluginID].Description.Text = description;
        }

        public void ShowPluginUI(int pluginID)
        {
            slots[pluginID].Box.Visibility = Visibility.Visible;
        }

        public void HidePluginUI(int pluginID)
        {
            slots[pluginID].Box.Visibility = Visibility.Collapsed;
        }

        public void SetErrInfo(int pluginID, string errorInfo)
        {
            slots[pluginID].ErrorInfo.Text = errorInfo;
        }

        public void ShowErrInfoUI(int pluginID)
        {
            slots[pluginID].ErrorInfo.Visibility = Visibility.Visible;
        }

        public void HideErrInfoUI(int pluginID)
        {
            slots[pluginID].ErrorInfo.Visibility = Visibility.Collapsed;
        }

        public void StartLoadingAnimation(int pluginID)
        {
            slots[pluginID].Loading.Visibility = Visibility.Visible;
        }

        public void StopLoadingAnimation(int pluginID)
        {
            slots[pluginID].Loading.Visibility = Visibility.Collapsed;
        }
    }
}
