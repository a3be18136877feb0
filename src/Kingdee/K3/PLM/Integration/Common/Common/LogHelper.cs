using System;
using System.IO;

namespace Kingdee.K3.PLM.Integration.Common.Common
{
    public static class LogHelper
    {
        /// <summary>
        /// Appends the text as a line to the file, making its folder first.
        /// </summary>
        public static void WriteLogToFile(string text, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, text + Environment.NewLine);
        }
    }
}
