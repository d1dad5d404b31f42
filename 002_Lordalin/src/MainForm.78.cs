using Lordalin.Helpers;
using Lordalin.Services;
using ClosedXML.Excel;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.ActiveDirectory;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm : Form
    {
    }
}
