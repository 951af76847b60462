/*
 * Keeps provider API keys as an indented JSON object that maps each provider name to a list of
 * keys, in a folder under the user's local application data. Loading first tries that format, then
 * reads the file as a bare list of keys and files it under the first provider, and otherwise
 * returns a dictionary with both providers empty. Saving overwrites the whole file, so callers
 * should pass back the complete dictionary they loaded and edited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GeminiSubtitleTranslator
{
    /// <summary>
    /// Manages API keys for multiple providers
    /// Stores keys per provider
    /// </summary>
    public static class ApiKeyManager
    {
        private static readonly string ApiKeysFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SubtitleTranslator",
            ApiKeysFileName);

        private const string ApiKeysFileName = "apiKeys.json";

        /// <summary>
        /// Loads API keys from storage, organized by provider
        /// </summary>
        public static Dictionary<string, List<string>> LoadApiKeys()
        {
            if (File.Exists(ApiKeysFilePath))
            {
                try
                {
                    string json = File.ReadAllText(ApiKeysFilePath);
                    // A file holding a JSON null gives null and falls through to the list attempt;
                    // a list-format file throws here instead, which is also caught.
                    var apiKeys = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json);
                    if (apiKeys != null)
                    {
                        // A file in the current format is returned as stored, so a provider absent
                        // from the file is absent from the dictionary.
                        return apiKeys;
                    }
                }
                catch
                {
                    // If loading fails, try to migrate from old format
                }

                // Try to migrate from old format (list of keys)
                try
                {
                    string json = File.ReadAllText(ApiKeysFilePath);
                    var oldFormat = JsonConvert.DeserializeObject<List<string>>(json);
                    if (oldFormat != null)
                    {
                        // Migrate to new format - assume they're for Google provider
                        return new Dictionary<string, List<string>>
                        {
                            ["Google"] = oldFormat,
                            ["GapGPT"] = new List<string>()
                        };
                    }
                }
                catch
                {
                    // If migration fails, return empty
                }
            }

            // Reached when the file is missing or neither format parses, so a corrupt file gives
            // empty lists rather than an error.
            return new Dictionary<string, List<string>>
            {
                ["Google"] = new List<string>(),
                ["GapGPT"] = new List<string>()
            };
        }

        /// <summary>
        /// Saves API keys to storage, organized by provider
        /// </summary>
        public static void SaveApiKeys(Dictionary<string, List<string>> apiKeys)
        {
            try
            {
                string json = JsonConvert.SerializeObject(apiKeys, Formatting.Indented);
                string? directory = Path.GetDirectoryName(ApiKeysFilePath) ?? "";

                // Create directory if it doesn't exist
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Any failure here, including creating the folder, is swallowed, so callers get no
                // sign that the keys were not saved.
                File.WriteAllText(ApiKeysFilePath, json);
            }
            catch
            {
                // Silently fail if storage fails
            }
        }
    }
}
