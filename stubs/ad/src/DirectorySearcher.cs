// Stand-in for System.DirectoryServices.DirectorySearcher, SearchResult, SearchResultCollection,
// ResultPropertyCollection and ResultPropertyValueCollection off Windows: only the members the console and
// the sync service call. Searches run over LDAP (Lordalin.Stubs.DirectoryServices.AdStandIn); property names
// match case-insensitively and values come back with their AD types, as ADSI gives them.
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using Lordalin.Stubs.DirectoryServices;

namespace System.DirectoryServices
{
    public class DirectorySearcher : Component
    {
        public DirectorySearcher() : this(null, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry? searchRoot) : this(searchRoot, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(string? filter) : this(null, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry? searchRoot, string? filter) : this(searchRoot, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(string? filter, string[]? propertiesToLoad) : this(null, filter, propertiesToLoad, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry? searchRoot, string? filter, string[]? propertiesToLoad)
            : this(searchRoot, filter, propertiesToLoad, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry? searchRoot, string? filter, string[]? propertiesToLoad, SearchScope scope)
        {
            SearchRoot = searchRoot;
            Filter = filter ?? "(objectClass=*)";
            if (propertiesToLoad is not null) PropertiesToLoad.AddRange(propertiesToLoad);
            SearchScope = scope;
        }

        public DirectoryEntry? SearchRoot { get; set; }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }
        public TimeSpan ServerTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        public ReferralChasingOption ReferralChasing { get; set; } = ReferralChasingOption.External;
        public SecurityMasks SecurityMasks { get; set; }

        public SearchResult? FindOne()
        {
            var all = Run(1);
            return all.Count > 0 ? all[0] : null;
        }

        public SearchResultCollection FindAll() => new SearchResultCollection(Run(SizeLimit));

        private List<SearchResult> Run(int sizeLimit)
        {
            var root = SearchRoot ?? new DirectoryEntry("");
            var wanted = PropertiesToLoad.Cast<string>().ToList();
            var filter = Filter;
            var scope = (int)SearchScope;
            int time = ServerTimeLimit.TotalSeconds > 0 ? (int)Math.Ceiling(ServerTimeLimit.TotalSeconds) : 0;
            var found = root.Run(c =>
            {
                var baseDn = root.Dn;
                return AdStandIn.Search(c, baseDn, scope, filter, wanted, sizeLimit, time);
            });
            return found.Select(d => new SearchResult(root, d)).ToList();
        }
    }

    public class SearchResultCollection : MarshalByRefObject, ICollection, IDisposable
    {
        private readonly List<SearchResult> _results;
        internal SearchResultCollection(List<SearchResult> results) { _results = results; }
        public SearchResult this[int index] => _results[index];
        public int Count => _results.Count;
        public bool Contains(SearchResult result) => _results.Contains(result);
        public int IndexOf(SearchResult result) => _results.IndexOf(result);
        public void CopyTo(SearchResult[] results, int index) => _results.CopyTo(results, index);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)_results).CopyTo(array, index);
        object ICollection.SyncRoot => this;
        bool ICollection.IsSynchronized => false;
        public IEnumerator GetEnumerator() => _results.GetEnumerator();
        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _root;
        internal SearchResult(DirectoryEntry root, AdEntryData data)
        {
            _root = root;
            Path = AdPath.Parse(root.Path).Format(data.Dn);
            Properties = new ResultPropertyCollection(data, Path);
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry()
            => new DirectoryEntry(Path, _root.Username, _root.Password, _root.AuthenticationType);
    }

    public class ResultPropertyCollection : DictionaryBase
    {
        internal ResultPropertyCollection(AdEntryData data, string path)
        {
            foreach (var kv in data.Attrs)
                Dictionary[kv.Key.ToLowerInvariant()] = new ResultPropertyValueCollection(kv.Value);
            Dictionary["adspath"] = new ResultPropertyValueCollection(new List<object> { path });
        }

        /// <summary>An absent property gives an empty collection (so [0] on it throws), as in the framework.</summary>
        public ResultPropertyValueCollection this[string name]
            => Dictionary[name.ToLowerInvariant()] as ResultPropertyValueCollection ?? new ResultPropertyValueCollection(new List<object>());

        public bool Contains(string propertyName) => Dictionary.Contains(propertyName.ToLowerInvariant());
        public ICollection Values => Dictionary.Values;
        public void CopyTo(ResultPropertyValueCollection[] array, int index) => Dictionary.Values.CopyTo(array, index);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values) { InnerList.AddRange(values); }
        public object this[int index] => InnerList[index]!;
        public bool Contains(object value) => InnerList.Contains(value);
        public int IndexOf(object value) => InnerList.IndexOf(value);
        public void CopyTo(object[] values, int index) => InnerList.CopyTo(values, index);
    }
}
