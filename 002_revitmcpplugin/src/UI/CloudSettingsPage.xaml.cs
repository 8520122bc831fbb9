/*
 * Backs the settings page for the cloud link. On load it copies the stored URL, key presence and
 * mode into the controls, and a two-second timer keeps the status line in step with the running
 * link until the page unloads. Save reads the controls back and writes them through one
 * load-change-save call, then reloads the fields so the key label shows the new state. Apply does
 * the same save and then restarts the link only if it is already running, so a stopped link stays
 * stopped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;

namespace revit_mcp_plugin.UI
{
    public partial class CloudSettingsPage : Page
    {
        private const string SavedKeyPlaceholder = "•••• (saved)";
        private const string NoKeyPlaceholder = "(no key saved)";
        /// <summary>
        /// Polls CloudLink.Instance.Status rather than being notified, because the link changes its
        /// status from background tasks. Dispatcher ticks run on the UI thread, so the text block
        /// can be set directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _statusTimer;

        public CloudSettingsPage()
        {
            InitializeComponent();

            _statusTimer = new System.Windows.Threading.DispatcherTimer();
            _statusTimer.Interval = TimeSpan.FromSeconds(2);
            _statusTimer.Tick += StatusTimer_Tick;

            // The timer starts and stops with the page's lifetime, so a page that has been
            // navigated away from stops polling.
            Loaded += CloudSettingsPage_Loaded;
            Unloaded += CloudSettingsPage_Unloaded;
        }

        private void CloudSettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettingsIntoFields();
            RefreshStatus();
            _statusTimer.Start();
        }

        private void CloudSettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Stop();
        }

        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            StatusTextBlock.Text = CloudLink.Instance.Status;
        }

        private void LoadSettingsIntoFields()
        {
            ServiceSettings settings = CloudLink.LoadSettings();

            // A missing stored URL falls back to the default that a fresh ServiceSettings carries.
            CloudUrlTextBox.Text = settings.CloudUrl ?? new ServiceSettings().CloudUrl;

            // Masked state: every load shows only the placeholder and a state
            // label. The key box is cleared so an accidental Save keeps the
            // existing key.
            KeyStateTextBlock.Text = CloudLink.HasLicenceKey(settings) ? SavedKeyPlaceholder : NoKeyPlaceholder;
            LicenceKeyBox.Clear();

            // Normalize maps anything empty or unknown to local, so exactly one radio button ends
            // up checked.
            string mode = LinkModeController.Normalize(settings.Mode);
            ModeCloudRadio.IsChecked = mode == LinkModeController.Cloud;
            ModeBothRadio.IsChecked = mode == LinkModeController.Both;
            ModeLocalRadio.IsChecked = mode == LinkModeController.Local;
        }

        /// <summary>
        /// Validates and persists the page. Returns true on success.
        /// </summary>
        private bool SaveSettings()
        {
            // Only emptiness is checked here. The scheme and form of the URL are checked when the
            // link starts, and a bad address is reported in the status line at that point.
            string url = CloudUrlTextBox.Text == null ? string.Empty : CloudUrlTextBox.Text.Trim();
            if (url.Length == 0)
            {
                MessageBox.Show(
                    "Enter a cloud URL, for example wss://mcp.gardetec.example/link.",
                    "Gardetec Cloud",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Local is the fallback when neither of the other two buttons is checked.
            string mode = LinkModeController.Local;
            if (ModeCloudRadio.IsChecked == true)
            {
                mode = LinkModeController.Cloud;
            }
            else if (ModeBothRadio.IsChecked == true)
            {
                mode = LinkModeController.Both;
            }

            // An empty password box means "keep the existing key", so the key
            // is only rewritten when the user typed one in or pasted one in.
            string typedKey = LicenceKeyBox.Password;

            try
            {
                // The callback runs on the config just loaded from the store. Any exception from
                // loading, sealing the key or saving is shown to the user, and the fields are left
                // as typed.
                CloudLink.UpdateSettings(settings =>
                {
                    settings.CloudUrl = url;
                    settings.Mode = mode;
                    if (!string.IsNullOrEmpty(typedKey))
                    {
                        // The typed key is sealed for the current Windows user before it is
                        // stored, so only the sealed base64 text is written.
                        settings.LicenceKeyProtected = ProtectedKey.Protect(typedKey);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error saving Gardetec Cloud settings: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            // Clearing the box before the reload keeps the typed key out of it, and lets the label
            // switch to the saved placeholder.
            LicenceKeyBox.Clear();
            LoadSettingsIntoFields();
            return true;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveSettings())
                return;

            MessageBox.Show(
                "Gardetec Cloud settings saved. Use Apply, or the Gardetec switch, to start the link.",
                "Settings Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveSettings())
                return;

            // A running link keeps the endpoint, key and mode it read in Start, so it is stopped
            // and started again to pick up the saved values. Stop can block this click for a few
            // seconds while the socket closes.
            if (CloudLink.Instance.IsRunning)
            {
                CloudLink.Instance.Stop();
                CloudLink.Instance.Start();
            }

            RefreshStatus();
        }
    }
}
