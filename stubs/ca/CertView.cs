// Stand-in for the AD CS COM object CertificateAuthority.View (ICertView2 in certadm.dll) with its row
// and column enumerators (IEnumCERTVIEWROW, IEnumCERTVIEWCOLUMN), reading the request table of CaStore.
// Only the members the callers use, called late-bound through dynamic.
using System.Text;

namespace Lordalin.Stubs.Ca;

public class CertView
{
    // CVR_SEEK_* / CVR_SORT_*
    public const int CVR_SEEK_EQ = 1, CVR_SEEK_LT = 2, CVR_SEEK_LE = 4, CVR_SEEK_GE = 8, CVR_SEEK_GT = 16;
    public const int CVR_SORT_NONE = 0, CVR_SORT_ASCEND = 1, CVR_SORT_DESCEND = 2;
    // CV_COLUMN_* (SetResultColumnCount / SetRestriction special values)
    public const int CV_COLUMN_QUEUE_DEFAULT = -1, CV_COLUMN_LOG_DEFAULT = -2, CV_COLUMN_LOG_FAILED_DEFAULT = -3,
                     CV_COLUMN_LOG_REVOKED_DEFAULT = -7;

    private string? _caName;
    private int _table;
    private int _resultCount = -1;
    private readonly List<int> _resultColumns = new();
    private readonly List<(int Col, int Seek, int Sort, object? Value)> _restrictions = new();

    public void OpenConnection(string strConfig)
    {
        _caName = CaStore.ResolveName(strConfig);
    }

    public void SetTable(int table)
    {
        // CVRC_TABLE_REQCERT (0) is the only table the stand-in keeps.
        if (table != 0)
            throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. 0x80070057 -- table " + table);
        _table = table;
    }

    public int GetColumnCount(int fResultColumn) =>
        fResultColumn != 0 && _resultColumns.Count > 0 ? _resultColumns.Count : CaSchema.Columns.Length;

    public int GetColumnIndex(int fResultColumn, string strColumnName)
    {
        int i = CaSchema.IndexOf(strColumnName);
        if (i < 0)
            throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. 0x80070057 (WIN32: 87 ERROR_INVALID_PARAMETER) -- column " + strColumnName);
        if (fResultColumn != 0)
        {
            int r = _resultColumns.IndexOf(i);
            if (r < 0) throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. 0x80070057 -- column not in result set " + strColumnName);
            return r;
        }
        return i;
    }

    public void SetResultColumnCount(int cResultColumn)
    {
        _resultColumns.Clear();
        _resultCount = cResultColumn;
        if (cResultColumn < 0)
        {
            // Default column sets: every schema column.
            for (int i = 0; i < CaSchema.Columns.Length; i++) _resultColumns.Add(i);
        }
        // A new result-column set starts a new query.
        _restrictions.Clear();
    }

    public void SetResultColumn(int ColumnIndex)
    {
        if (ColumnIndex < 0 || ColumnIndex >= CaSchema.Columns.Length)
            throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. 0x80070057 -- column index " + ColumnIndex);
        if (_resultCount >= 0 && _resultColumns.Count >= _resultCount)
            throw new CaException(CaAuthority.E_INVALIDARG, "The parameter is incorrect. 0x80070057 -- more result columns than SetResultColumnCount");
        _resultColumns.Add(ColumnIndex);
    }

    public void SetRestriction(int ColumnIndex, int SeekOperator, int SortOrder, object? pvarValue)
    {
        _restrictions.Add((ColumnIndex, SeekOperator, SortOrder, pvarValue));
    }

    public CertViewRowSet OpenView()
    {
        if (_caName is null)
            throw new CaException(unchecked((int)0x8000FFFF), "Catastrophic failure -- OpenConnection was not called");
        var db = CaStore.Read(_caName);
        var rows = Query(db, _restrictions);
        var cols = _resultColumns.Count > 0 ? _resultColumns.ToArray() : Enumerable.Range(0, CaSchema.Columns.Length).ToArray();
        return new CertViewRowSet(db, rows, cols);
    }

