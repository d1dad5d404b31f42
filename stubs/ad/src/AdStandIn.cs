// Stand-in for ADSI (adsldp.dll, the LDAP provider behind System.DirectoryServices) off Windows: parses
// ADsPaths, picks the server (serverless paths and stand-in host names go to LORDALIN_LDAP_SERVER, default
// 127.0.0.1:3890), binds (given credentials, else LORDALIN_LDAP_USER / LORDALIN_LDAP_PASSWORD, else
// anonymous), runs searches and modifications through Mono's Novell.Directory.Ldap, and turns values into
// the types ADSI gives them by AD syntax (int, long, bool, DateTime, byte[], string).
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Novell.Directory.Ldap;

namespace Lordalin.Stubs.DirectoryServices
{
    internal sealed class AdPath
    {
        public string Provider = "LDAP";
        public string? Host;      // as written in the path, null when serverless
        public string Dn = "";    // "" with IsRootDse false = default naming context
        public bool IsRootDse;

        public static AdPath Parse(string? path)
        {
            var p = new AdPath();
            if (string.IsNullOrEmpty(path)) return p;
            int sep = path!.IndexOf("://", StringComparison.Ordinal);
            string rest = path;
            if (sep > 0) { p.Provider = path.Substring(0, sep).ToUpperInvariant(); rest = path.Substring(sep + 3); }
            if (p.Provider == "WINNT")
            {
                int slash = rest.IndexOf('/');
                p.Host = slash < 0 ? rest.Split(',')[0] : rest.Substring(0, slash);
                p.Dn = rest;
                return p;
            }
            int s = rest.IndexOf('/');
            if (s >= 0)
            {
                var head = rest.Substring(0, s);
                if (head.IndexOf('=') < 0) { p.Host = head; rest = rest.Substring(s + 1); }
            }
            else if (rest.Length > 0 && rest.IndexOf('=') < 0 && !rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
            {
                p.Host = rest; rest = "";
            }
            if (rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase)) p.IsRootDse = true;
            else p.Dn = rest;
            return p;
        }

        public string Format(string dn)
            => Provider + "://" + (Host is null ? "" : Host + "/") + dn;
    }

    internal sealed class AdCredential
    {
        public string? User;
        public string? Password;
        public AdCredential(string? user, string? password) { User = user; Password = password; }
    }

    internal sealed class AdEntryData
    {
        public string Dn = "";
        public Dictionary<string, List<object>> Attrs = new(StringComparer.OrdinalIgnoreCase);
    }

    internal static class AdStandIn
    {
        public const string StandInDomain = "lordalin.test";
        const string DefaultUser = "CN=Administrator,CN=Users,DC=lordalin,DC=test";
        const string DefaultPassword = "Lordalin-Test1";

        /// <summary>The stand-in server, "host:port", from LORDALIN_LDAP_SERVER.</summary>
        public static (string Host, int Port) StandInServer()
        {
            var s = Environment.GetEnvironmentVariable("LORDALIN_LDAP_SERVER");
            if (string.IsNullOrWhiteSpace(s)) s = "127.0.0.1:3890";
            return SplitHostPort(s!.Trim(), 389);
        }

        static (string, int) SplitHostPort(string s, int defPort)
        {
            int c = s.LastIndexOf(':');
            if (c > 0 && int.TryParse(s.Substring(c + 1), out var port)) return (s.Substring(0, c), port);
            return (s, defPort);
        }

        /// <summary>True for names the stand-in directory answers for: the domain, its hosts, its NetBIOS name.</summary>
        public static bool IsStandInHost(string host)
        {
            var h = SplitHostPort(host, 389).Item1.TrimEnd('.');
            var server = StandInServer().Host;
            return h.Equals(StandInDomain, StringComparison.OrdinalIgnoreCase)
                || h.EndsWith("." + StandInDomain, StringComparison.OrdinalIgnoreCase)
                || h.Equals("LORDALIN", StringComparison.OrdinalIgnoreCase)
                || h.Equals(server, StringComparison.OrdinalIgnoreCase);
        }

