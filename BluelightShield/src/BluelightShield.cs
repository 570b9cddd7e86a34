/*
 * Quick-access plugin that shows an on/off toggle and a four-level reduction combo box, and keeps
 * them in step with a packed registry value named BluelightState. Initialize reads that value and
 * builds the UI, and ProcessMessage reads it again when message 32770 arrives. A toggle or level
 * change packs the current UI state with GenerateFeatureState and sends it as command 7 over a
 * named pipe to the host's admin agent. A notification setting change writes the packed state
 * directly to the registry. All of these use one bit layout: bit 0 for on, bit 1 for
 * notifications, and the higher bits for the level index.
 */
using System;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Media;
using System.Reflection;
using System.Windows.Media.Animation;
using QuickAccess;
using TsDotNetLib;

namespace BluelightShield
{
    public class BluelightShield : IPlugin
    {
        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;

        private ComboBox _combobox;
        private ToggleSwitchButton _radioBtn;

        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // Decoding example: a stored value of 11 (binary 1011) means on (bit 0 set),
            // notifications on (bit 1 set) and level 11 >> 2 = 2, the high reduction item.
            int data = Registry.CheckLM(_host.QuickAccessRegPath, "BluelightState", 0u);
            _toastEnabled = (data & (0x1 << 1)) >> 1 == 1;

            //Create (On/Off) toggle radio button and set UI
            _radioBtn = _host.CreateQaStyleToggleSwitchButton();
            _radioBtn.ToggleSwitchButtonChange += radioBtn_RadioChanged;
            _radioBtn.IsChecked = (data & 0x01) == 1;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            //Create custom UI 
            StackPanel customPanel = new StackPanel();
            customPanel.Orientation = Orientation.Vertical;
            
            TextBlock backlightDescription = new TextBlock();
            backlightDescription.TextWrapping = TextWrapping.Wrap;
            backlightDescription.VerticalAlignment = VerticalAlignment.Center;
            backlightDescription.Foreground = (Brush)_host.ResourceDict["BaseColorB"];
            backlightDescription.FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"];
            backlightDescription.FontSize = (double)_host.ResourceDict["DefaultlFontSize"];

            backlightDescription.Text = _host.GetStringByKey("MUI_BlueLight_ComboBox");

            //ComboboxItem
            _combobox = new ComboBox();
            _combobox.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, _host.GetStringByKey("MUI_BlueLight_ComboBox"));
            _combobox.Margin = new Thickness(0, 12, 0, 0);
            _combobox.Style = (Style)_host.ResourceDict["QAComboBox"];
            ComboBoxItem item1 = new ComboBoxItem();
            item1.Content = _host.GetStringByKey("MUI_BlueLight_LowReduction");
            item1.Tag = "0";
            ComboBoxItem item2 = new ComboBoxItem();
            item2.Content = _host.GetStringByKey("MUI_BlueLight_MediumReduction");
            item2.Tag = "1";
            ComboBoxItem item3 = new ComboBoxItem();
            item3.Content = _host.GetStringByKey("MUI_BlueLight_HighReduction");
            item3.Tag = "2";
            ComboBoxItem item4 = new ComboBoxItem();
            item4.Content = _host.GetStringByKey("MUI_BlueLight_LongHourMode");
            item4.Tag = "3";

            _combobox.Items.Add(item1);
            _combobox.Items.Add(item2);
            _combobox.Items.Add(item3);
            _combobox.Items.Add(item4);
            
            _combobox.VerticalAlignment = VerticalAlignment.Center;
            // Each Tag holds the level index as a string from "0" to "3". With SelectedValuePath
            // set to Tag, SelectedValue is that string, which radioBtn_RadioChanged maps to a
            // level name and GenerateFeatureState parses back into a number.
            _combobox.SelectedValuePath = "Tag";

            //setting selected item
            _combobox.SelectedIndex = 0;
            // The first item is selected beforehand so that a selection exists before the stored
            // level (data shifted right by two) is applied.
            _combobox.SelectedValue = (data >> 2);

            _combobox.SelectionChanged += combobox_SelectionChanged; //load after set selected item

            customPanel.Children.Add(backlightDescription);
            customPanel.Children.Add(_combobox);
            _host.SetPluginCustomUI(_pluginID, customPanel);

