// Stand-in for System.DirectoryServices.Protocols (LdapConnection, LdapDirectoryIdentifier,
// LdapSessionOptions) off Windows: only the members the console calls (the LDAPS probe: a bind over SSL).
// Stand-in host names go to LORDALIN_LDAP_SERVER; the connection is made by Novell.Directory.Ldap.
using Lordalin.Stubs.DirectoryServices;

namespace System.DirectoryServices.Protocols
{
    public enum ReferralChasingOptions { None = 0, Subordinate = 32, External = 64, All = 96 }

    public class LdapException : Exception
    {
        public LdapException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server) : this(server, 389) { }
        public LdapDirectoryIdentifier(string server, int portNumber) { Servers = new[] { server }; PortNumber = portNumber; }
        public string[] Servers { get; }
        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }
        public ReferralChasingOptions ReferralChasing { get; set; } = ReferralChasingOptions.All;
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _id;
        private Novell.Directory.Ldap.LdapConnection? _conn;

        public LdapConnection(LdapDirectoryIdentifier identifier) { _id = identifier; }
        public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server)) { }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();
        public void Bind()
        {
            var server = _id.Servers.FirstOrDefault() ?? "";
            var (host, port) = AdStandIn.IsStandInHost(server) ? AdStandIn.StandInServer() : (server, _id.PortNumber);
            var conn = new Novell.Directory.Ldap.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
            var task = Task.Run(() =>
            {
                conn.Connect(host, port);
            });
            try
            {
                if (!task.Wait(Timeout))
                {
                    AdStandIn.Close(conn);
                    throw new LdapException(85, "The operation has timed out.");
                }
            }
            catch (AggregateException ex)
            {
                AdStandIn.Close(conn);
                var inner = ex.InnerException ?? ex;
                int code = inner is Novell.Directory.Ldap.LdapException le ? le.ResultCode : 81;
                throw new LdapException(code, code == 81 ? "The LDAP server is unavailable." : inner.Message);
            }
            _conn = conn;
        }

        public void Dispose()
        {
            if (_conn != null) AdStandIn.Close(_conn);
            _conn = null;
        }
    }
}
