/*
 * Round-trip tests for the stored API keys and license data: each test saves through ApiKeyManager
 * or LicenseManager, or writes the file by hand, then loads it back. The hand-written files are an
 * older bare JSON array of keys and text that isn't JSON, and both must load without throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GeminiSubtitleTranslator;
using Xunit;

namespace SubtitleTranslator.Tests
{
    // tests/run.sh points the user folders at a temporary one; the guard keeps a plain
    // `dotnet test` off the real user's keys and license.
    public class ApiKeyManagerTests
    {
        /// <summary>
        /// Two of the tests below write this path by hand and expect LoadApiKeys to read it, so it
        /// has to match where ApiKeyManager keeps its keys.
        /// </summary>
        private readonly string _file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SubtitleTranslator", "apiKeys.json");

        /// <summary>
        /// xUnit builds a new instance for every test, so this check runs before each one and fails
        /// it before any file is written.
        /// </summary>
        public ApiKeyManagerTests()
        {
            Assert.StartsWith(Path.GetTempPath(), _file);
        }

        [Fact]
        public void SavedKeysOfBothProvidersLoadBack()
        {
            var keys = new Dictionary<string, List<string>> { ["Google"] = ["g1", "g2"], ["GapGPT"] = ["p1"] };
            ApiKeyManager.SaveApiKeys(keys);

            // The dictionaries are compared entry by entry, so both providers and the order of
            // each key list must come back.
            Assert.Equal(keys, ApiKeyManager.LoadApiKeys());
        }

        [Fact]
        public void OldBareListLoadsAsGoogle()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, "[\"old1\",\"old2\"]");

            var keys = ApiKeyManager.LoadApiKeys();

            Assert.Equal(["old1", "old2"], keys["Google"]);
            // Indexing keys["GapGPT"] throws when the entry is missing, so this also requires that
            // provider to be present.
            Assert.Empty(keys["GapGPT"]);
        }

        [Fact]
        public void UnreadableFileGivesBothProvidersEmpty()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, "{ not json");

            var keys = ApiKeyManager.LoadApiKeys();

            Assert.Empty(keys["Google"]);
            Assert.Empty(keys["GapGPT"]);
        }
    }

    public class LicenseManagerTests
    {
        public LicenseManagerTests()
        {
            Assert.StartsWith(Path.GetTempPath(), LicenseManager.LicenseDataFilePath);
        }

        [Fact]
        public void SavedLicenseLoadsBack()
        {
            var expiry = new DateTime(2027, 3, 1);
            LicenseManager.SaveLicenseData(new LicenseData { LicenseKey = "KEY-1", ExpiryDate = expiry, IsLicenseValid = true, DeviceId = "device-1" });

            var data = LicenseManager.LoadLicenseData();

            Assert.NotNull(data);
            Assert.Equal(("KEY-1", expiry, true, "device-1"), (data.LicenseKey, data.ExpiryDate, data.IsLicenseValid, data.DeviceId));
        }

        [Fact]
        public void UnreadableFileGivesNull()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseManager.LicenseDataFilePath)!);
            File.WriteAllText(LicenseManager.LicenseDataFilePath, "{ not json");

            Assert.Null(LicenseManager.LoadLicenseData());
        }
    }
}