        public static (string Host, int Port) Resolve(string? host, bool gc = false)
        {
            if (string.IsNullOrEmpty(host) || IsStandInHost(host!)) return StandInServer();
            return SplitHostPort(host!, gc ? 3268 : 389);
        }

        // ── connections ─────────────────────────────────────────────────────────

        public static LdapConnection Connect(string? host, AdCredential? cred, bool gc = false, int timeoutMs = 0)
        {
            var (h, port) = Resolve(host, gc);
            var conn = new LdapConnection();
            try
            {
                conn.Connect(h, port);
            }
            catch (Exception ex)
            {
                throw new COMException("The server is not operational. (" + h + ":" + port + ": " + ex.Message + ")",
                                       unchecked((int)0x8007203A));
            }
            var user = cred?.User;
            var pw = cred?.Password;
            if (string.IsNullOrEmpty(user))
            {
                // No credentials from the code means "the logged-on Windows user": here the account that
                // LORDALIN_LDAP_USER / LORDALIN_LDAP_PASSWORD name, by default the stand-in domain's
                // Administrator (seed.py), as an administrator runs the console on a domain machine.
                user = Environment.GetEnvironmentVariable("LORDALIN_LDAP_USER");
                pw = Environment.GetEnvironmentVariable("LORDALIN_LDAP_PASSWORD");
                if (string.IsNullOrEmpty(user)) { user = DefaultUser; pw ??= DefaultPassword; }
            }
            try
            {
                if (!string.IsNullOrEmpty(user))
                {
                    var dn = user!.IndexOf('=') > 0 ? user : FindBindDn(conn, user);
                    if (dn is null)
                        throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, "no such account: " + user);
                    conn.Bind(3, dn, pw ?? "");
                }
            }
            catch (LdapException ex)
            {
                Close(conn);
                throw ToCom(ex);
            }
            return conn;
        }

