using System;

namespace Kingdee.K3.PLM.Common.Cad.Utility
{
    public static class FileHelper
    {
        /// <summary>
        /// The login name of the user running the CAD host; replies are stored under it.
        /// </summary>
        public static string GetUserName()
        {
            return Environment.UserName;
        }
    }
}
