// Stand-in for System.DirectoryServices (DirectoryEntry, DirectoryEntries, PropertyCollection,
// PropertyValueCollection and their enums) off Windows: only the members the console and the sync service
// call, served over LDAP by Lordalin.Stubs.DirectoryServices.AdStandIn against the stand-in directory.
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Lordalin.Stubs.DirectoryServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16,
        FastBind = 32, Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512
    }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    [Flags]
    public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

    public enum ReferralChasingOption { None = 0, Subordinate = 32, External = 64, All = 96 }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException() { }
        public DirectoryServicesCOMException(string message) : base(message) { }
        internal DirectoryServicesCOMException(string message, int hr, string extendedMessage, int extendedError)
            : base(message, hr)
        {
            ExtendedErrorMessage = extendedMessage;
            ExtendedError = extendedError;
        }
        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; } = "";
    }

    public class DirectoryEntryConfiguration
    {
        public SecurityMasks SecurityMasks { get; set; } = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl;
        public ReferralChasingOption Referral { get; set; } = ReferralChasingOption.External;
        public int PageSize { get; set; }
    }

    public class DirectoryEntry : Component
    {
        private AdPath _path;
        private string _pathText;
        private AdEntryData? _data;
        private PropertyCollection? _props;
        private ActiveDirectorySecurity? _security;
        internal bool IsNew;
        internal string? NewClass;

        public DirectoryEntry() : this("") { }
        public DirectoryEntry(string? path) : this(path, null, null, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string? path, string? username, string? password)
            : this(path, username, password, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string? path, string? username, string? password, AuthenticationTypes authenticationType)
        {
            _pathText = path ?? "";
            _path = AdPath.Parse(_pathText);
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }
        /// <summary>Wraps a member object returned by Invoke("Members") (here a DirectoryEntry or an ADsPath).</summary>
        public DirectoryEntry(object adsObject)
            : this(adsObject is DirectoryEntry d ? d.Path : adsObject?.ToString(),
                   (adsObject as DirectoryEntry)?.Username, (adsObject as DirectoryEntry)?.Password) { }

        public string? Username { get; set; }
        public string? Password { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; }
        public DirectoryEntryConfiguration Options { get; } = new DirectoryEntryConfiguration();

        public string Path
        {
            get => _pathText;
            set { _pathText = value ?? ""; _path = AdPath.Parse(_pathText); _data = null; _props = null; _security = null; }
        }

        internal AdCredential Cred => new AdCredential(Username, Password);
        internal string? Host => _path.Host;
        internal bool IsGc => _path.Provider == "GC";

        internal T Run<T>(Func<LdapConnection, T> op)
        {
            if (_path.Provider == "WINNT")
                throw new COMException("The network path was not found.", unchecked((int)0x80070035));
            return AdStandIn.Run(_path.Host, Cred, op, IsGc);
        }

        /// <summary>The entry's DN; serverless and host-only paths mean the default naming context.</summary>
        internal string Dn
        {
            get
            {
                if (_data is not null && !_path.IsRootDse) return _data.Dn;
                if (_path.IsRootDse) return "";
                if (_path.Dn.Length > 0) return _path.Dn;
                return Run(AdStandIn.DefaultNamingContext);
            }
        }

        internal AdEntryData Data
        {
            get
            {
                if (_data is null)
                {
                    if (IsNew) _data = new AdEntryData { Dn = _path.Dn };
                    else Load(null);
                }
                return _data!;
            }
        }

        private void Load(string[]? names)
        {
            var fresh = Run(c =>
            {
                if (_path.IsRootDse) return AdStandIn.ReadRootDse(c);
                var dn = _path.Dn.Length > 0 ? _path.Dn : AdStandIn.DefaultNamingContext(c);
                return AdStandIn.Read(c, dn, names);
            });
            if (_data is null || names is null) { _data = fresh; _props?.ForgetAll(); }
            else foreach (var kv in fresh.Attrs) { _data.Attrs[kv.Key] = kv.Value; _props?.Forget(kv.Key); }
        }

        public PropertyCollection Properties => _props ??= new PropertyCollection(this);

        public string Name
        {
            get
            {
                if (_path.IsRootDse) return "";
                var dn = IsNew ? _path.Dn : Data.Dn;
                return AdStandIn.SplitDn(dn).FirstOrDefault() ?? "";
            }
        }

        public DirectoryEntries Children => new DirectoryEntries(this);

        internal DirectoryEntry Sibling(string dn) => new DirectoryEntry(_path.Format(dn), Username, Password, AuthenticationType);

        public ActiveDirectorySecurity ObjectSecurity
        {
            get
            {
                if (_security is null)
                {
                    byte[]? raw = null;
                    if (!IsNew)
                    {
                        var d = Run(c => AdStandIn.Read(c, Dn, new[] { "nTSecurityDescriptor" }));
                        raw = d.Attrs.TryGetValue("nTSecurityDescriptor", out var v) && v.Count > 0 ? v[0] as byte[] : null;
                    }
                    _security = new ActiveDirectorySecurity(raw, Options.SecurityMasks);
                }
                return _security;
            }
            set { _security = value; value.Modified = true; }
        }

        public void RefreshCache() { if (!IsNew) { _data = null; Load(null); } }

        public void RefreshCache(string[] propertyNames)
        {
            if (IsNew) return;
            if (_data is null) Load(null);
            Load(propertyNames);
        }

        public void CommitChanges()
        {
            if (IsNew)
            {
                var attrs = new LdapAttributeSet();
                attrs.Add(new LdapAttribute("objectClass", new[] { "top", NewClass ?? "container" }));
                var rdn = AdStandIn.SplitDn(_path.Dn)[0];
                var rdnType = rdn.Substring(0, rdn.IndexOf('='));
                var rdnValue = AdStandIn.RdnValue(_path.Dn);
                bool hasRdn = false;
                foreach (var pv in _props?.Changed ?? Enumerable.Empty<PropertyValueCollection>())
                {
                    if (pv.Count == 0) continue;
                    if (pv.PropertyName.Equals(rdnType, StringComparison.OrdinalIgnoreCase)) hasRdn = true;
                    if (pv.PropertyName.Equals("objectClass", StringComparison.OrdinalIgnoreCase)) continue;
                    attrs.Add(AdStandIn.ToAttribute(pv.PropertyName, pv.Values));
                }
                if (!hasRdn) attrs.Add(new LdapAttribute(rdnType, rdnValue));
                if (_props?.Changed.Any(p => p.PropertyName.Equals("name", StringComparison.OrdinalIgnoreCase)) != true)
                    attrs.Add(new LdapAttribute("name", rdnValue));
                if (_security?.Modified == true)
                    attrs.Add(AdStandIn.ToAttribute("nTSecurityDescriptor", new object[] { _security.GetSecurityDescriptorBinaryForm() }));
                Run(c => { c.Add(new LdapEntry(_path.Dn, attrs)); return 0; });
                IsNew = false;
            }
            else
            {
                var mods = new List<LdapModification>();
                foreach (var pv in _props?.Changed ?? Enumerable.Empty<PropertyValueCollection>())
                    mods.AddRange(pv.Modifications());
                if (_security?.Modified == true)
                    mods.Add(new LdapModification(LdapModification.REPLACE,
                        AdStandIn.ToAttribute("nTSecurityDescriptor", new object[] { _security.GetSecurityDescriptorBinaryForm() })));
                if (mods.Count > 0)
                {
                    var dn = Dn;
                    Run(c => { c.Modify(dn, mods.ToArray()); return 0; });
                }
            }
            if (_security is not null) _security.Modified = false;
            _data = null;
            _props = null;
        }

        public object? Invoke(string methodName, params object?[]? args)
        {
            if (_path.Provider == "WINNT")
                throw new COMException("The network path was not found.", unchecked((int)0x80070035));
            if (methodName.Equals("Members", StringComparison.OrdinalIgnoreCase))
                return Properties["member"].Cast<object>().Select(v => Sibling(v?.ToString() ?? "")).ToList();
            throw new COMException("Unknown name. (" + methodName + ")", unchecked((int)0x80020006));
        }

        public void DeleteTree()
        {
            var dn = Dn;
            Run(c =>
            {
                var all = AdStandIn.Search(c, dn, LdapConnection.SCOPE_SUB, "(objectClass=*)", new[] { "1.1" }, 0, 0)
                    .Select(e => e.Dn).OrderByDescending(d => AdStandIn.SplitDn(d).Count).ToList();
                foreach (var d in all) c.Delete(d);
                return 0;
            });
        }

        public void Close() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry _parent;
        internal DirectoryEntries(DirectoryEntry parent) { _parent = parent; }

        public SchemaNameCollection SchemaFilter { get; } = new SchemaNameCollection();

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            var e = _parent.Sibling(name + "," + _parent.Dn);
            e.IsNew = true;
            e.NewClass = schemaClassName;
            return e;
        }

        public DirectoryEntry Find(string name) => Find(name, null);

        public DirectoryEntry Find(string name, string? schemaClassName)
        {
            var e = _parent.Sibling(name + "," + _parent.Dn);
            _ = e.Data;
            if (!string.IsNullOrEmpty(schemaClassName) && !e.Properties["objectClass"].Contains(schemaClassName!))
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            return e;
        }

        public void Remove(DirectoryEntry entry)
        {
            var dn = entry.Dn;
            _parent.Run(c => { c.Delete(dn); return 0; });
        }

        public IEnumerator GetEnumerator()
        {
            var dn = _parent.Dn;
            var filter = SchemaFilter.Count == 0 ? "(objectClass=*)"
                : "(|" + string.Concat(SchemaFilter.Cast<string>().Select(s => "(objectClass=" + AdStandIn.EscapeFilter(s) + ")")) + ")";
            var found = _parent.Run(c => AdStandIn.Search(c, dn, LdapConnection.SCOPE_ONE, filter, new[] { "1.1" }, 0, 0));
            return found.Select(f => _parent.Sibling(f.Dn)).GetEnumerator();
        }
    }

    public class SchemaNameCollection : IList
    {
        private readonly ArrayList _list = new();
        public string this[int index] { get => (string)_list[index]!; set => _list[index] = value; }
        object? IList.this[int index] { get => _list[index]; set => _list[index] = value; }
        public int Add(string value) => _list.Add(value);
        int IList.Add(object? value) => _list.Add(value);
        public void AddRange(string[] value) => _list.AddRange(value);
        public void Clear() => _list.Clear();
        public bool Contains(string value) => _list.Contains(value);
        bool IList.Contains(object? value) => _list.Contains(value);
        public int IndexOf(string value) => _list.IndexOf(value);
        int IList.IndexOf(object? value) => _list.IndexOf(value);
        public void Insert(int index, string value) => _list.Insert(index, value);
        void IList.Insert(int index, object? value) => _list.Insert(index, value);
        public void Remove(string value) => _list.Remove(value);
        void IList.Remove(object? value) => _list.Remove(value);
        public void RemoveAt(int index) => _list.RemoveAt(index);
        public int Count => _list.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public object SyncRoot => _list.SyncRoot;
        public bool IsSynchronized => false;
        public void CopyTo(Array array, int index) => _list.CopyTo(array, index);
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public class PropertyCollection : IDictionary
    {
        private readonly DirectoryEntry _entry;
        private readonly Dictionary<string, PropertyValueCollection> _cols = new(StringComparer.OrdinalIgnoreCase);
        internal PropertyCollection(DirectoryEntry entry) { _entry = entry; }

        internal IEnumerable<PropertyValueCollection> Changed => _cols.Values.Where(c => c.IsChanged);
        internal void Forget(string name) => _cols.Remove(name);
        internal void ForgetAll() => _cols.Clear();

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!_cols.TryGetValue(propertyName, out var col))
                {
                    var data = _entry.Data;
                    data.Attrs.TryGetValue(propertyName, out var vals);
                    if (vals is null && !_entry.IsNew && IsOperational(propertyName))
                    {
                        _entry.RefreshCache(new[] { propertyName });
                        _entry.Data.Attrs.TryGetValue(propertyName, out vals);
                    }
                    col = new PropertyValueCollection(propertyName, vals);
                    _cols[propertyName] = col;
                }
                return col;
            }
        }

        static bool IsOperational(string n) =>
            n.Equals("memberOf", StringComparison.OrdinalIgnoreCase) || n.Equals("whenCreated", StringComparison.OrdinalIgnoreCase)
            || n.Equals("whenChanged", StringComparison.OrdinalIgnoreCase) || n.Equals("objectGUID", StringComparison.OrdinalIgnoreCase);

        public bool Contains(string propertyName) => this[propertyName].Count > 0;
        bool IDictionary.Contains(object key) => Contains(key.ToString()!);

        public int Count => _entry.Data.Attrs.Count;
        public ICollection PropertyNames => _entry.Data.Attrs.Keys.ToList();
        public ICollection Values => _entry.Data.Attrs.Keys.Select(k => this[k]).ToList();
        ICollection IDictionary.Keys => PropertyNames;
        object? IDictionary.this[object key] { get => this[key.ToString()!]; set => throw new NotSupportedException(); }
        void IDictionary.Add(object key, object? value) => throw new NotSupportedException();
        void IDictionary.Clear() => throw new NotSupportedException();
        void IDictionary.Remove(object key) => throw new NotSupportedException();
        bool IDictionary.IsFixedSize => false;
        bool IDictionary.IsReadOnly => true;
        object ICollection.SyncRoot => this;
        bool ICollection.IsSynchronized => false;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)Values).CopyTo(array, index);
        public IDictionaryEnumerator GetEnumerator()
            => _entry.Data.Attrs.Keys.ToDictionary(k => (object)k, k => (object?)this[k]).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyValueCollection : CollectionBase
    {
        private bool _replace;
        private readonly List<object> _added = new();
        private readonly List<object> _removed = new();
        private bool _loading;

        internal PropertyValueCollection(string name, List<object>? values)
        {
            PropertyName = name;
            _loading = true;
            if (values is not null) foreach (var v in values) InnerList.Add(v);
            _loading = false;
        }

        public string PropertyName { get; }
        internal bool IsChanged => _replace || _added.Count > 0 || _removed.Count > 0;
        internal IEnumerable<object> Values => InnerList.Cast<object>();

        internal IEnumerable<LdapModification> Modifications()
        {
            if (_replace)
            {
                yield return new LdapModification(LdapModification.REPLACE, AdStandIn.ToAttribute(PropertyName, InnerList));
                yield break;
            }
            if (_removed.Count > 0)
                yield return new LdapModification(LdapModification.DELETE, AdStandIn.ToAttribute(PropertyName, _removed));
            if (_added.Count > 0)
                yield return new LdapModification(LdapModification.ADD, AdStandIn.ToAttribute(PropertyName, _added));
        }

        public object? Value
        {
            get => Count switch { 0 => null, 1 => InnerList[0], _ => InnerList.Cast<object>().ToArray() };
            set
            {
                _loading = true;
                InnerList.Clear();
                if (value is object[] arr) foreach (var v in arr) InnerList.Add(v);
                else if (value is not null) InnerList.Add(value);
                _loading = false;
                _replace = true;
            }
        }

        public object? this[int index]
        {
            get => InnerList[index];
            set { InnerList[index] = value; _replace = true; }
        }

        public int Add(object? value) => List.Add(value);
        public void AddRange(object?[] value) { foreach (var v in value) List.Add(v); }
        public void AddRange(PropertyValueCollection value) { foreach (var v in value) List.Add(v); }
        public bool Contains(object? value) => InnerList.Cast<object>().Any(v => ValueEquals(v, value));
        public int IndexOf(object? value) => List.IndexOf(value);
        public void Insert(int index, object? value) => List.Insert(index, value);
        public void Remove(object? value)
        {
            int i = InnerList.Cast<object>().ToList().FindIndex(v => ValueEquals(v, value));
            if (i >= 0) List.RemoveAt(i);
            else if (!_replace && value is not null) _removed.Add(value); // not cached: ADSI still sends the delete
        }
        public void CopyTo(object?[] array, int index) => InnerList.CopyTo(array, index);

        static bool ValueEquals(object? a, object? b)
        {
            if (a is byte[] x && b is byte[] y) return x.SequenceEqual(y);
            if (a is string sa && b is string sb) return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
            return Equals(a, b);
        }

        protected override void OnInsertComplete(int index, object? value)
        {
            if (_loading || _replace) return;
            if (value is not null && !_removed.Remove(value)) _added.Add(value);
        }

        protected override void OnRemoveComplete(int index, object? value)
        {
            if (_loading || _replace) return;
            if (value is not null && !_added.Remove(value)) _removed.Add(value);
        }

        protected override void OnClearComplete()
        {
            if (_loading) return;
            _replace = true;
        }

        protected override void OnSetComplete(int index, object? oldValue, object? newValue)
        {
            if (_loading) return;
            _replace = true;
        }
    }
}