        /// <summary>
        /// Ends a connection. Novell's Disconnect aborts its reader thread (Thread.Abort on a thread blocked in a
        /// socket read), which Mono can fail on and abort the process ("mono_exception_new_by_name_domain ...
        /// ThreadAbortException"). Closing the socket under the reader throws ObjectDisposedException there, which
        /// Novell does not catch. So the socket is only shut down: the reader's read ends (end of stream or interrupted,
        /// an IOException it catches), and it shuts the connection down and closes the socket itself; Disconnect is only
        /// the fallback.
        /// </summary>
        public static void Close(LdapConnection conn)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                var c = typeof(LdapConnection).GetField("conn", Private)?.GetValue(conn);
                var reader = c?.GetType().GetField("reader", Private)?.GetValue(c) as Thread;
                var socket = c?.GetType().GetField("socket", Private)?.GetValue(c) as System.Net.Sockets.TcpClient;
                if (reader != null && socket != null)
                {
                    socket.Client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    if (reader.Join(10000)) return;
                }
            }
            catch { }
            try { conn.Disconnect(); } catch { }
        }

        /// <summary>Maps DOMAIN\sam, sam@upn or plain sam to the account's DN, as AD's bind does.</summary>
        static string? FindBindDn(LdapConnection conn, string user)
        {
            string sam = user, upn = user;
            int bs = user.IndexOf('\\');
            if (bs >= 0) sam = upn = user.Substring(bs + 1);
            int at = sam.IndexOf('@');
            if (at > 0) sam = sam.Substring(0, at);
            var baseDn = DefaultNamingContext(conn);
            var filter = "(|(sAMAccountName=" + EscapeFilter(sam) + ")(userPrincipalName=" + EscapeFilter(upn) + "))";
            var res = conn.Search(baseDn, LdapConnection.SCOPE_SUB, filter, new[] { "1.1" }, false);
            while (res.hasMore())
            {
                try { return res.next().DN; } catch (LdapReferralException) { }
            }
            return null;
        }

        public static string DefaultNamingContext(LdapConnection conn)
        {
            var e = conn.Read("", new[] { "defaultNamingContext" });
            return e.getAttribute("defaultNamingContext")?.StringValue ?? "";
        }

        public static string EscapeFilter(string s)
        {
            var sb = new StringBuilder();
            foreach (var ch in s)
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            return sb.ToString();
        }

        public static T Run<T>(string? host, AdCredential? cred, Func<LdapConnection, T> op, bool gc = false)
        {
            var conn = Connect(host, cred, gc);
            try { return op(conn); }
            catch (LdapException ex) { throw ToCom(ex); }
            finally { Close(conn); }
        }

        public static Exception ToCom(LdapException ex)
        {
            int hr = ex.ResultCode switch
            {
                LdapException.NO_SUCH_OBJECT => unchecked((int)0x80072030),
                LdapException.INVALID_CREDENTIALS => unchecked((int)0x8007052E),
                LdapException.INSUFFICIENT_ACCESS_RIGHTS => unchecked((int)0x80070005),
                LdapException.ENTRY_ALREADY_EXISTS => unchecked((int)0x80071392),
                LdapException.ATTRIBUTE_OR_VALUE_EXISTS => unchecked((int)0x8007200D),
                LdapException.NO_SUCH_ATTRIBUTE => unchecked((int)0x8007200A),
                LdapException.CONSTRAINT_VIOLATION => unchecked((int)0x8007202F),
                LdapException.UNWILLING_TO_PERFORM => unchecked((int)0x80072035),
                LdapException.OBJECT_CLASS_VIOLATION => unchecked((int)0x80072014),
                LdapException.INVALID_DN_SYNTAX => unchecked((int)0x80072032),
                LdapException.NOT_ALLOWED_ON_NONLEAF => unchecked((int)0x80072031),
                LdapException.UNDEFINED_ATTRIBUTE_TYPE => unchecked((int)0x8007200C),
                LdapException.CONNECT_ERROR or LdapException.SERVER_DOWN => unchecked((int)0x8007203A),
                _ => unchecked((int)0x80004005)
            };
            var msg = ex.ResultCode switch
            {
                LdapException.NO_SUCH_OBJECT => "There is no such object on the server.",
                LdapException.INVALID_CREDENTIALS => "The user name or password is incorrect.",
                LdapException.INSUFFICIENT_ACCESS_RIGHTS => "Access is denied.",
                LdapException.ENTRY_ALREADY_EXISTS => "The object already exists.",
                LdapException.ATTRIBUTE_OR_VALUE_EXISTS => "The specified directory service attribute or value already exists.",
                LdapException.NO_SUCH_ATTRIBUTE => "The specified directory service attribute or value does not exist.",
                LdapException.CONNECT_ERROR or LdapException.SERVER_DOWN => "The server is not operational.",
                _ => ex.Message
            };
            return new System.DirectoryServices.DirectoryServicesCOMException(msg, hr, ex.LdapErrorMessage ?? "", ex.ResultCode);
        }

        // ── attribute typing (AD syntaxes) ──────────────────────────────────────

        static readonly HashSet<string> IntAttrs = new(StringComparer.OrdinalIgnoreCase)
        {
            "flags", "revision", "userAccountControl", "groupType", "sAMAccountType", "primaryGroupID",
            "msPKI-Enrollment-Flag", "msPKI-Private-Key-Flag", "msPKI-Certificate-Name-Flag",
            "msPKI-Template-Schema-Version", "msPKI-Template-Minor-Revision", "msPKI-Minimal-Key-Size",
            "msPKI-RA-Signature", "pKIMaxIssuingDepth", "msDS-ManagedPasswordInterval", "badPwdCount",
            "versionNumber", "adminCount", "systemFlags", "instanceType", "msDS-SupportedEncryptionTypes",
            "gPOptions", "msPKI-OID-Attribute", "domainFunctionality", "forestFunctionality",
            "domainControllerFunctionality", "logonCount"
        };
        static readonly HashSet<string> LongAttrs = new(StringComparer.OrdinalIgnoreCase)
        {
            "pwdLastSet", "accountExpires", "lastLogonTimestamp", "lockoutTime", "lastLogon", "badPasswordTime",
            "uSNChanged", "uSNCreated", "maxPwdAge", "minPwdAge", "lockoutDuration"
        };
        static readonly HashSet<string> BinaryAttrs = new(StringComparer.OrdinalIgnoreCase)
        {
            "objectSid", "objectGUID", "nTSecurityDescriptor", "cACertificate", "certificateRevocationList",
            "deltaRevocationList", "authorityRevocationList", "crossCertificatePair", "userCertificate",
            "pKIExpirationPeriod", "pKIOverlapPeriod", "pKIKeyUsage", "msDS-GroupMSAMembership", "userPassword",
            "sIDHistory", "tokenGroups", "thumbnailPhoto"
        };
        static readonly HashSet<string> BoolAttrs = new(StringComparer.OrdinalIgnoreCase)
        {
            "isGlobalCatalogReady", "isCriticalSystemObject", "showInAdvancedViewOnly"
        };
        static readonly HashSet<string> DnAttrs = new(StringComparer.OrdinalIgnoreCase)
        {
            "member", "memberOf", "managedBy", "msDS-OIDToGroupLink", "objectCategory", "defaultNamingContext",
            "configurationNamingContext", "schemaNamingContext", "rootDomainNamingContext", "nCName",
            "distinguishedName", "serverName", "dsServiceName", "namingContexts"
        };

        // AD attributes that slapd keeps under its own operational names.
        static readonly Dictionary<string, string> Synth = new(StringComparer.OrdinalIgnoreCase)
        {
            ["whenCreated"] = "createTimestamp",
            ["whenChanged"] = "modifyTimestamp",
            ["objectGUID"] = "entryUUID",
        };

        public static bool IsBinary(string name) => BinaryAttrs.Contains(name);

        /// <summary>The LDAP attribute list for what the caller asked (AD names), or all.</summary>
        public static string[] RequestAttrs(IEnumerable<string>? wanted)
        {
            var list = wanted?.Where(w => !string.IsNullOrEmpty(w)).ToList() ?? new List<string>();
            if (list.Count == 0)
                return new[] { "*", "createTimestamp", "modifyTimestamp", "entryUUID", "memberOf" };
            var req = new List<string>();
            foreach (var w in list)
            {
                if (w.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)
                    || w.Equals("ADsPath", StringComparison.OrdinalIgnoreCase)) continue;
                req.Add(Synth.TryGetValue(w, out var s) ? s : w);
                if (w.Equals("name", StringComparison.OrdinalIgnoreCase)) req.Add("cn");
            }
            if (req.Count == 0) req.Add("1.1");
            return req.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static AdEntryData Convert(LdapEntry e, IEnumerable<string>? wanted)
        {
            var d = new AdEntryData { Dn = PrettyDn(e.DN) };
            var wantedSet = wanted?.Where(w => !string.IsNullOrEmpty(w)).ToList();
            bool all = wantedSet is null || wantedSet.Count == 0;
            bool Want(string n) => all || wantedSet!.Any(w => w.Equals(n, StringComparison.OrdinalIgnoreCase));
            foreach (LdapAttribute a in e.getAttributeSet())
            {
                var name = a.Name;
                var adName = Synth.FirstOrDefault(kv => kv.Value.Equals(name, StringComparison.OrdinalIgnoreCase)).Key ?? name;
                if (!Want(adName)) continue;
                var vals = new List<object>();
                foreach (var sv in a.ByteValueArray)
                {
                    // Novell hands out sbyte[]; a real byte[] copy (not a reinterpreting cast) is what
                    // callers and the framework's own parsers (Array.Copy into byte[]) need.
                    var bytes = new byte[sv.Length];
                    Buffer.BlockCopy(sv, 0, bytes, 0, sv.Length);
                    vals.Add(ToValue(adName, bytes));
                }
                d.Attrs[adName] = vals;
            }
            if (Want("distinguishedName")) d.Attrs["distinguishedName"] = new List<object> { d.Dn };
            if (Want("name") && !d.Attrs.ContainsKey("name") && d.Dn.Length > 0)
                d.Attrs["name"] = new List<object> { RdnValue(d.Dn) };
            if (!all && !wantedSet!.Any(w => w.Equals("cn", StringComparison.OrdinalIgnoreCase))
                && wantedSet!.Any(w => w.Equals("name", StringComparison.OrdinalIgnoreCase)))
                d.Attrs.Remove("cn");
            return d;
        }

        public static object ToValue(string name, byte[] raw)
        {
            if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
                return Guid.TryParse(Encoding.UTF8.GetString(raw), out var g) ? g.ToByteArray() : raw;
            if (BinaryAttrs.Contains(name)) return raw;
            var s = Encoding.UTF8.GetString(raw);
            if (IntAttrs.Contains(name) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            if (LongAttrs.Contains(name) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            if (BoolAttrs.Contains(name)) return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            if (name.Equals("whenCreated", StringComparison.OrdinalIgnoreCase) || name.Equals("whenChanged", StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.TryParseExact(s.TrimEnd('Z').Split('.')[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                           DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                    return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }
            if (DnAttrs.Contains(name)) return PrettyDn(s);
            return s;
        }

        /// <summary>Value as LDAP bytes, the way ADSI writes each .NET type.</summary>
        public static byte[] ToBytes(string name, object v) => v switch
        {
            byte[] b => b,
            bool bo => Encoding.UTF8.GetBytes(bo ? "TRUE" : "FALSE"),
            int i => Encoding.UTF8.GetBytes(i.ToString(CultureInfo.InvariantCulture)),
            long l => Encoding.UTF8.GetBytes(l.ToString(CultureInfo.InvariantCulture)),
            uint u => Encoding.UTF8.GetBytes(unchecked((int)u).ToString(CultureInfo.InvariantCulture)),
            DateTime dt => Encoding.UTF8.GetBytes(dt.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".0Z"),
            Guid g => g.ToByteArray(),
            System.Security.Principal.SecurityIdentifier sid => SidBytes(sid),
            _ => Encoding.UTF8.GetBytes(System.Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")
        };

        static byte[] SidBytes(System.Security.Principal.SecurityIdentifier sid)
        {
            var b = new byte[sid.BinaryLength];
            sid.GetBinaryForm(b, 0);
            return b;
        }

        public static LdapAttribute ToAttribute(string name, IEnumerable values)
        {
            var a = new LdapAttribute(name);
            foreach (var v in values)
                if (v is not null)
                {
                    var b = ToBytes(name, v);
                    var sb = new sbyte[b.Length];
                    Buffer.BlockCopy(b, 0, sb, 0, b.Length);
                    a.addValue(sb);
                }
            return a;
        }

        // ── DNs ─────────────────────────────────────────────────────────────────

        /// <summary>Splits a DN into its RDNs, keeping escaped commas.</summary>
        public static List<string> SplitDn(string dn)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                if (c == '\\' && i + 1 < dn.Length) { sb.Append(c).Append(dn[++i]); continue; }
                if (c == ',') { parts.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(c);
            }
            if (sb.Length > 0 || parts.Count > 0) parts.Add(sb.ToString().Trim());
            return parts;
        }

        /// <summary>AD writes attribute types in DNs upper case (CN=, OU=, DC=); slapd writes its schema's case.</summary>
        public static string PrettyDn(string dn)
        {
            if (string.IsNullOrEmpty(dn) || dn.IndexOf('=') < 0) return dn;
            return string.Join(",", SplitDn(dn).Select(r =>
            {
                int eq = r.IndexOf('=');
                return eq > 0 ? r.Substring(0, eq).ToUpperInvariant() + r.Substring(eq) : r;
            }));
        }

        public static string RdnValue(string dn)
        {
            var first = SplitDn(dn).FirstOrDefault() ?? "";
            int eq = first.IndexOf('=');
            return eq >= 0 ? first.Substring(eq + 1).Replace("\\,", ",") : first;
        }

        public static string ParentDn(string dn)
        {
            var parts = SplitDn(dn);
            return parts.Count <= 1 ? "" : string.Join(",", parts.Skip(1));
        }

        // ── AD-only filter rules ────────────────────────────────────────────────

        const string InChain = ":1.2.840.113556.1.4.1941:=";

        /// <summary>
        /// Rewrites AD's LDAP_MATCHING_RULE_IN_CHAIN (memberOf / member) into plain equality terms over the
        /// nested groups, which the stand-in reads from the directory; the bit-and/bit-or rules
        /// (1.2.840.113556.1.4.803 / .804) slapd serves itself.
        /// </summary>
        public static string RewriteFilter(LdapConnection conn, string filter)
        {
            // AD reads a class name (no DN) in an objectCategory filter as that class's default category.
            filter = System.Text.RegularExpressions.Regex.Replace(filter, @"\(objectCategory=([^=()]+)\)", "(objectClass=$1)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int idx;
            while ((idx = filter.IndexOf(InChain, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int open = filter.LastIndexOf('(', idx);
                int close = FindClose(filter, idx);
                var attr = filter.Substring(open + 1, idx - open - 1).Trim();
                var value = Unescape(filter.Substring(idx + InChain.Length, close - idx - InChain.Length));
                var dns = attr.Equals("memberOf", StringComparison.OrdinalIgnoreCase)
                    ? Closure(conn, value, "member", onlyGroups: true)
                    : Closure(conn, value, "memberOf", onlyGroups: false);
                var sb = new StringBuilder("(|");
                foreach (var dn in dns) sb.Append('(').Append(attr).Append('=').Append(EscapeFilter(dn)).Append(')');
                if (dns.Count == 0) sb.Append("(objectClass=lordalinNoSuchClass)");
                sb.Append(')');
                filter = filter.Substring(0, open) + sb + filter.Substring(close + 1);
            }
            return filter;
        }

        static int FindClose(string f, int from)
        {
            for (int i = from; i < f.Length; i++)
            {
                if (f[i] == '\\') { i += 2; continue; }
                if (f[i] == ')') return i;
            }
            return f.Length - 1;
        }

        static string Unescape(string v)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '\\' && i + 2 < v.Length
                    && int.TryParse(v.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h))
                { sb.Append((char)h); i += 2; }
                else sb.Append(v[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// For memberOf: the group and every group nested in it (walking member). For member: the entry's
        /// groups and every group they are nested in (walking memberOf).
        /// </summary>
        static List<string> Closure(LdapConnection conn, string start, string walk, bool onlyGroups)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            var queue = new Queue<string>();
            if (onlyGroups) { seen.Add(start); result.Add(start); }
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var dn = queue.Dequeue();
                LdapEntry e;
                try { e = conn.Read(dn, new[] { walk, "objectClass" }); }
                catch (LdapException) { continue; }
                var a = e?.getAttribute(walk);
                if (a is null) continue;
                foreach (var v in a.StringValueArray)
                {
                    if (!seen.Add(v)) continue;
                    if (onlyGroups)
                    {
                        LdapEntry? m = null;
                        try { m = conn.Read(v, new[] { "objectClass" }); } catch (LdapException) { }
                        var oc = m?.getAttribute("objectClass")?.StringValueArray ?? Array.Empty<string>();
                        if (!oc.Any(o => o.Equals("group", StringComparison.OrdinalIgnoreCase))) continue;
                    }
                    result.Add(v);
                    queue.Enqueue(v);
                }
            }
            return result;
        }

        // ── searches and reads ───────────────────────────────────────────────────

        public static List<AdEntryData> Search(LdapConnection conn, string baseDn, int scope, string filter,
                                               IEnumerable<string>? wanted, int sizeLimit, int timeLimitSeconds)
        {
            var cons = new LdapSearchConstraints(conn.SearchConstraints)
            {
                MaxResults = sizeLimit,
                ServerTimeLimit = timeLimitSeconds,
                ReferralFollowing = false,
            };
            if (string.IsNullOrWhiteSpace(filter)) filter = "(objectClass=*)";
            filter = filter.Trim();
            if (!filter.StartsWith("(")) filter = "(" + filter + ")";
            filter = RewriteFilter(conn, filter);
            var wantedList = wanted?.ToList();
            var res = conn.Search(baseDn, scope, filter, RequestAttrs(wantedList), false, cons);
            var list = new List<AdEntryData>();
            while (res.hasMore())
            {
                LdapEntry e;
                try { e = res.next(); }
                catch (LdapReferralException) { continue; }
                catch (LdapException ex) when (ex.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED) { break; }
                list.Add(Convert(e, wantedList));
            }
            return list;
        }

        public static AdEntryData ReadRootDse(LdapConnection conn)
        {
            var e = conn.Read("", new[] { "*", "+" });
            var d = Convert(e, null);
            d.Dn = "";
            return d;
        }

        public static AdEntryData Read(LdapConnection conn, string dn, IEnumerable<string>? wanted)
        {
            var list = wanted?.ToList();
            var e = conn.Read(dn, RequestAttrs(list));
            if (e is null) throw new LdapException("No Such Object", LdapException.NO_SUCH_OBJECT, dn);
            return Convert(e, list);
        }

        // ── SIDs and account names (for security descriptors) ───────────────────

        static readonly Dictionary<string, string> WellKnown = new(StringComparer.OrdinalIgnoreCase)
        {
            ["S-1-1-0"] = "Everyone",
            ["S-1-3-0"] = "CREATOR OWNER",
            ["S-1-5-7"] = "NT AUTHORITY\\ANONYMOUS LOGON",
            ["S-1-5-9"] = "NT AUTHORITY\\ENTERPRISE DOMAIN CONTROLLERS",
            ["S-1-5-10"] = "NT AUTHORITY\\SELF",
            ["S-1-5-11"] = "NT AUTHORITY\\Authenticated Users",
            ["S-1-5-18"] = "NT AUTHORITY\\SYSTEM",
            ["S-1-5-32-544"] = "BUILTIN\\Administrators",
            ["S-1-5-32-545"] = "BUILTIN\\Users",
            ["S-1-5-32-554"] = "BUILTIN\\Pre-Windows 2000 Compatible Access",
        };

        public static string? SidToName(string sid)
        {
            if (WellKnown.TryGetValue(sid, out var n)) return n;
            try
            {
                var s = new System.Security.Principal.SecurityIdentifier(sid);
                var filter = "(objectSid=" + string.Concat(SidBytes(s).Select(b => "\\" + b.ToString("x2"))) + ")";
                return Run(null, null, c =>
                {
                    var found = Search(c, DefaultNamingContext(c), LdapConnection.SCOPE_SUB, filter, new[] { "sAMAccountName" }, 1, 10);
                    var sam = found.FirstOrDefault()?.Attrs.TryGetValue("sAMAccountName", out var v) == true ? v[0] as string : null;
                    return sam is null ? null : "LORDALIN\\" + sam;
                });
            }
            catch { return null; }
        }

        public static string? NameToSid(string account)
        {
            var hit = WellKnown.FirstOrDefault(kv => kv.Value.Equals(account, StringComparison.OrdinalIgnoreCase)
                                                   || kv.Value.Split('\\').Last().Equals(account, StringComparison.OrdinalIgnoreCase));
            if (hit.Key is not null) return hit.Key;
            var sam = account.Contains('\\') ? account.Substring(account.IndexOf('\\') + 1) : account;
            try
            {
                return Run(null, null, c =>
                {
                    var found = Search(c, DefaultNamingContext(c), LdapConnection.SCOPE_SUB,
                                       "(sAMAccountName=" + EscapeFilter(sam) + ")", new[] { "objectSid" }, 1, 10);
                    var raw = found.FirstOrDefault()?.Attrs.TryGetValue("objectSid", out var v) == true ? v[0] as byte[] : null;
                    return raw is null ? null : new System.Security.Principal.SecurityIdentifier(raw, 0).Value;
                });
            }
            catch { return null; }
        }
    }
}
