using System;
using System.Collections.Generic;
using System.IO;

namespace ZALNERO.Protocol.Handler
{
    /// <summary>
    /// Reads the key=value lines of an INI configuration file (Server.configuration) into one
    /// dictionary; section headers and ';' comments are skipped, the first value of a key is kept.
    /// </summary>
    class ConfigurationHelper
    {
        public Dictionary<string, string> GetConfigSettings(string configFile)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(configFile))
            {
                string text = line.Trim();
                int eq = text.IndexOf('=');
                if (eq > 0 && !text.StartsWith("[") && !text.StartsWith(";") && !settings.ContainsKey(text.Substring(0, eq).Trim()))
                {
                    settings[text.Substring(0, eq).Trim()] = text.Substring(eq + 1).Trim();
                }
            }
            return settings;
        }
    }
}
