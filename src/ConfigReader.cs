/*
 * Parses a settings file of key=value lines into a ConfigModel, with one field per recognised key.
 * Each line is split at its first '=', both sides are trimmed, and the key is matched exactly and
 * case-sensitively. Only the config_password value is passed through Cryptor.DecryptString. Every
 * other value is stored as the text that was read.
 */
using System;
using System.IO;

namespace KingDbReader
{
    /// <summary>
    /// Plain data holder; any key that is absent from the file leaves its field null.
    /// </summary>
    public class ConfigModel
    {
        public string Database;
        public string Username;
        public string Password;
        public string RequestURL;
        public string ReportURL;
        public string UpdateURL;
        public string LicenseKey;
        public string ImageFolder;
        public string WebServicesPort;
        public string WebServicesAdministration;
        public string WebServicesPassword;
    }

    // Leest de key=value regels die UpdateConfig (--config) wegschrijft
    public static class ConfigReader
    {
        public static ConfigModel ReadConfig(string settingsFilePath)
        {
            ConfigModel config = new ConfigModel();
            foreach (string line in File.ReadAllLines(settingsFilePath))
            {
                // Splitting at the first '=' keeps any later '=' in the value, so
                // "config_password=abc==" gives key "config_password" and value "abc==", which
                // preserves base64 padding.
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    // Lines without '=', such as blank lines or section headers, are ignored.
                    continue;
                }
                string value = line.Substring(split + 1).Trim();
                // Unknown keys fall through the switch without effect, and a repeated key
                // overwrites the earlier one, so the last occurrence wins.
                switch (line.Substring(0, split).Trim())
                {
                    case "config_database":
                        config.Database = value;
                        break;
                    case "config_username":
                        config.Username = value;
                        break;
                    case "config_password":
                        // A malformed value here throws from the base64 decoding or the decryptor,
                        // which aborts the whole read and returns no config.
                        config.Password = Cryptor.DecryptString(value);
                        break;
                    case "config_requesturl":
                        config.RequestURL = value;
                        break;
                    case "config_reporturl":
                        config.ReportURL = value;
                        break;
                    case "config_updateurl":
                        config.UpdateURL = value;
                        break;
                    case "config_licensekey":
                        config.LicenseKey = value;
                        break;
                    case "config_imagefolder":
                        config.ImageFolder = value;
                        break;
                    case "config_webservicesport":
                        config.WebServicesPort = value;
                        break;
                    case "config_webservicesadministration":
                        config.WebServicesAdministration = value;
                        break;
                    case "config_webservicespassword":
                        // Kept as read, without the decryption that config_password gets.
                        config.WebServicesPassword = value;
                        break;
                }
            }
            return config;
        }
    }
}