    public CertViewColumnSet EnumCertViewColumn(int fResultColumn)
    {
        var cols = fResultColumn != 0 && _resultColumns.Count > 0 ? _resultColumns.ToArray() : Enumerable.Range(0, CaSchema.Columns.Length).ToArray();
        return new CertViewColumnSet(null, null, cols);
    }

    /// <summary>Applies AND-ed restrictions and the (last) sort order, ascending RequestID by default.</summary>
    public static List<CaRequest> Query(CaDb db, IEnumerable<(int Col, int Seek, int Sort, object? Value)> restrictions)
    {
        IEnumerable<CaRequest> rows = db.Requests;
        int sortCol = CaSchema.IndexOf("RequestID");
        int sortDir = CVR_SORT_ASCEND;
        foreach (var (col, seek, sort, value) in restrictions)
        {
            switch (col)
            {
                case CV_COLUMN_QUEUE_DEFAULT:
                    rows = rows.Where(r => r.Disposition == CaAuthority.DB_DISP_PENDING); continue;
                case CV_COLUMN_LOG_DEFAULT:
                    rows = rows.Where(r => r.Disposition >= CaAuthority.DB_DISP_ISSUED); continue;
                case CV_COLUMN_LOG_FAILED_DEFAULT:
                    rows = rows.Where(r => r.Disposition >= CaAuthority.DB_DISP_ERROR); continue;
                case CV_COLUMN_LOG_REVOKED_DEFAULT:
                    rows = rows.Where(r => r.Disposition == CaAuthority.DB_DISP_REVOKED); continue;
            }
            if (col < 0 || col >= CaSchema.Columns.Length) continue;
            var c = CaSchema.Columns[col];
            if (sort != CVR_SORT_NONE) { sortCol = col; sortDir = sort; }
            var v = value;
            int s = seek;
            rows = rows.Where(r => Matches(Compare(c.Get(r, db), v, c.Type), s)).ToList();
        }
        var sc = CaSchema.Columns[sortCol];
        var list = rows.ToList();
        list.Sort((a, b) =>
        {
            int x = Compare(sc.Get(a, db), sc.Get(b, db), sc.Type) ?? 0;
            if (x == 0) x = a.RequestId.CompareTo(b.RequestId);
            return sortDir == CVR_SORT_DESCEND ? -x : x;
        });
        return list;
    }

    private static bool Matches(int? cmp, int seek)
    {
        if (cmp is null) return false; // an empty cell matches no restriction
        int c = cmp.Value;
        return seek switch
        {
            CVR_SEEK_EQ => c == 0,
            CVR_SEEK_LT => c < 0,
            CVR_SEEK_LE => c <= 0,
            CVR_SEEK_GE => c >= 0,
            CVR_SEEK_GT => c > 0,
            _ => true,
        };
    }

