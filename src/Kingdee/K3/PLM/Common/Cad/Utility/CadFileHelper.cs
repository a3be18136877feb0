using System;
using System.IO;

namespace Kingdee.K3.PLM.Common.Cad.Utility
{
    /// <summary>
    /// Reads the INI settings file CadConfig.ini that ships beside the plug-in.
    /// </summary>
    public static class CadFileHelper
    {
        /// <summary>
        /// The value of key in [section], or "" when the file, the section or the key is absent.
        /// The file is read on every call, so an edit takes effect at once.
        /// </summary>
        public static string Get(string key, string section)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(CadFileHelper).Assembly.Location), "CadConfig.ini");
            if (!File.Exists(path))
            {
                return "";
            }
            string current = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase)
                    && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }
    }
}
