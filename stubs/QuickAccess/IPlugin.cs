/*
 * Stand-in for the plug-in interface of the Quick Access host, which is not shipped here. The host
 * creates each plug-in, calls Initialize with itself and an ID, forwards its window messages to
 * ProcessMessage and calls Release when it exits.
 */
using System;

namespace QuickAccess
{
    public interface IPlugin
    {
        int Initialize(IQuickAccess host, int pluginID);
        int Release();
        void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        string PluginName { get; set; }
        string PluginDescription { get; set; }
        bool CanNotify { get; }
        bool NotificationEnabled { get; set; }
    }
}
