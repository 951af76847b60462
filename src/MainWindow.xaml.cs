/*
 * Runs the main window of a subtitle translator, which keeps a queue of subtitle files,
 * per-provider API keys, license state, DNS settings and user settings. Files enter the queue
 * through the file picker or drag-and-drop. ProcessNextFileInQueue then handles the file at the
 * head of the queue: it checks the license and builds a GeminiTranslator from the current control
 * values. When that file is done, skipped or failed, it removes it and awaits itself for the next
 * one. License state lives in _licenseKey and _isLicenseValid. It is loaded from the local file
 * when the window loads and rechecked with the license server before each file. Settings are
 * restored in the constructor and written back to an application-data config file when the window
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeminiSubtitleTranslator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shape of the JSON that the activation and check endpoints return. IsSuccess alone
        /// decides success, and Message is shown only on failure.
        /// </summary>
        public class LicenseResponse
        {
            public bool IsSuccess { get; set; }
            public string? Message { get; set; }
            /// <summary>
            /// Left null when the server sends no date. ActivateLicense then stores
            /// DateTime.MaxValue, and CheckLicenseStatus leaves the expiry label as it was.
            /// </summary>
            public DateTime? ExpiryDate { get; set; }
        }

        private bool _isTranslating = false;
        /// <summary>
        /// Set to Log in the constructor and handed to the translator and the update checker, so
        /// their messages go into the same log box as this window's.
        /// </summary>
        private Action<string> _logAction;
        /// <summary>
        /// An empty string means no key. ActivateLicense reuses a non-empty value instead of
        /// opening the activation dialog, and every failed activation resets it to "".
        /// </summary>
        private string? _licenseKey = "";
        /// <summary>
        /// This window's view of the license. It is set from the saved file at load and from server
        /// responses, and its value before each file becomes the license flag passed to that file's
        /// translator.
        /// </summary>
        private bool _isLicenseValid = false;
        /// <summary>
        /// A single static client serves both license endpoints for the life of the process.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Replaced with a new instance for every file; it is kept in a field so the Stop handler
        /// can reach the translator that is currently running.
        /// </summary>
        private GeminiTranslator _geminiTranslator;
        private const string LicenseServerUrl = "https://translator-shop.example/license/v1";
        private string _currentVersion;
        /// <summary>
        /// Maps a provider Tag to its keys. The whole map is written back through ApiKeyManager
        /// after every add or remove.
        /// </summary>
        private Dictionary<string, List<string>> _apiKeysByProvider = new Dictionary<string, List<string>>();
        /// <summary>
        /// Prompt texts keyed by the language codes used as ComboBoxItem Tags. The "auto" entry is
        /// empty. UpdateDescription uses them, and so does the queue when the description box is
        /// blank; codes that are not in the map fall back to the "en" entry.
        /// </summary>
        private readonly Dictionary<string, string> _languageDescriptions = new Dictionary<string, string>
            {
                {"auto", ""},
                {"fa", "این یه زیرنویس هست که میخوام خیلی روون و محاوره ای به فارسی ترجمه کنی"},
                {"en", "This is a subtitle that I want you to translate very fluently and conversationally into English."},
                {"ar", "هذه ترجمة للترجمة أريدك أن تترجمها بطلاقة شديدة ومحادثة إلى اللغة العربية."},
                {"de", "Dies ist ein Untertitel, den ich sehr flüssig und umgangssprachlich ins Deutsche übersetzen möchte."},
                {"fr", "Ceci est un sous-titre que je veux que tu le traduis très couramment et de manière conversationnelle en français."},
                {"es", "Este es un subtítulo que quiero que traduzcas de forma muy fluida y conversacional al español."},
                {"tr", "Bu, çok akıcı ve konuşma tarzında Türkçeye çevirmeni istediğim bir altyazıdır."},
                {"ja", "これは非常に流暢かつ会話的な日本語に翻訳してほしい字幕です。"},
                {"zh", "这是一个字幕，我希望你能用非常流畅和对话的方式翻译成中文。"}
            };

        /// <summary>
        /// The DNS pair that SetDefaultNetworkSettings applies when the default-DNS option is
        /// checked.
        /// </summary>
        private const string DefaultDns1 = "78.157.42.100";
        private const string DefaultDns2 = "78.157.42.101";

        // For the translation queue
        private ObservableCollection<TranslationItem> _translationItems = new ObservableCollection<TranslationItem>();
        /// <summary>
        /// The work queue itself. Index 0 is the file being processed, and it is removed only after
        /// it finishes, is skipped or fails. The collection is bound to lstInputFiles, so it is
        /// changed on the UI thread.
        /// </summary>
        private ObservableCollection<string> _filesToTranslate = new ObservableCollection<string>();
        /// <summary>
        /// A new source is created for each run and cancelled by Stop. ProcessNextFileInQueue
        /// checks it before each file and again after each translation returns.
        /// </summary>
        private CancellationTokenSource? _queueCts;
        /// <summary>
        /// Guards Start against a second concurrent run and Stop against having nothing to stop.
        /// </summary>
        private bool _isQueueProcessing = false;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist. LoadApiKeys then fills
        /// the key list for whichever provider is selected at that moment, and LoadSettings
        /// restores saved selections afterwards. The target-language handler is attached after
        /// LoadSettings, so a language restored there does not go through this subscription.
        /// Window_Loaded refreshes the description later.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Title = "Gemini Subtitle Translator v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _logAction = Log;
            LoadApiKeys();
            LoadSettings();
            // Default tab selection
            tabControl.SelectedItem = MainTab;

            cmbTargetLanguage.SelectionChanged += CmbTargetLanguage_SelectionChanged;

            // Bind our translation items to the ListView
            lvTranslations.ItemsSource = _translationItems;
            // Both lists follow their ObservableCollections, so adding or removing queue entries
            // or result items updates the UI without a manual refresh.
            lstInputFiles.ItemsSource = _filesToTranslate;

            // The queue is empty at startup, so this shows the drag-and-drop hint.
            UpdateDragDropHintVisibility();

        }

        /// <summary>
        /// The Delete key reuses the remove-button handler. It passes null event args, which that
        /// handler never reads.
        /// </summary>
        private void lstInputFiles_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                btnRemoveSelectedFile_Click(sender, null);
            }
        }

        /// <summary>
        /// Only the local license file and the in-memory state are cleared; no request is sent to
        /// the license server.
        /// </summary>
        private async void RemoveLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to remove the license?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                RemoveLicenseData();
                MessageBox.Show("License removed successfully.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateLicenseUI();
            }
        }


        /// <summary>
        /// If File.Delete throws, the catch runs before the reset lines, so _licenseKey and
        /// _isLicenseValid keep their old values and only the error is logged and shown.
        /// </summary>
        private void RemoveLicenseData()
        {
            try
            {
                if (File.Exists(LicenseManager.LicenseDataFilePath))
                {
                    File.Delete(LicenseManager.LicenseDataFilePath);
                    Log("License data file deleted.");
                }
                _licenseKey = "";
                _isLicenseValid = false;
                txtLicenseMessage.Text = "To activate the software, please enter your license key.\nIf you don't have a license, you can purchase it from the button below.";
                lblYourLicense.Visibility = Visibility.Hidden;
                txtLicenseInfo.Visibility = Visibility.Hidden;
                lblExpiryDate.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Log("Error removing license data: " + ex.Message);
                MessageBox.Show("Error removing license data: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the saved map, then makes sure both provider Tags used by the combo box have a
        /// list, so later lookups by those Tags find an entry even on first run.
        /// </summary>
        private void LoadApiKeys()
        {
            _apiKeysByProvider = ApiKeyManager.LoadApiKeys();
            if (!_apiKeysByProvider.ContainsKey("Google"))
            {
                _apiKeysByProvider["Google"] = new List<string>();
            }
            if (!_apiKeysByProvider.ContainsKey("GapGPT"))
            {
                _apiKeysByProvider["GapGPT"] = new List<string>();
            }
            UpdateApiKeyListBox();
        }

        /// <summary>
        /// Rebuilds the visible key list from the map for the selected provider. This list box is
        /// also where a translation run takes its keys from, so only the selected provider's keys
        /// are ever sent. It returns early while a control or the map is still null.
        /// </summary>
        private void UpdateApiKeyListBox()
        {
            if (lstApiKeys == null || cmbApiProvider == null || _apiKeysByProvider == null) return;
            lstApiKeys.Items.Clear();
            // When no item is selected, or the selected item has no Tag, the provider falls back
            // to "Google".
            string selectedProvider = (cmbApiProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Google";
            if (_apiKeysByProvider.ContainsKey(selectedProvider))
            {
                foreach (var key in _apiKeysByProvider[selectedProvider])
                {
                    lstApiKeys.Items.Add(key);
                }
            }
        }

        private void cmbApiProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateApiKeyListBox();
        }

        private void CmbTargetLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDescription();
        }

        /// <summary>
        /// Trims the input before storing it, so " abc " is saved as "abc". The duplicate check is
        /// an exact, case-sensitive match within the selected provider's list: adding "abc" again
        /// shows the warning, while "ABC" is added as a separate key.
        /// </summary>
        private void btnAddApiKey_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtApiKey.Text))
            {
                string newKey = txtApiKey.Text.Trim();
                string selectedProvider = (cmbApiProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Google";
                if (!_apiKeysByProvider.ContainsKey(selectedProvider))
                {
                    _apiKeysByProvider[selectedProvider] = new List<string>();
                }
                if (!_apiKeysByProvider[selectedProvider].Contains(newKey))
                {
                    _apiKeysByProvider[selectedProvider].Add(newKey);
                    // Each successful add saves the whole map at once, so keys persist without
                    // waiting for the window to close.
                    ApiKeyManager.SaveApiKeys(_apiKeysByProvider);
                    UpdateApiKeyListBox();
                    txtApiKey.Clear();
                }
                else
                {
                    MessageBox.Show("This API key already exists for the selected provider.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("Please enter an API key before adding.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes the selected key by value from the selected provider's list and saves the map.
        /// List.Remove drops the first equal entry, and the add handler never stores duplicates.
        /// </summary>
        private void btnRemoveApiKey_Click(object sender, RoutedEventArgs e)
        {
            if (lstApiKeys.SelectedItem != null)
            {
                string currentApiKey = lstApiKeys.SelectedItem.ToString();
                string selectedProvider = (cmbApiProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Google";
                if (_apiKeysByProvider.ContainsKey(selectedProvider))
                {
                    _apiKeysByProvider[selectedProvider].Remove(currentApiKey);
                    ApiKeyManager.SaveApiKeys(_apiKeysByProvider);
                    UpdateApiKeyListBox();
                }
            }
            else
            {
                MessageBox.Show("Please select an API key to remove.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The picker offers an "All files" filter, so unlike drag-and-drop this path also queues
        /// non-.srt files. Paths already in the queue are skipped by exact string comparison.
        /// </summary>
        private void btnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Subtitle files (*.srt)|*.srt|Text files (*.txt)|*.txt|All files (*.*)|*.*",
                Title = "Select Subtitle Files",
                Multiselect = true // Allow user to select multiple files
            };

            if (openFileDialog.ShowDialog() == true)
            {
                foreach (string fileName in openFileDialog.FileNames)
                {
                    if (!_filesToTranslate.Contains(fileName))
                    {
                        _filesToTranslate.Add(fileName);
                    }
                }
            }
            // Runs even when the dialog is cancelled; it only reflects the current queue count.
            UpdateDragDropHintVisibility();
        }

        /// <summary>
        /// Removes by value. The queue holds no duplicate paths, so this drops exactly the selected
        /// entry.
        /// </summary>
        private void btnRemoveSelectedFile_Click(object sender, RoutedEventArgs e)
        {
            if (lstInputFiles.SelectedItem != null)
            {
                _filesToTranslate.Remove((string)lstInputFiles.SelectedItem);
            }
            else
            {
                MessageBox.Show("Please select a file to remove.", "No File Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            UpdateDragDropHintVisibility();
        }

        private void btnClearFiles_Click(object sender, RoutedEventArgs e)
        {
            _filesToTranslate.Clear();
            UpdateDragDropHintVisibility();
        }

        /// <summary>
        /// PreviewDragOver tunnels down from the outer grid before its children see the event. This
        /// shows the copy cursor for file drops anywhere in the grid and the no-drop cursor for any
        /// other data.
        /// </summary>
        private void Grid_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Marks drops outside the input-file area as handled so they do nothing.
        /// </summary>
        private void Grid_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Hides the hint while files hover over the list. DragLeave puts it back according to the
        /// real queue count.
        /// </summary>
        private void InputFilesGrid_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                txtDragDropHint.Visibility = Visibility.Hidden;
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void InputFilesGrid_DragLeave(object sender, DragEventArgs e)
        {
            UpdateDragDropHintVisibility();
            e.Handled = true;
        }

        /// <summary>
        /// Accepts only .srt files, compared case-insensitively through ToLower: "Movie.SRT" is
        /// queued, while "notes.txt" is logged and skipped. Paths already queued are ignored.
        /// </summary>
        private void InputFilesGrid_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    foreach (string file in files)
                    {
                        if (Path.GetExtension(file).ToLower() == ".srt")
                        {
                            if (!_filesToTranslate.Contains(file))
                            {
                                _filesToTranslate.Add(file);
                            }
                        }
                        else
                        {
                            Log("Skipped non-SRT file: " + Path.GetFileName(file));
                        }
                    }
                }
            }
            UpdateDragDropHintVisibility();
            e.Handled = true;
        }

        /// <summary>
        /// Compares case-insensitively against the keys currently shown, which are only the
        /// selected provider's keys.
        /// </summary>
        private bool ApiKeyExists(string apiKey)
        {
            return lstApiKeys.Items.Cast<string>().Any(k => k.Equals(apiKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends a timestamped line in the current culture's date format and scrolls to it. It
        /// can be called from any thread: off the UI thread it marshals with a blocking
        /// Dispatcher.Invoke, so the caller waits until the line has been appended.
        /// </summary>
        private void Log(string message)
        {
            if (rtbLog.Dispatcher.CheckAccess())
            {
                rtbLog.AppendText($"{DateTime.Now}: {message}\n");
                rtbLog.ScrollToEnd();
            }
            else
            {
                rtbLog.Dispatcher.Invoke(() =>
                {
                    rtbLog.AppendText($"{DateTime.Now}: {message}\n");
                    rtbLog.ScrollToEnd();
                });
            }
        }

        /// <summary>
        /// Runs after the constructor. The license panel is filled before the update check is
        /// awaited. UpdateDescription here replaces any text that LoadSettings restored into the
        /// description box with the preset for the selected target language.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblCurrentVersion.Content = "Current Version: " + _currentVersion;
            await LoadLicenseData();
            Title = "Gemini Subtitle Translator v" + _currentVersion;
            UpdateDescription();
            await CheckForUpdates();
            UpdateDragDropHintVisibility();
        }

        /// <summary>
        /// Falls back to "fa" when no target language is selected, and to the English entry for a
        /// code missing from the map. For example, Tag "ko" gives the English text and "auto" gives
        /// an empty box.
        /// </summary>
        private void UpdateDescription()
        {
            string selectedLanguageCode = (cmbTargetLanguage.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "fa";
            txtDescription.Text = _languageDescriptions.ContainsKey(selectedLanguageCode)
                ? _languageDescriptions[selectedLanguageCode]
                : _languageDescriptions["en"];
        }

        /// <summary>
        /// Applies the two default servers to the first active Ethernet or Wi-Fi interface, then
        /// logs what the interface reports. SetDNS catches its own WMI errors, so this catch covers
        /// the interface lookup and the logging.
        /// </summary>
        private void SetDefaultNetworkSettings()
        {
            try
            {
                _logAction?.Invoke("Start set default network settings");
                var networkInterface = GetActiveEthernetOrWifiNetworkInterface();
                if (networkInterface == null)
                {
                    _logAction?.Invoke("No active network interface found.");
                    return;
                }
                _logAction?.Invoke($"Active network interface is {networkInterface.Name}");
                // Passes the adapter Description, not its Name, because SetDNS matches WMI adapter
                // configurations by their Description.
                SetDNS(networkInterface.Description, new string[] { DefaultDns1, DefaultDns2 });
                TestAndLogDns(networkInterface);
                _logAction?.Invoke("Default DNS setting are Set.");
                _logAction?.Invoke("End set default network settings");
            }
            catch (Exception ex)
            {
                _logAction?.Invoke("Error in set default network settings: " + ex.Message);
                MessageBox.Show("Error in set default network settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Logs whatever GetIPProperties reports for the interface, one line per server, or a
        /// notice when the list is empty.
        /// </summary>
        private void TestAndLogDns(NetworkInterface? networkInterface)
        {
            if (networkInterface == null)
            {
                _logAction?.Invoke("No network interface found to test DNS.");
                return;
            }
            var dnsAddresses = networkInterface.GetIPProperties().DnsAddresses;
            _logAction?.Invoke($"Current DNS settings for interface: {networkInterface.Name}");
            if (dnsAddresses.Count > 0)
            {
                foreach (var dns in dnsAddresses)
                {
                    _logAction?.Invoke($"   DNS Server: {dns}");
                }
            }
            else
            {
                _logAction?.Invoke($"  No DNS servers configured for this interface.");
            }
        }

        /// <summary>
        /// Returns the first interface, in enumeration order, that is up, is Ethernet or 802.11
        /// wireless, and has an IPv4 gateway. An adapter with no gateway, or with only IPv6
        /// gateways, is passed over, and null is returned when nothing qualifies.
        /// </summary>
        public static NetworkInterface? GetActiveEthernetOrWifiNetworkInterface()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => a.OperationalStatus == OperationalStatus.Up && (a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || a.NetworkInterfaceType == NetworkInterfaceType.Ethernet) &&
                          a.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
        }

        /// <summary>
        /// Enumerates the WMI Win32_NetworkAdapterConfiguration instances and picks the first
        /// IP-enabled one whose Description equals NIC. It then calls SetDNSServerSearchOrder with
        /// the array in the given order, so DNS[0] is the preferred server. If no adapter matches,
        /// nothing is changed and nothing is logged.
        /// </summary>
        public void SetDNS(string NIC, string[] DNS)
        {
            if (DNS == null || DNS.Length == 0)
            {
                _logAction?.Invoke("No DNS servers provided for interface: " + NIC);
                return;
            }
            try
            {
                using (var networkConfigMng = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (var networkConfigs = networkConfigMng.GetInstances())
                    {
                        foreach (ManagementObject managementObject in networkConfigs)
                        {
                            if ((bool)managementObject["IPEnabled"] && managementObject["Description"].Equals(NIC))
                            {
                                using (var newDNS = managementObject.GetMethodParameters("SetDNSServerSearchOrder"))
                                {
                                    newDNS["DNSServerSearchOrder"] = DNS;
                                    using (var setDNS = managementObject.InvokeMethod("SetDNSServerSearchOrder", newDNS, null))
                                    {
                                        // A ReturnValue of 0 means the WMI method succeeded. Any
                                        // other value is logged together with its numeric code.
                                        if ((uint)setDNS["ReturnValue"] == 0)
                                            _logAction?.Invoke($"DNS server setting was successful for interface  : {NIC},  DNS : {string.Join(",", DNS)}");
                                        else
                                            _logAction?.Invoke($"DNS server setting was fail for interface : {NIC}, DNS : {string.Join(",", DNS)}, Error code is : {setDNS["ReturnValue"]}");
                                    }
                                }
                                // Stops after the first matching adapter, so at most one adapter
                                // is changed.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logAction?.Invoke($"Error setting DNS: {ex.Message}");
                MessageBox.Show("Error setting DNS: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same adapter lookup as ApplyDnsSettings but sends a null search order in place
        /// of a server list. The method's return value is not read, and it has no catch, so WMI
        /// exceptions reach the caller.
        /// </summary>
        public static void UnsetDNS()
        {
            var networkInterface = GetActiveEthernetOrWifiNetworkInterface();
            if (networkInterface == null)
                return;
            using (var networkConfigMng = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (var networkConfigs = networkConfigMng.GetInstances())
                {
                    foreach (ManagementObject managementObject in networkConfigs)
                    {
                        if ((bool)managementObject["IPEnabled"] && managementObject["Description"].Equals(networkInterface.Description))
                        {
                            using (var newDNS = managementObject.GetMethodParameters("SetDNSServerSearchOrder"))
                            {
                                if (newDNS != null)
                                {
                                    newDNS["DNSServerSearchOrder"] = null;
                                    managementObject.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses _licenseKey when one is set; otherwise it asks for a key in the activation dialog.
        /// It then posts the key with this install's device ID to the activate endpoint. Success
        /// marks the license valid, saves it and fills the license panel. Every failure path clears
        /// the key, marks the license invalid and resets the panel.
        /// </summary>
        private async Task ActivateLicense()
        {
            string? licenseKeyToActivate = _licenseKey;
            if (string.IsNullOrWhiteSpace(licenseKeyToActivate))
            {
                var activationWindow = new ActivationWindow();
                if (activationWindow.ShowDialog() == true)
                {
                    licenseKeyToActivate = activationWindow.LicenseKey;
                }
                else
                {
                    MessageBox.Show("License activation was cancelled.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // This second check catches a dialog that was confirmed with a blank key.
            if (string.IsNullOrWhiteSpace(licenseKeyToActivate))
            {
                MessageBox.Show("Please enter a valid License Key", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _isLicenseValid = false;
                return;
            }

            string deviceId = GetOrCreateDeviceId();
            var requestData = new
            {
                LicenseKey = licenseKeyToActivate,
                DeviceId = deviceId
            };
            // The body is {"LicenseKey": ..., "DeviceId": ...}, using the property names of the
            // anonymous object.
            var jsonContent = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");
            try
            {
                var response = await _httpClient.PostAsync($"{LicenseServerUrl}/activate", jsonContent);
                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    LicenseResponse? licenseResponse = JsonConvert.DeserializeObject<LicenseResponse>(jsonResponse);
                    // Requires IsSuccess to be true. A body that deserializes to null counts as a
                    // failure, and the message then shows an empty reason.
                    if (licenseResponse?.IsSuccess == true)
                    {
                        // The key and flag are set before SaveLicenseData because that method
                        // snapshots these fields; saving first would write the old, invalid state.
                        _isLicenseValid = true;
                        _licenseKey = licenseKeyToActivate;
                        // A missing date becomes DateTime.MaxValue, which the label shows as
                        // 9999-12-31.
                        DateTime expiryDate = licenseResponse.ExpiryDate ?? DateTime.MaxValue;
                        SaveLicenseData(expiryDate);
                        txtLicenseMessage.Text = "Thank you for activating your license.";
                        lblYourLicense.Visibility = Visibility.Visible;
                        txtLicenseInfo.Visibility = Visibility.Visible;
                        txtLicenseInfo.Content = _licenseKey;
                        lblExpiryDate.Visibility = Visibility.Visible;
                        lblExpiryDate.Content = $"Expiry Date: {expiryDate:yyyy-MM-dd}";
                        MessageBox.Show("License activated successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        _isLicenseValid = false;
                        _licenseKey = "";
                        MessageBox.Show($"Error Activating License: {licenseResponse?.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        UpdateLicenseUI();
                    }
                }
                else
                {
                    _isLicenseValid = false;
                    _licenseKey = "";
                    MessageBox.Show($"Error Activating License: {response.ReasonPhrase}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    UpdateLicenseUI();
                }
            }
            catch (Exception ex)
            {
                _isLicenseValid = false;
                _licenseKey = "";
                Log($"Error Activating License: {ex.Message}");
                MessageBox.Show($"Error Activating License: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateLicenseUI();
            }
        }

        /// <summary>
        /// With no key it marks the license invalid without any request. Otherwise it first resets
        /// the panel to the unlicensed view, so any failure leaves that view in place, and only a
        /// successful response fills it again. The result is not written to the license file.
        /// </summary>
        private async Task CheckLicenseStatus()
        {
            if (string.IsNullOrEmpty(_licenseKey))
            {
                _isLicenseValid = false;
                return;
            }
            UpdateLicenseUI();
            string deviceId = GetOrCreateDeviceId();
            var requestData = new
            {
                LicenseKey = _licenseKey,
                DeviceId = deviceId
            };
            var jsonContent = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");
            try
            {
                var response = await _httpClient.PostAsync($"{LicenseServerUrl}/checkLicense", jsonContent);
                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    LicenseResponse? licenseResponse = JsonConvert.DeserializeObject<LicenseResponse>(jsonResponse);
                    if (licenseResponse?.IsSuccess == true)
                    {
                        _isLicenseValid = true;
                        txtLicenseMessage.Text = "Thank you for your purchase!";
                        lblYourLicense.Visibility = Visibility.Visible;
                        txtLicenseInfo.Visibility = Visibility.Visible;
                        txtLicenseInfo.Content = _licenseKey;
                        lblExpiryDate.Visibility = Visibility.Visible;
                        // When the server omits the date, the expiry label keeps whatever text it
                        // already had.
                        if(licenseResponse.ExpiryDate.HasValue)
                            lblExpiryDate.Content = $"Expiry Date: {licenseResponse.ExpiryDate:yyyy-MM-dd}";
                    }
                    else
                    {
                        _isLicenseValid = false;
                        txtLicenseMessage.Text = $"License is not valid: {licenseResponse?.Message} ";
                        UpdateLicenseUI();
                    }
                }
                else
                {
                    _isLicenseValid = false;
                    Log($"License status check failed: {response.ReasonPhrase}");
                    UpdateLicenseUI();
                }
            }
            catch (Exception ex)
            {
                _isLicenseValid = false;
                Log($"License status check failed: {ex.Message}");
                UpdateLicenseUI();
            }
        }

        /// <summary>
        /// Creates a GUID on first use and stores it in the app-data folder; later calls return the
        /// file's text as stored. Deleting that file produces a new ID, which LoadLicenseData then
        /// treats as a different device.
        /// </summary>
        private string GetOrCreateDeviceId()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SubtitleTranslator");
            string filePath = Path.Combine(folder, "deviceId.dat");
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath);
            }
            else
            {
                string newDeviceId = Guid.NewGuid().ToString();
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? "");
                File.WriteAllText(filePath, newDeviceId);
                return newDeviceId;
            }
        }

        /// <summary>
        /// Saves a snapshot of the current key, the validity flag, the given expiry and this
        /// install's device ID. Callers must update _licenseKey and _isLicenseValid before calling
        /// it.
        /// </summary>
        private void SaveLicenseData(DateTime expiryDate)
        {
            string deviceId = GetOrCreateDeviceId();
            var licenseData = new LicenseData
            {
                LicenseKey = _licenseKey ?? "",
                ExpiryDate = expiryDate,
                IsLicenseValid = _isLicenseValid,
                DeviceId = deviceId
            };
            try
            {
                LicenseManager.SaveLicenseData(licenseData);
                Log("Save license data");
            }
            catch (Exception ex)
            {
                Log("Error saving license data to file: " + ex.Message);
                MessageBox.Show("Error saving license data to file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores the key and validity from the saved record and fills the license panel when it
        /// is still valid. The method has no await, so it completes before it returns.
        /// </summary>
        private async Task LoadLicenseData()
        {
            try
            {
                var data = LicenseManager.LoadLicenseData();
                if (data != null)
                {
                    _licenseKey = data.LicenseKey;
                    _isLicenseValid = data.IsLicenseValid;
                    string savedDeviceId = data.DeviceId;
                    string currentDeviceId = GetOrCreateDeviceId();
                    // Only a record saved as valid is demoted. For example, a license file copied
                    // from a PC whose device-ID file holds a different GUID loads as invalid here.
                    if (savedDeviceId != currentDeviceId && _isLicenseValid)
                    {
                        _isLicenseValid = false;
                        Log("License activated on another device.");
                    }
                    else if (_isLicenseValid)
                    {
                        txtLicenseMessage.Text = "Thank you for activating your license.";
                        lblYourLicense.Visibility = Visibility.Visible;
                        txtLicenseInfo.Visibility = Visibility.Visible;
                        txtLicenseInfo.Content = _licenseKey;
                        lblExpiryDate.Visibility = Visibility.Visible;
                        lblExpiryDate.Content = $"Expiry Date: {data.ExpiryDate:yyyy-MM-dd}";
                    }
                }
                else
                {
                    _licenseKey = "";
                    _isLicenseValid = false;
                    Log("License data not found in file.");
                }
                // Every outcome that leaves the license invalid resets the panel to the unlicensed
                // text.
                if (!_isLicenseValid)
                {
                    UpdateLicenseUI();
                }
            }
            catch (Exception ex)
            {
                _licenseKey = "";
                _isLicenseValid = false;
                Log("Error loading license data from file: " + ex.Message);
                MessageBox.Show("Error loading license data from file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateLicenseUI();
            }
        }

        /// <summary>
        /// Resets only the license panel's display; it does not change _licenseKey or
        /// _isLicenseValid.
        /// </summary>
        private void UpdateLicenseUI()
        {
            txtLicenseMessage.Text = "To activate the software, please enter your license key.\nIf you don't have a license, you can purchase it from the button below.";
            lblYourLicense.Visibility = Visibility.Hidden;
            txtLicenseInfo.Visibility = Visibility.Hidden;
            lblExpiryDate.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Starts one run over the queue and awaits the whole chain of ProcessNextFileInQueue calls
        /// before restoring the buttons.
        /// </summary>
        private async void StartTranslationQueue_Click(object sender, RoutedEventArgs e)
        {
            if (_isQueueProcessing)
            {
                MessageBox.Show("Translation process is already running.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_filesToTranslate.Count == 0)
            {
                MessageBox.Show("Please add subtitle files to the list first.", "No Files", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A new source is created for each run because a cancelled source cannot be reset.
            _queueCts = new CancellationTokenSource();
            _isQueueProcessing = true;
            btnStartTranslation.IsEnabled = false;
            btnStopTranslation.IsEnabled = true;
            await ProcessNextFileInQueue();
            // Stop leaves the queue marked as running until the cancelled run has ended here.
            _isQueueProcessing = false;
            btnStartTranslation.IsEnabled = true;
            btnStopTranslation.IsEnabled = false;
            // The completion message appears only when the run was not stopped. After Stop, the
            // remaining files stay queued without a message.
            if (!_queueCts.IsCancellationRequested)
            {
                lblProgress.Content = "All translations completed.";
                MessageBox.Show("All files processed.", "Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            UpdateDragDropHintVisibility();
        }

        /// <summary>
        /// Processes the head of the queue and then awaits itself for the next file, so one Start
        /// covers the whole queue and the call depth grows by one per file. A file is removed after
        /// success, a skip or a general error. A cancelled file stays at the head, so the next
        /// Start resumes with it.
        /// </summary>
        private async Task ProcessNextFileInQueue()
        {
            if (_queueCts == null || _queueCts.IsCancellationRequested)
            {
                Log("Queue processing cancelled.");
                UpdateDragDropHintVisibility();
                return;
            }
            if (_filesToTranslate.Count == 0)
            {
                Log("No more files in queue to translate.");
                UpdateDragDropHintVisibility();
                return;
            }

            string currentFilePath = _filesToTranslate.First();
            Dispatcher.Invoke(() =>
            {
                lstInputFiles.SelectedItem = currentFilePath;
                lstInputFiles.ScrollIntoView(currentFilePath);
            });

            Log($"Starting translation for: {Path.GetFileName(currentFilePath)}");
            // The current file is always the first entry, so the label always reads "1 of N",
            // where N is the number of files still queued. For example, a queue of 3 files shows
            // "1 of 3", then "1 of 2".
            lblProgress.Content = $"Translating: {Path.GetFileName(currentFilePath)} (1 of {_filesToTranslate.Count})";
            progressBar.Value = 0;
            // The result list holds items for the current file only.
            _translationItems.Clear();

            // The license is checked again for each file. An unlicensed run therefore opens the
            // activation dialog once per file, and a licensed run asks the server once per file.
            bool effectiveLicenseValid = _isLicenseValid;
            if (!_isLicenseValid)
            {
                var activationWindow = new ActivationWindow();
                if (activationWindow.ShowDialog() == true)
                {
                    _licenseKey = activationWindow.LicenseKey;
                    // _licenseKey is already non-empty here, so ActivateLicense skips its own
                    // dialog and uses the key just entered.
                    await ActivateLicense();
                    effectiveLicenseValid = _isLicenseValid;
                    if (!effectiveLicenseValid)
                    {
                        MessageBox.Show("Invalid license key, translation will be limited for this session.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show("License activation is required for full translation. Translation will be limited for this session.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                await CheckLicenseStatus();
                if (!_isLicenseValid)
                {
                    MessageBox.Show("Your license is no longer valid. Translation will be limited for this session.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    effectiveLicenseValid = false;
                }
            }

            // Checks the visible list, which holds only the selected provider's keys. With an
            // empty list, each queued file reaches this branch in turn, with one message box per
            // file, until the queue is empty.
            if (lstApiKeys.Items.Count == 0)
            {
                MessageBox.Show("Please add at least one API key.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Log($"Skipping {Path.GetFileName(currentFilePath)}: No API keys.");
                Dispatcher.Invoke(() => _filesToTranslate.RemoveAt(0));
                UpdateDragDropHintVisibility();
                await ProcessNextFileInQueue();
                return;
            }

            if (!File.Exists(currentFilePath))
            {
                MessageBox.Show($"File not found: {Path.GetFileName(currentFilePath)}. Skipping this file.", "File Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Log($"Skipped non-SRT file: {Path.GetFileName(currentFilePath)}: File not found.");
                Dispatcher.Invoke(() => _filesToTranslate.RemoveAt(0));
                UpdateDragDropHintVisibility();
                await ProcessNextFileInQueue();
                return;
            }

            try
            {
                // Settings are read again for each file, so changes made during a run apply from
                // the next file onwards.
                string destinationLanguage = (cmbTargetLanguage.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "fa";
                string sourceLanguage = (cmbSourceLanguage.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
                // Inserts the language code before the extension: with target "fa", "movie.srt"
                // becomes "movie.fa.srt" in the same folder.
                string destinationFilePath = Path.ChangeExtension(currentFilePath, $".{destinationLanguage}.srt");
                string description = txtDescription.Text;
                // A blank description box falls back to the preset for the target language, or to
                // the English preset for an unknown code.
                if (string.IsNullOrWhiteSpace(description))
                {
                    description = _languageDescriptions.ContainsKey(destinationLanguage)
                        ? _languageDescriptions[destinationLanguage]
                        : _languageDescriptions["en"];
                }
                List<string> apiKeys = lstApiKeys.Items.Cast<string>().ToList();
                // A non-numeric value makes int.Parse throw FormatException. The general catch
                // below logs it, removes the file and moves on to the next one.
                int linesPerRequest = int.Parse(numLinesPerRequest.Text);
                int delay = int.Parse(numTranslationSpeed.Text);
                string? apiProvider = (cmbApiProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Google";
                // The model comes from the combo box of the selected provider, matched by the
                // item's Content text.
                string? modelName = apiProvider == "Google" ?
                    (cmbGoogleModelName.SelectedItem as ComboBoxItem)?.Content?.ToString() :
                    (cmbGapGptModelName.SelectedItem as ComboBoxItem)?.Content?.ToString();

                // When that combo box has no selection, each provider gets its own fixed model
                // name.
                if (string.IsNullOrEmpty(modelName))
                {
                    modelName = apiProvider == "Google" ? "gemini-2.5-flash-latest" : "gemini-2.0-flash-lite";
                }

                _geminiTranslator = new GeminiTranslator(
                                               apiKeys,
                                               destinationLanguage,
                                               currentFilePath,
                                               destinationFilePath,
                                               description,
                                               linesPerRequest,
                                               delay,
                                               _logAction ?? ((msg) => { }),
                                               sourceLanguage,
                                               effectiveLicenseValid,
                                               (item) => Dispatcher.Invoke(() => _translationItems.Add(item)),
                                               apiProvider,
                                               modelName);

                // Progress<T> captures the UI synchronization context when it is created here, so
                // each report updates the bar and label on the UI thread. For example, a report of
                // 45 shows "Translating: movie.srt (45%)".
                var progressReporter = new Progress<int>(value =>
                {
                    progressBar.Value = value;
                    lblProgress.Content = $"Translating: {Path.GetFileName(currentFilePath)} ({value}%)";
                });
                await _geminiTranslator.Translate(progressReporter);

                // Cancellation is checked after Translate returns. A stopped file is logged but
                // not removed, and the chain ends without processing the next file.
                if (_queueCts.IsCancellationRequested)
                {
                    Log($"Translation of {Path.GetFileName(currentFilePath)} was cancelled.");
                }
                else
                {
                    if (effectiveLicenseValid)
                    {
                        Log($"Translation completed for: {Path.GetFileName(currentFilePath)}. Output: {destinationFilePath}");
                    }
                    else
                    {
                        Log($"Limited translation completed for: {Path.GetFileName(currentFilePath)}. Purchase a license for full translation.");
                    }
                    Dispatcher.Invoke(() => _filesToTranslate.RemoveAt(0));
                    UpdateDragDropHintVisibility();
                    await ProcessNextFileInQueue();
                }
            }
            catch (OperationCanceledException)
            {
                Log($"Translation task was cancelled for {Path.GetFileName(currentFilePath)}.");
            }
            catch (Exception ex)
            {
                Log($"Error translating {Path.GetFileName(currentFilePath)}: {ex.Message}");
                MessageBox.Show($"Error translating {Path.GetFileName(currentFilePath)}: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Dispatcher.Invoke(() => _filesToTranslate.RemoveAt(0));
                UpdateDragDropHintVisibility();
                await ProcessNextFileInQueue();
            }
            finally
            {
                // Runs in every recursive frame as the chain unwinds. Each frame that sees an
                // empty queue and no cancellation applies the same reset again, which leaves the
                // same result.
                if (_filesToTranslate.Count == 0 && !_queueCts.IsCancellationRequested)
                {
                    _isQueueProcessing = false;
                    Dispatcher.Invoke(() =>
                    {
                        btnStartTranslation.IsEnabled = true;
                        btnStopTranslation.IsEnabled = false;
                        lblProgress.Content = "All translations completed.";
                        UpdateDragDropHintVisibility();
                    });
                }
            }
        }

        /// <summary>
        /// Clears both the text log and the current file's result list.
        /// </summary>
        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            rtbLog.Document.Blocks.Clear();
            _translationItems.Clear();
        }

        /// <summary>
        /// Cancels the queue token and then tells the running translator to cancel. The current
        /// ProcessNextFileInQueue call sees the token after Translate returns.
        /// </summary>
        private void btnStopTranslation_Click(object sender, RoutedEventArgs e)
        {
            if (!_isQueueProcessing)
            {
                MessageBox.Show("No translation process is running.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _queueCts?.Cancel();
            _geminiTranslator?.CancelTranslation();
            btnStopTranslation.IsEnabled = false;
            lblProgress.Content = "Translation queue stopped.";
            MessageBox.Show("Translation queue has been stopped.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            progressBar.Value = 0;
            UpdateDragDropHintVisibility();
        }


        /// <summary>
        /// Restores control values from the config file in the app-data folder. A missing file
        /// leaves the defaults from the window's markup. Each key is optional. Model combo boxes
        /// are matched by Content, while language and provider combo boxes are matched by Tag, and
        /// a saved value with no matching item leaves the selection unchanged.
        /// </summary>
        private void LoadSettings()
        {
            string sharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SubtitleTranslator");
            string userFile = Path.Combine(sharedFolder, "SubtitleTranslator.dll.config");
            if (!File.Exists(userFile))
            {
                return;
            }
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = userFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            if (settings["UseDefaultDNS"] != null)
            {
                // bool.Parse accepts "True" or "False" in any letter case. The DNS boxes are
                // enabled only when the default-DNS option is off.
                chkUseDefaultDNS.IsChecked = bool.Parse(settings["UseDefaultDNS"].Value);
                txtDns1.IsEnabled = !(chkUseDefaultDNS.IsChecked ?? false);
                txtDns2.IsEnabled = !(chkUseDefaultDNS.IsChecked ?? false);
            }
            if (settings["Dns1"] != null)
            {
                txtDns1.Text = settings["Dns1"].Value;
            }
            if (settings["Dns2"] != null)
            {
                txtDns2.Text = settings["Dns2"].Value;
            }
            if (settings["LinesPerRequest"] != null)
            {
                numLinesPerRequest.Text = settings["LinesPerRequest"].Value;
            }
            if (settings["TranslationSpeed"] != null)
            {
                numTranslationSpeed.Text = settings["TranslationSpeed"].Value;
            }
            if (settings["GoogleModelName"] != null)
            {
                var modelName = settings["GoogleModelName"].Value;
                foreach (ComboBoxItem item in cmbGoogleModelName.Items)
                {
                    if (item.Content.ToString() == modelName)
                    {
                        cmbGoogleModelName.SelectedItem = item;
                        break;
                    }
                }
            }
            if (settings["GapGptModelName"] != null)
            {
                var modelName = settings["GapGptModelName"].Value;
                foreach (ComboBoxItem item in cmbGapGptModelName.Items)
                {
                    if (item.Content.ToString() == modelName)
                    {
                        cmbGapGptModelName.SelectedItem = item;
                        break;
                    }
                }
            }
            if (settings["TargetLanguage"] != null)
            {
                foreach (ComboBoxItem item in cmbTargetLanguage.Items)
                {
                    if (item.Tag.ToString() == settings["TargetLanguage"].Value)
                    {
                        cmbTargetLanguage.SelectedItem = item;
                        break;
                    }
                }
            }
            if (settings["SourceLanguage"] != null)
            {
                foreach (ComboBoxItem item in cmbSourceLanguage.Items)
                {
                    if (item.Tag.ToString() == settings["SourceLanguage"].Value)
                    {
                        cmbSourceLanguage.SelectedItem = item;
                        break;
                    }
                }
            }
            if (settings["Description"] != null)
            {
                txtDescription.Text = settings["Description"].Value;
            }
            if (settings["ApiProvider"] != null)
            {
                foreach (ComboBoxItem item in cmbApiProvider.Items)
                {
                    if (item.Tag.ToString() == settings["ApiProvider"].Value)
                    {
                        cmbApiProvider.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                // Without a saved provider, the first item is selected so the provider combo box
                // never starts empty.
                cmbApiProvider.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Writes each control value under its key, adding keys that are missing and updating
        /// existing ones. It creates the folder first, because opening a mapped configuration for a
        /// file that does not exist yet still needs its folder when it saves.
        /// </summary>
        private void SaveSettingsToConfig()
        {
            string sharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SubtitleTranslator");
            string userFile = Path.Combine(sharedFolder, "SubtitleTranslator.dll.config");
            string directory = Path.GetDirectoryName(userFile) ?? "";
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = userFile };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            Action<string, string> setSetting = (key, value) =>
            {
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }
            };

            // IsChecked is nullable, so this writes "True" or "False", the form that LoadSettings
            // reads back with bool.Parse.
            setSetting("UseDefaultDNS", chkUseDefaultDNS.IsChecked.ToString());
            setSetting("Dns1", txtDns1.Text);
            setSetting("Dns2", txtDns2.Text);
            setSetting("LinesPerRequest", numLinesPerRequest.Text);
            setSetting("TranslationSpeed", numTranslationSpeed.Text);
            setSetting("GoogleModelName", (cmbGoogleModelName.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
            setSetting("GapGptModelName", (cmbGapGptModelName.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
            setSetting("TargetLanguage", (cmbTargetLanguage.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            setSetting("SourceLanguage", (cmbSourceLanguage.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            setSetting("Description", txtDescription.Text);
            setSetting("ApiProvider", (cmbApiProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString());

            // Saves the settings in Modified mode, then refreshes the section so
            // ConfigurationManager does not serve cached values for the appSettings section.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Settings are saved on every close, so the next launch restores the last used values.
            SaveSettingsToConfig();
            base.OnClosed(e);
        }

        private void MainTabMenu_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = MainTab;
        }

        private void SettingsTabMenu_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = SettingsTab;
        }

        private void LicenseTabMenu_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = LicenseTab;
        }

        private void HelpTabMenu_Click(object sender, RoutedEventArgs e)
        {
            tabControl.SelectedItem = HelpTab;
        }

        /// <summary>
        /// Loading the saved data first lets ActivateLicense reuse a stored key without showing the
        /// activation dialog.
        /// </summary>
        private async void ActivateLicenseTabMenu_Click(object sender, RoutedEventArgs e)
        {
            await LoadLicenseData();
            await ActivateLicense();
        }

        /// <summary>
        /// Opens the purchase page only if it parses as an absolute http or https URI.
        /// UseShellExecute hands the URI to the system's default handler.
        /// </summary>
        private void PurchaseLicenseTabMenu_Click(object sender, RoutedEventArgs e)
        {
            string purchaseUrl = "https://translator-shop.example";
            if (Uri.TryCreate(purchaseUrl, UriKind.Absolute, out Uri? uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error opening purchase page: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid purchase URL", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates an UpdateChecker with this window's log action and the current version, then
        /// awaits its check.
        /// </summary>
        private async Task CheckForUpdates()
        {
            UpdateChecker updateChecker = new UpdateChecker(_logAction, _currentVersion);
            await updateChecker.CheckForUpdates();
        }

        private void BtnApplyDns_Click(object sender, RoutedEventArgs e)
        {
            ApplyDnsSettings();
        }

        /// <summary>
        /// With the default option checked it applies the built-in pair. Otherwise both boxes must
        /// hold text that parses as an IP address before anything is changed. SetDNS handles its
        /// own WMI errors, so the catch here only covers format errors.
        /// </summary>
        private void ApplyDnsSettings()
        {
            if (chkUseDefaultDNS.IsChecked == true)
            {
                SetDefaultNetworkSettings();
            }
            else
            {
                string dns1 = txtDns1.Text.Trim();
                string dns2 = txtDns2.Text.Trim();
                if (!string.IsNullOrEmpty(dns1) && !string.IsNullOrEmpty(dns2))
                {
                    try
                    {
                        // Each address is parsed only to validate it. Either IPv4 or IPv6 text is
                        // accepted, and bad text throws FormatException.
                        IPAddress.Parse(dns1);
                        IPAddress.Parse(dns2);
                        var networkInterface = GetActiveEthernetOrWifiNetworkInterface();
                        if (networkInterface != null)
                        {
                            SetDNS(networkInterface.Description, new string[] { dns1, dns2 });
                            TestAndLogDns(networkInterface);
                        }
                        else
                        {
                            MessageBox.Show("No active network interface found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (FormatException)
                    {
                        MessageBox.Show("Invalid DNS address format. Please enter valid IP addresses.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Please enter both DNS addresses or select the default DNS option.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Keeps the manual DNS boxes read-only while the built-in servers are selected.
        /// </summary>
        private void ChkUseDefaultDNS_Checked(object sender, RoutedEventArgs e)
        {
            txtDns1.IsEnabled = false;
            txtDns2.IsEnabled = false;
        }

        private void ChkUseDefaultDNS_Unchecked(object sender, RoutedEventArgs e)
        {
            txtDns1.IsEnabled = true;
            txtDns2.IsEnabled = true;
        }

        /// <summary>
        /// Goes through Dispatcher.Invoke so it can be called from any thread; on the UI thread the
        /// delegate runs straight away. The hint shows only while the queue is empty.
        /// </summary>
        private void UpdateDragDropHintVisibility()
        {
            Dispatcher.Invoke(() =>
            {
                if (_filesToTranslate.Count == 0)
                {
                    txtDragDropHint.Visibility = Visibility.Visible;
                }
                else
                {
                    txtDragDropHint.Visibility = Visibility.Hidden;
                }
            });
        }

        /// <summary>
        /// Opens the link through the shell, then marks the event as handled so the Hyperlink does
        /// not try to navigate inside the window.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open link: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            e.Handled = true;
        }

    }
}
