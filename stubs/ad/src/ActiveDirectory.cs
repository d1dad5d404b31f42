// Stand-in for System.DirectoryServices.ActiveDirectory (Domain, DomainController, DirectoryContext) off
// Windows: only the members the console calls. The "current domain" is the stand-in's (lordalin.test, read
// from the rootDSE of LORDALIN_LDAP_SERVER); its domain controllers are the computer objects that carry
// SERVER_TRUST_ACCOUNT, as the DC locator finds them.
using System.Collections;
using Lordalin.Stubs.DirectoryServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2, ConfigurationSet = 3, ApplicationPartition = 4 }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType) : this(contextType, null, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string? name) : this(contextType, name, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string? username, string? password)
            : this(contextType, null, username, password) { }
        public DirectoryContext(DirectoryContextType contextType, string? name, string? username, string? password)
        {
            ContextType = contextType; Name = name; UserName = username; Password = password;
        }
        public DirectoryContextType ContextType { get; }
        public string? Name { get; }
        public string? UserName { get; }
        internal string? Password { get; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class Domain : IDisposable
    {
        private readonly string? _host;
        private readonly AdCredential _cred;
        private readonly string _dn;

        private Domain(string? host, AdCredential cred)
        {
            _host = host;
            _cred = cred;
            try { _dn = AdStandIn.Run(host, cred, AdStandIn.DefaultNamingContext); }
            catch (Exception ex)
            {
                throw new ActiveDirectoryObjectNotFoundException("Current security context is not associated with an Active Directory domain or forest. " + ex.Message);
            }
            if (string.IsNullOrEmpty(_dn))
                throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
            Name = string.Join(".", AdStandIn.SplitDn(_dn).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));
        }

        public static Domain GetCurrentDomain() => new Domain(null, new AdCredential(null, null));

        public static Domain GetDomain(DirectoryContext context)
            => new Domain(context.Name, new AdCredential(context.UserName, context.Password));

        public string Name { get; }

        public DomainControllerCollection DomainControllers
        {
            get
            {
                var found = AdStandIn.Run(_host, _cred, c => AdStandIn.Search(c, _dn, LdapConnection.SCOPE_SUB,
                    "(&(objectClass=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))", new[] { "dNSHostName" }, 0, 0));
                return new DomainControllerCollection(found
                    .Select(f => f.Attrs.TryGetValue("dNSHostName", out var v) && v.Count > 0 ? v[0]?.ToString() : null)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => new DomainController(n!)).ToList());
            }
        }

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry("LDAP://" + (_host is null ? "" : _host + "/") + _dn, _cred.User, _cred.Password);

        public override string ToString() => Name;
        public void Dispose() { }
    }

    public class DomainController : IDisposable
    {
        internal DomainController(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
        public void Dispose() { }
    }

    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        internal DomainControllerCollection(List<DomainController> list) { InnerList.AddRange(list); }
        public DomainController this[int index] => (DomainController)InnerList[index]!;
        public bool Contains(DomainController dc) => InnerList.Contains(dc);
    }
}
