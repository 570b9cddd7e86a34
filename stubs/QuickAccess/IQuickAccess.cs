/*
 * Stand-in for the host interface of Quick Access, which is not shipped here: what a plug-in may
 * ask of the host. The example host in stubs/QuickAccessHost implements it.
 */
using System.Windows;

namespace QuickAccess
{
    public interface IQuickAccess
    {
        string AdminAgentPipeName { get; }
        string QuickAccessRegPath { get; }
        TsDotNetLib.Log Log { get; }
        ResourceDictionary ResourceDict { get; }
        ToggleSwitchButton CreateQaStyleToggleSwitchButton();
        string GetStringByKey(string key);
        void SendTrackEvent(string action, string category, string label);
        void SetPluginControllerUI(int pluginID, UIElement controller);
        void SetPluginCustomUI(int pluginID, UIElement customUI);
        void SetPluginDescriptionInfo(int pluginID, string description);
        void ShowPluginUI(int pluginID);
        void HidePluginUI(int pluginID);
        void SetErrInfo(int pluginID, string errorInfo);
        void ShowErrInfoUI(int pluginID);
        void HideErrInfoUI(int pluginID);
        void StartLoadingAnimation(int pluginID);
        void StopLoadingAnimation(int pluginID);
    }
}
