/*
 * Backs the relay settings page by loading the saved API key and auto-connect flag into the
 * controls and mirroring the shared connection service's status onto the dot, button and texts.
 * The constructor subscribes to the service's status event, which may fire off the UI thread, so
 * updates are marshalled to the dispatcher. The single button disconnects when connected.
 * Otherwise it validates the key, saves the settings and awaits a connect.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;

namespace revit_mcp_plugin.UI
{
    public partial class RelaySettingsPage : Page
    {
        private RelayService _relayService;
        /// <summary>
        /// These fields hold process-wide singletons, so connection state and events are shared
        /// with every other user of the services.
        /// </summary>
        private DatumConnectionService _datumConnectionService;
        private RelaySettings _settings;

        public RelaySettingsPage()
        {
            InitializeComponent();
            _relayService = RelayService.Instance;
            _datumConnectionService = DatumConnectionService.Instance;
            _settings = RelaySettings.Instance;

            // Subscribe to status changes
            _datumConnectionService.OnStatusChanged += UpdateConnectionStatus;
            Loaded += (s, e) =>
            {
                _datumConnectionService.OnStatusChanged -= UpdateConnectionStatus;
                _datumConnectionService.OnStatusChanged += UpdateConnectionStatus;
                UpdateConnectionStatus(_datumConnectionService.StatusMessage, _datumConnectionService.IsConnected);
            };
            Unloaded += (s, e) => _datumConnectionService.OnStatusChanged -= UpdateConnectionStatus;

            LoadSettings();
            // The explicit call paints the current state right away instead of waiting for the
            // next status event.
            UpdateConnectionStatus(_datumConnectionService.StatusMessage, _datumConnectionService.IsConnected);
        }

        private void LoadSettings()
        {
            PluginVersionText.Text = "Plugin v4.5.19";
            // The key comes from the credential store rather than the settings object, and
            // SaveSettings writes it back the same way.
            PairingTokenTextBox.Text = Configuration.CredentialStore.LoadPluginApiKey();
            AutoConnectCheckBox.IsChecked = _settings.AutoConnect;
        }

        private void SaveSettings()
        {
            // The base URL is overwritten with a fixed value on every save, replacing whatever was
            // stored before.
            _settings.DatumApiBaseUrl = "https://www.relay-host.example";
            // An indeterminate (null) checkbox state is saved as false.
            _settings.AutoConnect = AutoConnectCheckBox.IsChecked ?? false;
            _settings.Save();
            CredentialStore.SavePluginApiKey(PairingTokenTextBox.Text);
        }

        private void UpdateConnectionStatus(string status, bool isConnected)
        {
            // When raised off the UI thread, the method re-enters itself synchronously on the
            // dispatcher thread and then returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => UpdateConnectionStatus(status, isConnected)));
                return;
            }

            StatusText.Text = status;

            if (isConnected)
            {
                this.StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A)); // Green
                this.ToggleConnectionButton.Content = "Disconnect";
                this.ToggleConnectionButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26)); // Red
                // These checks run in priority order: realtime beats fallback, and fallback beats
                // connecting. If none holds, a generic connected label is shown.
                if (_datumConnectionService.IsRealtimeConnected)
                {
                    PairingStatusText.Text = "Realtime WebSocket ready";
                }
                else if (_datumConnectionService.IsFallbackConnected)
                {
                    PairingStatusText.Text = "HTTPS backup active; reconnecting realtime";
                }
                else if (_datumConnectionService.IsConnecting)
                {
                    PairingStatusText.Text = "Connecting to Datum…";
                }
                else
                {
                    PairingStatusText.Text = "Connected to Datum";
                }
            }
            else
            {
                this.StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26)); // Red
                this.ToggleConnectionButton.Content = "Connect";
                this.ToggleConnectionButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x63, 0xEB)); // Blue
                PairingStatusText.Text = "";
            }
        }

        private async void ToggleConnection_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The action follows IsConnected at click time, not the button's label.
            if (_datumConnectionService.IsConnected)
            {
                await _datumConnectionService.DisconnectAsync();
            }
            else
            {
                // Trimming means a key of only whitespace is rejected below. SaveSettings still
                // stores the untrimmed box text.
                var pluginApiKey = PairingTokenTextBox.Text.Trim();

                if (string.IsNullOrEmpty(pluginApiKey))
                {
                    System.Windows.MessageBox.Show("Please enter the plugin API key generated in Datum.",
                        "Validation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Saving happens before the attempt, so the settings persist even if connecting
                // fails.
                SaveSettings();

                try
                {
                    // The button is disabled during the await so a second click cannot start an
                    // overlapping connect. The finally block re-enables it whether the attempt
                    // succeeds or throws.
                    ToggleConnectionButton.IsEnabled = false;
                    ToggleConnectionButton.Content = "Connecting…";
                    await _datumConnectionService.ConnectAsync();
                }
                catch (System.InvalidOperationException ioEx) when (ioEx.Message.Contains("initialization"))
                {
                    // This is reached only for an InvalidOperationException whose message contains
                    // "initialization"; every other exception falls to the generic handler below.
                    System.Windows.MessageBox.Show(
                        "The MCP command system is not fully initialised.\n\n" +
                        "Please close this Settings window and reopen it, then try connecting again.\n\n" +
                        "If the issue persists, click the 'Revit MCP Switch' ribbon button first.",
                        "Initialisation Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Failed to connect: " + ex.Message, "Connection Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                finally
                {
                    ToggleConnectionButton.IsEnabled = true;
                }
            }
        }

        ~RelaySettingsPage()
        {
            // Unsubscribe from events
            if (_datumConnectionService != null)
            {
                // Detaches this page's handler from the long-lived service event.
                _datumConnectionService.OnStatusChanged -= UpdateConnectionStatus;
            }
        }
    }
}
