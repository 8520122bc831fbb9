using System.Windows;
using System.Windows.Controls;

namespace revit_mcp_plugin.UI
{
    /// <summary>
    /// The settings window: one tab per settings page (Gardetec Cloud, Relay). Commands that run
    /// while it is open hide it through RelayService and show it again afterwards.
    /// </summary>
    public sealed class SettingsWindow : Window
    {
        private readonly TabControl _tabs = new TabControl();
        private readonly TabItem _cloudTab;

        public SettingsWindow()
        {
            Title = "Settings";
            Width = 520;
            Height = 480;
            _cloudTab = new TabItem { Header = "Gardetec Cloud", Content = new Frame { Content = new CloudSettingsPage() } };
            _tabs.Items.Add(_cloudTab);
            _tabs.Items.Add(new TabItem { Header = "Relay", Content = new Frame { Content = new RelaySettingsPage() } });
            Content = _tabs;
        }

        /// <summary>
        /// Brings the cloud page to the front. The page holds every cloud field (URL, licence key,
        /// mode), so the advanced view the caller may ask for is that same page.
        /// </summary>
        internal void ShowCloudPage(bool advanced)
        {
            _tabs.SelectedItem = _cloudTab;
        }
    }
}
