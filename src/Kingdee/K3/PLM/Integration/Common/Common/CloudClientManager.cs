using System;
using System.Diagnostics;
using Kingdee.K3.PLM.Common.Cad.Utility;

namespace Kingdee.K3.PLM.Integration.Common.Common
{
    /// <summary>
    /// Starts the PLM desktop client named by Path in the [DeskClient] section of the settings file.
    /// </summary>
    public class CloudClientManager
    {
        /// <summary>
        /// The id of the started process, or -1 when no client is set or it cannot be started.
        /// </summary>
        public int StartUpClient()
        {
            string path = CadFileHelper.Get("Path", "DeskClient");
            if (string.IsNullOrEmpty(path))
            {
                return -1;
            }
            try
            {
                return Process.Start(new ProcessStartInfo(path) { UseShellExecute = false }).Id;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
