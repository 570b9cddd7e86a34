/*
 * Code-behind for the information panel: the constructor loads its XAML, and a navigation handler
 * opens a link's URI through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows;

namespace DarkMode
{
    /// <summary>
    /// DarkModeInformation.xaml 的交互逻辑
    /// </summary>
    public partial class DarkModeInformation : UserControl
    {
        public DarkModeInformation()
        {
            InitializeComponent();
        }
        private void RequestNavigateHandler(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }
    }
}
