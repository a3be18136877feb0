using System;
using System.IO;
using System.Security.Cryptography;

namespace Kingdee.K3.PLM.Common.Cad.Utility
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Hex SHA-1 of the file's bytes, or "" when there is no such file.
        /// </summary>
        public static string GetFileSHA1(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            }
        }
    }
}
