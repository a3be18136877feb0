using System.Windows.Forms;

namespace Kingdee.K3.PLM.Integration.Common.Common
{
    /// <summary>
    /// The message window made after each send to the desktop client; it is never shown.
    /// </summary>
    public class CadMegForm : Form
    {
    }
}