    /// <summary>Compares a cell with a value by the column's type; null when either side is empty.</summary>
    public static int? Compare(object? cell, object? value, int type)
    {
        if (cell is null || value is null || value is DBNull) return null;
        try
        {
            switch (type)
            {
                case CaColumn.PROPTYPE_LONG:
                    return Convert.ToInt64(cell).CompareTo(Convert.ToInt64(value));
                case CaColumn.PROPTYPE_DATE:
                {
                    var a = ((DateTime)cell).ToUniversalTime();
                    var b = value is DateTime dt ? (dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime())
                          : DateTime.Parse(value.ToString()!, System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
                    return a.CompareTo(b);
                }
                default:
                    return string.Compare(cell.ToString(), value.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { return null; }
    }

    /// <summary>One cell as ICertView returns it: long as int, dates as local DateTime, binary by CV_OUT_* flags.</summary>
    public static object? FormatValue(CaColumn col, object? raw, int flags)
    {
        if (raw is null) return null;
        switch (col.Type)
        {
            case CaColumn.PROPTYPE_LONG: return Convert.ToInt32(raw);
            case CaColumn.PROPTYPE_DATE: return ((DateTime)raw).ToLocalTime();
            case CaColumn.PROPTYPE_BINARY:
            {
                var bytes = (byte[])raw;
                switch (flags & 0xff)
                {
                    case 0: // CV_OUT_BASE64HEADER
                        return CaCrypto.Pem(col.Name == "Request.RawRequest" ? "NEW CERTIFICATE REQUEST" : "CERTIFICATE", bytes);
                    case 1: // CV_OUT_BASE64
                    {
                        var pem = CaCrypto.Pem("X", bytes);
                        var lines = pem.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        return string.Join("\r\n", lines.Skip(1).Take(lines.Length - 2)) + "\r\n";
                    }
                    case 2: // CV_OUT_BINARY
                        return bytes;
                    default: // CV_OUT_HEX and friends
                        return string.Join(" ", bytes.Select(b => b.ToString("x2")));
                }
            }
            default: return raw.ToString();
        }
    }
}

/// <summary>Stand-in for IEnumCERTVIEWROW: a snapshot of the rows OpenView selected.</summary>
public class CertViewRowSet
{
    private readonly CaDb _db;
    private readonly List<CaRequest> _rows;
    private readonly int[] _cols;
    private int _pos = -1;

    internal CertViewRowSet(CaDb db, List<CaRequest> rows, int[] cols) { _db = db; _rows = rows; _cols = cols; }

    /// <summary>Moves to the next row; returns its zero-based index, or -1 past the end.</summary>
    public int Next()
    {
        if (_pos < _rows.Count) _pos++;
        return _pos < _rows.Count ? _pos : -1;
    }

    public void Skip(int celt) { _pos = Math.Max(-1, Math.Min(_rows.Count, _pos + celt)); }
    public void Reset() { _pos = -1; }
    public int GetMaxIndex() => _rows.Count;

    public CertViewColumnSet EnumCertViewColumn() => EnumCertViewColumn(0);

    public CertViewColumnSet EnumCertViewColumn(int flags)
    {
        if (_pos < 0 || _pos >= _rows.Count)
            throw new CaException(unchecked((int)0x8000FFFF), "Catastrophic failure -- no current row");
        return new CertViewColumnSet(_db, _rows[_pos], _cols);
    }

    public void EnumCertViewAttribute(int flags) =>
        throw new CaException(unchecked((int)0x80004001), "Not implemented by the stand-in CA");
}

/// <summary>Stand-in for IEnumCERTVIEWCOLUMN: the result columns of one row (or of the schema).</summary>
public class CertViewColumnSet
{
    private readonly CaDb? _db;
    private readonly CaRequest? _row;
    private readonly int[] _cols;
    private int _pos = -1;

    internal CertViewColumnSet(CaDb? db, CaRequest? row, int[] cols) { _db = db; _row = row; _cols = cols; }

    public int Next()
    {
        if (_pos < _cols.Length) _pos++;
        return _pos < _cols.Length ? _pos : -1;
    }

    public void Skip(int celt) { _pos = Math.Max(-1, Math.Min(_cols.Length, _pos + celt)); }
    public void Reset() { _pos = -1; }

    private CaColumn Current =>
        _pos >= 0 && _pos < _cols.Length ? CaSchema.Columns[_cols[_pos]]
        : throw new CaException(unchecked((int)0x8000FFFF), "Catastrophic failure -- no current column");

    public string GetName() => Current.Name;
    public string GetDisplayName() => Current.DisplayName;
    public int GetType(int unused) => Current.Type;
    public int IsIndexed() => Current.Indexed ? 1 : 0;
    public int GetMaxLength() => Current.Type == CaColumn.PROPTYPE_BINARY ? 16384 : Current.Type == CaColumn.PROPTYPE_STRING ? 2048 : 4;

    public object? GetValue(int flags)
    {
        var c = Current;
        if (_row is null || _db is null) return null;
        return CertView.FormatValue(c, c.Get(_row, _db), flags);
    }
}
