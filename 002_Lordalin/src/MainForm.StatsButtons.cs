/*
 * Wires the statistics fetch button, which may consume a trial refresh first, and right-aligns the
 * bulk generation button within a header panel.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Win32;
using Lordalin.Helpers;
using Lordalin.Models;
using Lordalin.Services;

namespace Lordalin
{
    public partial class MainForm : Form
    {
        private async void FetchStatsButton_Click(Button btnFetch3)
        {
            // Under a trial licence, the fetch runs only if ConsumeTrialRefresh returns true.
            if (_licenseStatus == AppSettings.LicenseStatus.Trial &&
                !ConsumeTrialRefresh(btnFetch3)) return;
            await FetchStatisticsAsync();
        }

        private static void PositionBulkGenButton(Button btnBulkGen, Panel pnlHeader)
        {
            // The button sits 14 pixels from the header's right edge and is centred vertically.
            btnBulkGen.Location = new Point(
                pnlHeader.Width - btnBulkGen.Width - 14,
                (pnlHeader.Height - btnBulkGen.Height) / 2);
        }
    }
}
