/*
 * Queries a fixed update endpoint, parses its JSON into UpdateInfo and, when the reported version
 * is higher than the one given to the constructor, writes it to a per-user config file and asks
 * the user whether to open the download page. CheckForUpdates drives every step: it calls
 * IsNewerVersion, then SaveCurrentVersion, then shows a dialog, and OpenUpdateLink runs only on a
 * Yes answer. Each step reports through the optional log callback. Failures are shown in an error
 * dialog instead of being thrown.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Configuration;

namespace GeminiSubtitleTranslator
{
    public class UpdateChecker
    {
        private const string UpdateUrl = "https://garrotix.ir/update/v1/check";
        private string _currentVersion;
        private Action<string> _logAction;
        /// <summary>
        /// One client is shared by all instances. The no-cache header goes out on every request,
        /// asking caches to revalidate rather than return a stored answer.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient()
        {
            DefaultRequestHeaders = { { "Cache-Control", "no-cache" } }
        };

        /// <summary>
        /// Either argument may be null. The log callback is always invoked with ?., and a null
        /// version makes IsNewerVersion return false.
        /// </summary>
        public UpdateChecker(Action<string> logAction,string currentVersion)
        {
            _logAction = logAction;
            _currentVersion = currentVersion;
        }
        /// <summary>
        /// Errors never reach the caller. A non-success status, a network failure, bad JSON and any
        /// other exception each end in a log line and an error dialog. A body of JSON null
        /// deserializes to a null update and falls into the no-update branch.
        /// </summary>
        public async Task CheckForUpdates()
        {
            _logAction?.Invoke($"Start Check For Updates,current version is {_currentVersion}, Update Url is : {UpdateUrl}");

            try
            {
                var response = await _httpClient.GetAsync(UpdateUrl);
                _logAction?.Invoke($"Response status code is {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    _logAction?.Invoke($"Response content is {responseContent}");
                    var update = JsonConvert.DeserializeObject<UpdateInfo>(responseContent);
                    _logAction?.Invoke($"UpdateInfo is {update?.ToString()}");

                    // An empty latest_version, or one that is not higher, only logs that no update
                    // exists. For example, server 1.2.0 against current 1.2.0 shows nothing.
                    if (update != null && !String.IsNullOrEmpty(update.LatestVersion) && IsNewerVersion(update.LatestVersion, _currentVersion))
                    {
                        _logAction?.Invoke($"New version found,current version is {_currentVersion}, latest version is {update.LatestVersion}");
                        // The version is stored before the user answers, so it is saved even if
                        // the download is declined.
                        SaveCurrentVersion(update.LatestVersion);

                        var result = MessageBox.Show(
                            $"A new version ({update.LatestVersion}) is available. Would you like to download it?\n\n{update.Changelog}",
                            "New Update Available",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            OpenUpdateLink(update.DownloadUrl);
                        }
                    }
                    else
                    {
                        _logAction?.Invoke($"No new update available,current version is {_currentVersion}");
                    }
                }
                else
                {
                    _logAction?.Invoke($"Error check update: {response.ReasonPhrase}");
                    MessageBox.Show($"Error check update: {response.ReasonPhrase}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (HttpRequestException ex)
            {
                _logAction?.Invoke($"Error check update (network issue): {ex.Message}");
                MessageBox.Show($"Error check update (network issue): {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (JsonException ex)
            {
                // This is Newtonsoft's JsonException, raised when the body cannot be read as
                // UpdateInfo. It sits before the general catch so it gets its own message.
                _logAction?.Invoke($"Error check update (JSON parsing): {ex.Message}");
                MessageBox.Show($"Error check update (JSON parsing): {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                _logAction?.Invoke($"Error check update: {ex.Message}");
                MessageBox.Show($"Error check update: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Opens the config file in the roaming application-data folder as a mapped exe
        /// configuration and overwrites its CurrentVersion app setting. If the file has no
        /// CurrentVersion key, no value is added.
        /// </summary>
        private void SaveCurrentVersion(string latestVersion)
        {
            string configFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SubtitleTranslator",
                "SubtitleTranslator.dll.config");

            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            var settings = config.AppSettings.Settings;

            if (settings["CurrentVersion"] != null)
            {
                settings["CurrentVersion"].Value = latestVersion;
            }


            // Save writes the file inside this folder, so the folder is created first when it does
            // not exist yet.
            string? configFileDir = Path.GetDirectoryName(configFilePath);
            if (configFileDir == null) configFileDir = "";
            if (!Directory.Exists(configFileDir))
            {
                Directory.CreateDirectory(configFileDir);
            }

            config.Save(ConfigurationSaveMode.Modified);
            // Makes ConfigurationManager re-read the appSettings section the next time it is
            // requested.
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
            _logAction?.Invoke($"Save new version {latestVersion} in setting file.");
        }
        /// <summary>
        /// Both strings are parsed with System.Version, which compares component by component. For
        /// example, latest 1.10.0 against current 1.9.5 is newer because 10 &gt; 9. Any parse
        /// failure, such as null, a "v" prefix or a single number like "5", is logged and returns
        /// false, so a bad version never triggers a prompt.
        /// </summary>
        private bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            try
            {
                _logAction?.Invoke($"Compare Version, Current Version is : {currentVersion}  , Latest Version is : {latestVersion}");

                var current = new Version(currentVersion);
                var latest = new Version(latestVersion);

                _logAction?.Invoke($"Result Version Compare, Result Is : {latest.CompareTo(current) > 0}");

                return latest.CompareTo(current) > 0;
            }
            catch (Exception ex)
            {
                _logAction?.Invoke($"Error compare version, Error is {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Only absolute http or https addresses are opened. Anything else, including a null
        /// download_url, shows the invalid-URL dialog. UseShellExecute lets the shell open the
        /// address in the default handler.
        /// </summary>
        private void OpenUpdateLink(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uriResult) &&
                (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uriResult.ToString()) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error opening download page: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid download URL", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
