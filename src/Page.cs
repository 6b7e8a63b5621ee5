using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Management;
using Microsoft.Win32;

namespace EvdeRio {
    internal enum Page { None, Settings, LauncherMenu }

}
