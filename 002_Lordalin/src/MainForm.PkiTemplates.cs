using Lordalin.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class IisServerScope
        {
            public string serverName;
            public Font boldFont;

            public IisServerScope() { }
            internal IisService.IisServerInfo LoadIisInfo()
            {
                return IisService.GetInfo(serverName);
            }

            /// <summary>
            /// Each registry section is read independently, and a missing key leaves that part of
            /// the result at its default. An exception outside the inner catches, such as an
            /// unreachable remote registry, stops the remaining reads and stores its message in
            /// Error. The partly filled data is then returned.
            /// </summary>
            internal NdesRegData ReadNdesRegistry()
            {
                var data = new NdesRegData();
                // The name comparisons for "localhost" and the loopback address are exact, so
                // "LOCALHOST" is treated as a remote server name.
                bool isLocal = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                            || serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";
                try
                {
                    using var hklm = isLocal ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, serverName);

                    using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\MSCEP"))
                    {
                        if (k != null)
                        {
                            // Values are stored via ToString, and a null value is stored as an
                            // empty string.
                            foreach (var n in k.GetValueNames()) data.Mscep[n] = k.GetValue(n)?.ToString() ?? "";
                            // Each subkey gets its own case-insensitive dictionary. A subkey that
                            // fails to open is still recorded, with an empty dictionary, so its
                            // name remains visible.
                            foreach (var sub in k.GetSubKeyNames())
                            {
                                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                try { using var sk = k.OpenSubKey(sub); if (sk != null) foreach (var n in sk.GetValueNames()) d[n] = sk.GetValue(n)?.ToString() ?? ""; } catch { }
                                data.MscepSubKeys[sub] = d;
                            }
                        }
                    }

                    using (var k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC"))
                    {
                        if (k != null) { data.W3SvcStart = k.GetValue("Start")?.ToString() ?? ""; data.W3SvcObjectName = k.GetValue("ObjectName")?.ToString() ?? ""; data.W3SvcImagePath = k.GetValue("ImagePath")?.ToString() ?? ""; }
                    }

                    using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                    {
                        if (k != null) { data.IisMajorVersion = k.GetValue("MajorVersion")?.ToString() ?? ""; data.IisMinorVersion = k.GetValue("MinorVersion")?.ToString() ?? ""; data.IisInstallPath = k.GetValue("InstallPath")?.ToString() ?? ""; data.IisWwwRoot = k.GetValue("PathWWWRoot")?.ToString() ?? ""; }
                    }

                    // Either the service key or the software key marks the connector as present.
                    // The service key supplies the start mode and the software key supplies the
                    // last heartbeat.
                    using (var k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NDESConnector"))
                    {
                        if (k != null) { data.IntunePresent = true; data.IntuneServiceStart = k.GetValue("Start")?.ToString() ?? ""; }
                    }
                    using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\MicrosoftIntune\NDESConnector"))
                    {
                        if (k != null) { data.IntunePresent = true; data.IntuneLastHeartbeat = k.GetValue("LastHeartbeat")?.ToString() ?? ""; }
                    }

                    if (!data.IntunePresent || string.IsNullOrEmpty(data.IntuneVersion))
                    {
                        string[] uninstallPaths = {
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                        };

                        // The native Uninstall path is scanned before the WOW6432Node one.
                        foreach (var uPath in uninstallPaths)
                        {
                            using var uk = hklm.OpenSubKey(uPath);
                            if (uk == null) continue;
                            foreach (var subName in uk.GetSubKeyNames())
                            {
                                try
                                {
                                    using var sk = uk.OpenSubKey(subName);
                                    var dn = sk?.GetValue("DisplayName")?.ToString() ?? "";
                                    // A match needs "Intune" plus either "NDES" or "Certificate
                                    // Connector" in the display name, ignoring case. "Intune
                                    // Certificate Connector" matches, but "Intune Management
                                    // Extension" does not. The first match ends the scan of that
                                    // path.
                                    if (dn.IndexOf("Intune", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    if (dn.IndexOf("NDES", StringComparison.OrdinalIgnoreCase) < 0 &&
                                        dn.IndexOf("Certificate Connector", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    data.IntunePresent = true;
                                    data.IntuneVersion    = sk?.GetValue("DisplayVersion")?.ToString() ?? "";
                                    data.IntuneInstallDir = sk?.GetValue("InstallLocation")?.ToString() ?? "";
                                    break;
                                }
                                catch { }
                            }
                            // When the matched entry has no DisplayVersion, the version stays
                            // empty and the second path is scanned as well. A later match there
                            // overwrites the install directory.
                            if (!string.IsNullOrEmpty(data.IntuneVersion)) break;
                        }
                    }
                }
                catch (Exception ex) { data.Error = ex.Message; }
                return data;
            }

            /// <summary>
            /// Returns null when the file does not exist, cannot be parsed or has no root element.
            /// Otherwise it returns a "web.config" node holding only the sections found with
            /// content.
            /// </summary>
            internal TreeNode BuildWebConfigTree(string physicalPath)
            {
                bool isLocal = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                             || serverName == "." || serverName == "localhost" || serverName == "127.0.0.1";
                // A remote path is turned into an administrative share UNC path built from the
                // drive letter. For server srv01, "C:\inetpub\wwwroot" becomes
                // "\\srv01\C$\inetpub\wwwroot\web.config", so the path must start with a drive
                // letter and colon.
                string configPath = isLocal
                    ? Path.Combine(physicalPath, "web.config")
                    : $"\\\\{serverName}\\{physicalPath[0]}$" + physicalPath[2..] + "\\web.config";

                if (!File.Exists(configPath)) return null;

                XDocument xdoc;
                // A parse failure returns null, just as a missing file does, so the caller sees
                // both cases the same way.
                try   { xdoc = XDocument.Load(configPath); }
                catch { return null; }

                var root = xdoc.Root;
                if (root == null) return null;

                var rootNode = new TreeNode("web.config") { NodeFont = boldFont, ForeColor = Color.FromArgb(20, 90, 160) };

                // Each add element becomes a key/value leaf, and a missing attribute becomes an
                // empty string. Only appSettings and system.webServer are expanded by default.
                var appSettings = root.Element("appSettings");
                if (appSettings != null)
                {
                    var asNode = new TreeNode("appSettings") { NodeFont = boldFont };
                    foreach (var add in appSettings.Elements("add"))
                    {
                        string key   = (string)add.Attribute("key")   ?? "";
                        string value = (string)add.Attribute("value") ?? "";
                        asNode.Nodes.Add(MakeLeaf(key, value, null, "String"));
                    }
                    // An appSettings element with no add children adds nothing to the tree.
                    if (asNode.Nodes.Count > 0) { asNode.Expand(); rootNode.Nodes.Add(asNode); }
                }

                var connStrings = root.Element("connectionStrings");
                if (connStrings != null)
                {
                    var csNode = new TreeNode("connectionStrings") { NodeFont = boldFont };
                    foreach (var add in connStrings.Elements("add"))
                    {
                        string name = (string)add.Attribute("name")   ?? "";
                        // The connectionString attribute is preferred, and value is used when it
                        // is absent.
                        string cs   = (string)add.Attribute("connectionString") ?? (string)add.Attribute("value") ?? "";
                        csNode.Nodes.Add(MakeLeaf(name, cs, null, "String"));
                    }
                    if (csNode.Nodes.Count > 0) rootNode.Nodes.Add(csNode);
                }

                var svcModel = root.Element("system.serviceModel");
                if (svcModel != null)
                {
                    var smNode = new TreeNode("system.serviceModel") { NodeFont = boldFont };
                    var services = svcModel.Element("services");
                    if (services != null)
                    {
                        // Each service becomes a node even when it has no endpoints, unlike the
                        // other sections, which are dropped when empty.
                        foreach (var svc in services.Elements("service"))
                        {
                            string svcName = (string)svc.Attribute("name") ?? "(service)";
                            var svcNode = new TreeNode("service:  " + svcName);
                            foreach (var ep in svc.Elements("endpoint"))
                            {
                                string address  = (string)ep.Attribute("address")   ?? "";
                                string binding  = (string)ep.Attribute("binding")   ?? "";
                                string contract = (string)ep.Attribute("contract")  ?? "";
                                // The leaf reads "endpoint [binding]" with "address → contract" as
                                // its value, or the contract alone when no address is given.
                                svcNode.Nodes.Add(MakeLeaf($"endpoint [{binding}]", string.IsNullOrEmpty(address) ? contract : $"{address} → {contract}", null, "String"));
                            }
                            svcNode.Expand();
                            smNode.Nodes.Add(svcNode);
                        }
                    }
                    var bindings = svcModel.Element("bindings");
                    if (bindings != null)
                    {
                        var bNode = new TreeNode("bindings") { NodeFont = boldFont };
                        // Each child of bindings is a binding-type group, so a basicHttpBinding
                        // named "secure" produces the node "basicHttpBinding:  secure".
                        foreach (var group in bindings.Elements())
                        {
                            foreach (var b in group.Elements("binding"))
                            {
                                // An unnamed binding is labelled "(default)", and its name
                                // attribute is left out of the leaves because it already appears
                                // in the label.
                                string bName = (string)b.Attribute("name") ?? "(default)";
                                var gNode = new TreeNode($"{group.Name.LocalName}:  {bName}");
                                foreach (var attr in b.Attributes())
                                    if (attr.Name.LocalName != "name")
                                        gNode.Nodes.Add(MakeLeaf(attr.Name.LocalName, attr.Value, null, "String"));
                                bNode.Nodes.Add(gNode);
                            }
                        }
                        if (bNode.Nodes.Count > 0) smNode.Nodes.Add(bNode);
                    }
                    if (smNode.Nodes.Count > 0) rootNode.Nodes.Add(smNode);
                }

                var webSrv = root.Element("system.webServer");
                if (webSrv != null)
                {
                    var wsNode = new TreeNode("system.webServer") { NodeFont = boldFont };
                    var access = webSrv.Element("security")?.Element("access");
                    if (access != null)
                    {
                        string ssl = (string)access.Attribute("sslFlags") ?? "";
                        // sslFlags is listed only when it is non-empty.
                        if (!string.IsNullOrEmpty(ssl)) wsNode.Nodes.Add(MakeLeaf("security/access sslFlags", ssl, null, "String"));
                    }
                    var auth = webSrv.Element("security")?.Element("authentication");
                    if (auth != null)
                    {
                        foreach (var el in auth.Elements())
                        {
                            string en = (string)el.Attribute("enabled") ?? "";
                            // Each authentication child that has an enabled attribute becomes a
                            // leaf such as "auth/anonymousAuthentication".
                            if (!string.IsNullOrEmpty(en)) wsNode.Nodes.Add(MakeLeaf("auth/" + el.Name.LocalName, en, null, "String"));
                        }
                    }
                    var handlers = webSrv.Element("handlers");
                    if (handlers != null)
                    {
                        // Only add elements are counted; remove and clear entries are not
                        // included.
                        int count = handlers.Elements("add").Count();
                        if (count > 0) wsNode.Nodes.Add(MakeLeaf("handlers", $"{count} registered", null, "String"));
                    }
                    if (wsNode.Nodes.Count > 0) { wsNode.Expand(); rootNode.Nodes.Add(wsNode); }
                }

                // A placeholder child is added so that a parsed file with no recognized sections
                // still yields a node with something to show.
                if (rootNode.Nodes.Count == 0)
                    rootNode.Nodes.Add(new TreeNode("(no recognized sections)") { ForeColor = Color.Gray });

                return rootNode;
            }
        }
    }
}