            return 0;
        }

        public int Release()
        {
            return 0;
        }

        //callback at notification
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == 32770) //WM_FEATURE_STATE_CHANGED
            {
                // Reads the same bit layout as Initialize, so the toggle, the notification flag
                // and the combo box show the current stored state.
                int data = Registry.CheckLM(_host.QuickAccessRegPath, "BluelightState", 0u);
                _radioBtn.IsChecked = (data & 0x01) == 1;

                _toastEnabled = (data & (0x1 << 1)) >> 1 == 1;

                //update combox
                _combobox.SelectionChanged -= new SelectionChangedEventHandler(combobox_SelectionChanged);
                // The selection handler is detached around this assignment so that syncing from
                // the registry does not run radioBtn_RadioChanged and send the same state back to
                // the agent.
                _combobox.SelectedValue = (data >> 2);
                _combobox.SelectionChanged += combobox_SelectionChanged;
            }
        }

        /// <summary>
        /// Handles toggle changes and, through combobox_SelectionChanged, level changes. Because it
        /// is async void, exceptions are handled in the catch block, which closes the pipe, stops
        /// the loading animation and logs the message.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            NamedPipeClientStream agentClient = null;
            try
            {
                string status = ((ToggleSwitchButton)sender).IsChecked ? "On" : "Off";
                string bluelightLevel = string.Empty;

                // The level name is used only in the tracking event below. A value outside "0" to
                // "3" leaves it empty.
                switch (_combobox.SelectedValue.ToString())
                {
                    case "0":
                        bluelightLevel = "LowReduction";
                        break;
                    case "1":
                        bluelightLevel = "MediumReduction";
                        break;
                    case "2":
                        bluelightLevel = "HighReduction";
                        break;
                    case "3":
                        bluelightLevel = "LongHourMode";
                        break;
                }

                _host.SendTrackEvent(status, "FunctionControl", "BluelightShield, " + bluelightLevel);

                //start loading animation
                _host.StartLoadingAnimation(_pluginID);

                //connec to QuickAccess Admin Agent
                agentClient = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                // Waits up to 3000 ms for the agent pipe. On timeout it throws, and control goes
                // to the catch block.
                agentClient.Connect(3000);

                //get feature reg 
                uint data = GenerateFeatureState();
                // The state is packed on the UI thread first, because GenerateFeatureState reads
                // the controls. Only the blocking write, the drain and the 100 ms pause run on a
                // pool thread, so the loading animation keeps playing.
                await Task.Run<bool>(() =>
                {
                    IPCMethods.SendCommandByNamedPipe(agentClient, 7, data);
                    agentClient.WaitForPipeDrain();
                    Thread.Sleep(100);
                    return true;
                });

                // Close the pipe
                agentClient.Close();

                //close loading animation
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                // agentClient is still null if the failure happened before the pipe was created.
                agentClient?.Close();
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.FileAndEventLog, System.Reflection.MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the toggle as the sender, so the command carries the new level together with the
        /// current on/off status.
        /// </summary>
        private void combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //radio button reaction
            radioBtn_RadioChanged(_radioBtn, e);
        }

        #region IPlugin methods
        public string PluginName
        {
            // Resets the name to the fixed value on every read, so a value given to the setter is
            // never returned.
            get
            {
                //set default PluginName
                _pluginName = "Bluelight Shield™";
                return _pluginName;
            }
            set { _pluginName = value; }
        }

        public string PluginDescription
        {
            get
            {
                _pluginDescription = _host.GetStringByKey("MUI_BlueLight_Info");
                return _pluginDescription;
            }
            set { _pluginDescription = value; }
        }

        public bool CanNotify
        {
            get { return true; }
        }

        /// <summary>
        /// Starts as true, but Initialize overwrites it from bit 1. GenerateFeatureState sets bit 1
        /// from this field.
        /// </summary>
        private bool _toastEnabled = true;

        public bool NotificationEnabled
        {
            get { return _toastEnabled; }
            set
            {
                // Only a real change is written. Unlike toggle and level changes, this update goes
                // to the registry rather than through the agent pipe.
                if (_toastEnabled != value)
                {
                    _toastEnabled = value;
                    //update reg value to notify agent to show toast
                    uint data = GenerateFeatureState();
                    Registry.SetValueLM(_host.QuickAccessRegPath, "BluelightState", data);
                }
            }
        }

        private uint GenerateFeatureState()
        {
            // Worked example: tag "2" with notifications on and the toggle on gives 2 << 2 = 8,
            // then 8 | 2 = 10, then 10 | 1 = 11. A non-numeric selected value makes uint.Parse
            // throw.
            uint data = uint.Parse(_combobox.SelectedValue.ToString()) << 2;
            data = (_toastEnabled == true) ? data | 0x02 : data;
            data = (_radioBtn.IsChecked == true) ? data | 0x01 : data;
            return data;
        }
        #endregion
    }
}
