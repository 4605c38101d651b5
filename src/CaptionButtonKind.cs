using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Net.Sockets;

namespace QQ2008RevivalClient {
    /// <summary>
    /// Identifies which title-bar button is meant; declaration order fixes the underlying values 0,
    /// 1, 2.
    /// </summary>
    internal enum CaptionButtonKind {
        Minimize,
        Maximize,
        Close
    }
}
