using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

namespace Renmera.Common
{
    /// <summary>
    /// The database login, read from the settings file that lies beside the built library. Each
    /// line of that file is key=value: User, Password, Default (the default session's database)
    /// and one line per web-service port.
    /// </summary>
    public static class DBAccess
    {
        public const string SettingsFileName = "office.settings";

        private static readonly Lazy<Dictionary<string, string>> settings = new Lazy<Dictionary<string, string>>(ReadSettings);

        private static Dictionary<string, string> ReadSettings()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(Path.GetDirectoryName(typeof(DBAccess).Assembly.Location), SettingsFileName);
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return values;
        }

        /// <summary>
        /// The value of a settings key, or null when the file has no such key.
        /// </summary>
        internal static string GetSetting(string key)
        {
            string value;
            return settings.Value.TryGetValue(key, out value) ? value : null;
        }

        public static string User
        {
            get { return GetSetting("User"); }
        }

        public static string GetPassword()
        {
            return GetSetting("Password");
        }

        /// <summary>
        /// The builder's connection string with the quotes that may enclose the password value
        /// removed.
        /// </summary>
        public static string removeEnclosureFromPasswordInDbConnString(DbConnectionStringBuilder cs)
        {
            return Regex.Replace(cs.ConnectionString, "(password=)([\"'])(.*?)\\2(?=;|$)", "$1$3", RegexOptions.IgnoreCase);
        }
    }
}
