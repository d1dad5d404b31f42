/*
 * Reads a remote machine's registry through an already opened HKLM key to build two lists. The
 * first holds the GPOs recorded as applied to the machine, each paired with settings parsed from
 * its Registry.pol on the domain's SYSVOL share. The second holds the settings from the machine's
 * local Registry.pol, read over the administrative drive share. Registry values give the domain
 * name and system root, which are turned into the UNC paths handed to
 * GpoService.ParseRegistryPolFull. Failures are swallowed at each step, so callers get whatever
 * was collected, possibly empty lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Lordalin.Models;
using Lordalin.Services;
using SD = System.DirectoryServices;

namespace Lordalin;

public partial class MainForm : Form
{
    // Collects the applied GPOs and the local machine Registry.pol settings from the remote server via registry.
    // Returns (AppliedGpoEntry list, flat settings list).
    private static (IReadOnlyList<AppliedGpoEntry> Applied, IReadOnlyList<GpoRegistrySetting> Settings) CollectLiveGpoData(
        string server, RegistryKey hklm)
    {
        // Both lists are created before the outer try, so a failure partway still returns whatever
        // entries were added before it.
        var applied  = new List<AppliedGpoEntry>();
        var settings = new List<GpoRegistrySetting>();

        try
        {
            // 1. Все применённые GPO: GPO\State\Machine\GPObjects - читаем напрямую из реестра
            {
                string domain = "";
                try
                {
                    using var tcp = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
                    domain = (tcp?.GetValue("Domain") as string ?? "").Trim();
                    // Domain is tried first and NV Domain only when it is empty or missing; if
                    // both are empty, no SYSVOL path is built and every GPO gets an empty settings
                    // list.
                    if (domain.Length == 0) domain = (tcp?.GetValue("NV Domain") as string ?? "").Trim();
                }
                catch { }

                using var gpoState = hklm.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\GPObjects");
                if (gpoState is not null)
                {
                    // Each subkey name is used as the GPO folder name under Policies and is also
                    // stored as Guid; a subkey that fails to open is skipped.
                    foreach (var subKeyName in gpoState.GetSubKeyNames())
                    {
                        using var sub = gpoState.OpenSubKey(subKeyName);
                        if (sub is null) continue;

                        var name = (sub.GetValue("DisplayName") as string) ?? subKeyName;
                        var link = (sub.GetValue("GPOLink") as string) ?? "";
                        // AppliedOrder counts only when the registry returns it as an int (a
                        // REG_DWORD value); absence or any other type yields 0.
                        int order = sub.GetValue("AppliedOrder") is int o ? o : 0;

                        // Читать Registry.pol этого GPO с DC (SYSVOL)
                        var gpoSettings = new List<GpoRegistrySetting>();
                        if (!string.IsNullOrEmpty(domain))
                        {
                            // SYSVOL = \\<domain>\SYSVOL\<domain>\Policies\<guid>\Machine\Registry.pol
                            var pol = $@"\\{domain}\SYSVOL\{domain}\Policies\{subKeyName}\Machine\Registry.pol";
                            // A failed parse leaves gpoSettings as the empty list, so the GPO is
                            // still recorded with its name, link and order.
                            try { gpoSettings = GpoService.ParseRegistryPolFull(pol); }
                            catch { /* DC unreachable or file missing, not a fatal error */ }
                        }

                        applied.Add(new AppliedGpoEntry
                        {
                            Guid     = subKeyName,
                            Name     = name,
                            Link     = link,
                            Order    = order,
                            Settings = gpoSettings,
                        });
                    }
                }
            }


            // 2. Локальная политика машины: target machine\Registry.pol
            // Путь: SOFTWARE\Microsoft\Windows NT\CurrentVersion → SystemRoot (напр. C:\Windows)
            string sysRoot = "";
            try
            {
                using var ntVer = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                sysRoot = ntVer?.GetValue("SystemRoot") as string ?? "";
            }
            catch { }

            // When SystemRoot cannot be read, C:\Windows is assumed.
            if (string.IsNullOrEmpty(sysRoot)) sysRoot = @"C:\Windows";

            string polMachine = "";
            // Only drive-letter paths are converted; for anything else polMachine stays empty and
            // the local settings list stays empty. Example: D:\Windows on server SRV gives
            // \\SRV\D$\Windows\System32\GroupPolicy\Machine\Registry.pol.
            if (sysRoot.Length >= 2 && sysRoot[1] == ':')
            {
                // Преобразовать C:\Windows → \\server\C$\Windows\System32\...
                string drive  = sysRoot[0].ToString().ToUpperInvariant();
                string pathRest = sysRoot[2..].TrimStart('\\');
                polMachine = $@"\\{server}\{drive}$\{pathRest.TrimStart('\\')}\System32\GroupPolicy\Machine\Registry.pol";
            }

            if (!string.IsNullOrEmpty(polMachine))
            {
                // A missing or unreadable file leaves settings as the empty list created earlier.
                try { settings = GpoService.ParseRegistryPolFull(polMachine); }
                catch { /* Registry.pol опционален */ }
            }
        }
        catch { /* RemoteRegistry недоступен или нет прав - возвращаем пустые результаты */ }

        return (applied, settings);
    }
}
