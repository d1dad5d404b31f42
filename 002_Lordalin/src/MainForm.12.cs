using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace Lordalin;

public partial class MainForm : Form
{
}
