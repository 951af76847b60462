/*
 * Reads and writes a single LicenseData record as indented JSON at a fixed file under the user's
 * roaming application data folder. The two methods share only that path, and neither throws: a
 * missing, unreadable or malformed file loads as null, and a failed save shows only as a console
 * message.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace GeminiSubtitleTranslator
{
    public static class LicenseManager
    {
        private const string LicenseDataFileName = "licenseData.json";
        
        // مسیر فایل لایسنس در پوشه داده‌های برنامه کاربر
        public static readonly string LicenseDataFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SubtitleTranslator",
            LicenseDataFileName
        );

        /// <summary>
        /// بارگذاری اطلاعات لایسنس از فایل
        /// </summary>
        public static LicenseData? LoadLicenseData()
        {
            // A missing file and a read or parse failure both return null, so callers cannot tell
            // these cases apart.
            if (File.Exists(LicenseDataFilePath))
            {
                try
                {
                    string json = File.ReadAllText(LicenseDataFilePath);
                    var data = JsonConvert.DeserializeObject<LicenseData>(json);
                    return data;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// ذخیره اطلاعات لایسنس در فایل
        /// </summary>
        public static void SaveLicenseData(LicenseData licenseData)
        {
            try
            {
                string json = JsonConvert.SerializeObject(licenseData, Formatting.Indented);
                string? directory = Path.GetDirectoryName(LicenseDataFilePath);
                
                if(directory == null) directory = "";
                if (!Directory.Exists(directory))
                {
                    // CreateDirectory creates every missing level, so the first save on a new
                    // profile also creates the SubtitleTranslator folder.
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(LicenseDataFilePath, json);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller gets no sign that the save
                // failed.
                Console.WriteLine("Error saving license data: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Property names become the JSON keys; an ExpiryDate absent from the file loads as
    /// DateTime.MinValue.
    /// </summary>
    public class LicenseData
    {
        public string? LicenseKey { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool IsLicenseValid { get; set; }
        public string? DeviceId { get; set; }
    }
}
