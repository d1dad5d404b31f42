using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lordalin.Services;

/// <summary>
/// Loads the PKI_Controls_*.txt catalogs at read-time.
/// The catalogs are the source of finding text + remediation for each
/// risk/pass control, looked up by control ID.
/// </summary>
public static class ControlTextService
{
    /// <summary>
    /// A parsed catalog entry.
    /// </summary>
    public sealed record ControlEntry(string? Title, string Body, string Severity = "");

    /// <summary>
    /// Null means not loaded yet. After EnsureLoaded each map is non-null though possibly empty, so
    /// lookups treat empty as missing.
    /// </summary>
    private static Dictionary<string, ControlEntry>? _riskEntries;
    private static Dictionary<string, ControlEntry>? _passEntries;
    private static Dictionary<string, ControlEntry>? _riskEntriesFr;
    private static Dictionary<string, ControlEntry>? _passEntriesFr;

    /// <summary>Resolves a bare catalog filename (e.g. the scan's splitFile) to full path.</summary>
    public static string? FindControlFile(string name) => FindFile(name);

    private static readonly object _lock = new();

    /// <summary>
    /// Populate the in-memory catalogs from each filename's embedded
    /// <c>.dat</c> payload if available, falling through to the
    /// <c>.txt</c> found on disk. Idempotent; safe to call from any thread.
    /// </summary>
    public static void EnsureLoaded()
    {
        // The French catalogs are retried while they are still missing or empty.
        bool needFrench = _riskEntries != null && (_riskEntriesFr == null || _riskEntriesFr.Count == 0
                                                || _passEntriesFr == null || _passEntriesFr.Count == 0);
        // The English pair is loaded once even when empty, because a non-null map ends the retry.
        // Only empty French maps are retried on later calls.
        if (_riskEntries != null && !needFrench) return;
        lock (_lock)
        {
            // RISK is assigned first but PASS is null until the next line. The unlocked check
            // above only looks at RISK, so a concurrent reader can see PASS still null; the
            // lookups below null-check it.
            if (_riskEntries == null)
            {
                _riskEntries = ParseLines(ReadLines("PKI_Controls_RISK.txt")) ?? new Dictionary<string, ControlEntry>();
                _passEntries = ParseLines(ReadLines("PKI_Controls_PASS.txt")) ?? new Dictionary<string, ControlEntry>();
            }
            // The French catalogs load independently of the English pair: a missing or
            // malformed `_FR` file should not take the English catalog down with it.
            if (_riskEntriesFr == null || _riskEntriesFr.Count == 0)
                _riskEntriesFr = ParseLines(ReadLines("PKI_Controls_RISK_FR.txt")) ?? new Dictionary<string, ControlEntry>();
            if (_passEntriesFr == null || _passEntriesFr.Count == 0)
                _passEntriesFr = ParseLines(ReadLines("PKI_Controls_PASS_FR.txt")) ?? new Dictionary<string, ControlEntry>();
        }
    }

    /// <summary>Read a catalog's lines from its embedded <c>.dat</c> payload, else from the file on disk.</summary>
    public static string[]? ReadLines(string fileName)
    {
        // The embedded payload wins over any file on disk; a .txt is looked up only when no
        // matching .dat is embedded.
        var emb = ProtectedFileService.ReadEmbeddedLines(System.IO.Path.GetFileNameWithoutExtension(fileName) + ".dat");
        if (emb != null)
            return emb;
        var p = FindFile(fileName);
        return p != null ? ProtectedFileService.ReadAllLines(p) : null;
    }

    private static string? FindFile(string name)
    {
        var bases = new List<string> { AppContext.BaseDirectory };
        foreach (var basePath in bases)
        {
            // docs/ is tried before the base directory itself, so a catalog under docs overrides a
            // copy next to the executable.
            foreach (var dirPath in new[] { Path.Combine(basePath, "docs", name), Path.Combine(basePath, name) })
            {
                var best = ProtectedFileService.FindBest(dirPath);
                if (best != null) return best;
            }

            // Walk up looking for "mydebug" or "docs" fallback
            var dir = new DirectoryInfo(basePath);
            // Walks up to the root checking each ancestor's mydebug then docs. The first hit wins,
            // so the nearest ancestor takes precedence over higher ones.
            while (dir != null)
            {
                var candidate = Path.Combine(dir.FullName, "mydebug", name);
                // The mydebug copy is taken by exact path only, without FindBest's candidate
                // search.
                if (File.Exists(candidate)) return candidate;

                var docsCandidate = ProtectedFileService.FindBest(Path.Combine(dir.FullName, "docs", name));
                if (docsCandidate != null) return docsCandidate;

                dir = dir.Parent;
            }
        }
        return null;
    }

    /// <summary>
    /// Parses one catalog file into per-control <see cref="ControlEntry"/>
    /// dictionaries: a header line "ID - Title", a bracket tag line that may
    /// carry the severity and starts the body, then the body up to the next
    /// separator line.
    /// </summary>
    private static Dictionary<string, ControlEntry>? ParseLines(string[]? lines)
    {
        if (lines == null) return null;
        // IDs match case-insensitively. A repeated ID overwrites the earlier entry in FlushEntry,
        // so the last block in the file wins.
        var result = new Dictionary<string, ControlEntry>(StringComparer.OrdinalIgnoreCase);

        // Header form "ID - Title". The bracket tag line after the header
        // is skipped; a severity/status value in it is kept.
        var headerRx = new Regex(@"^([A-Z]{2,5}-\d{3,4}) - (.+)$");
        var inlineTagRx = new Regex(@"\[(?:SEVERITY|STATUS|SÉVÉRITÉ|SEVERITE|ÉTAT|ETAT)\s*:\s*([^\]]+)\]", RegexOptions.IgnoreCase);
        string? currentId = null;
        string? currentTitle = null;
        var currentSev = "";
        var bodyLines = new List<string>();
        var inBody = false;
        // Only the first bracket line after a header is treated as the tag; later bracketed lines
        // in the body are kept as text.
        var skippedTag = false;

        void FlushEntry()
        {
            if (currentId == null) return;
            var start = 0;
            var end = bodyLines.Count - 1;
            while (start <= end && string.IsNullOrWhiteSpace(bodyLines[start])) start++;
            while (end >= start && string.IsNullOrWhiteSpace(bodyLines[end])) end--;
            // Leading and trailing blank lines are trimmed, so a body of only blanks is stored as
            // "", which GetText treats as absent for French.
            var body = start <= end
                ? string.Join("\n", bodyLines.Skip(start).Take(end - start + 1))
                : "";
            result[currentId] = new ControlEntry(currentTitle, body, currentSev);
            currentId = null;
            currentTitle = null;
            currentSev = "";
            bodyLines.Clear();
            inBody = false;
            skippedTag = false;
        }

        foreach (var line in lines)
        {
            // Separator lines of dashes or equals
            if (line.StartsWith("---") || line.StartsWith("===") )
            {
                if (inBody) FlushEntry();
                continue;
            }

            if (!inBody)
            {
                // Looking for header: ID - Title
                var headerMatch = headerRx.Match(line);
                if (headerMatch.Success)
                {
                    currentId = headerMatch.Groups[1].Value;
                    currentTitle = headerMatch.Groups[2].Value;
                    currentSev = "";
                    bodyLines.Clear();
                    skippedTag = false;
                    continue;
                }

                // Bracket tag immediately after the header — skip it
                // (tags vary: [SEVERITY: …], [STATUS: …], …) and start the body.
                if (currentId != null && !skippedTag && line.TrimStart().StartsWith("["))
                {
                    var accMatch = inlineTagRx.Match(line);
                    if (accMatch.Success)
                        currentSev = accMatch.Groups[1].Value.Trim();
                    skippedTag = true;
                    inBody = true;       // the tag line starts the body
                    continue;
                }
                continue;
            }

            // In body: accumulate all lines (including blank ones within body blocks)
            bodyLines.Add(line);
        }

        // Final flush
        if (inBody) FlushEntry();

        return result;
    }

    /// <summary>
    /// Replace any known context variables in the text, so call-sites can probe
    /// a control's own prose for a variable they hold (e.g. {{LDAPS_EXPIRY_INFO}})
    /// without rendering the full template. A null or empty value leaves its
    /// token in place.
    /// </summary>
    public static string ResolveVariables(string text, IReadOnlyDictionary<string, string> vars)
    {
        foreach (var (token, val) in vars)
        {
            // Values are substituted in dictionary order, so a value that itself contains a
            // "{{token}}" may be expanded again by a later entry.
            if (!string.IsNullOrEmpty(val))
                text = text.Replace("{{" + token + "}}", val);
        }
        return text;
    }

    /// <summary>
    /// Returns the resolved finding/remediation text for a control ID,
    /// replacing any known variables ({{Target}}, {{Port}}, {{TTL_DAYS}}, ...)
    /// with the supplied dictionary.
    /// </summary>
    public static string GetText(string controlId, bool isPassing, IReadOnlyDictionary<string, string> vars)
    {
        if (string.IsNullOrEmpty(controlId)) return "";
        EnsureLoaded();
        // French UI: prefer the `_FR` catalog and fall back to English per-ID.
        if (Helpers.Lang.IsFrench)
        {
            var frMap = isPassing ? _passEntriesFr : _riskEntriesFr;
            // A French entry with an empty body falls back to the English text for the same ID.
            if (frMap != null && frMap.TryGetValue(controlId, out var fr) && !string.IsNullOrEmpty(fr.Body))
                return NormalizeBody(ResolveVariables(fr.Body, vars));
        }
        var map = isPassing ? _passEntries : _riskEntries;
        // An ID missing from the chosen catalog gives "" rather than looking in the other catalog;
        // only GetTitle crosses between RISK and PASS.
        if (map == null || !map.TryGetValue(controlId, out var body))
            return "";
        return NormalizeBody(ResolveVariables(body.Body, vars));
    }

    /// <summary>
    /// Returns the control's title from the RISK catalog, else from the PASS catalog
    /// (French catalogs first for a French UI), or "" for an unknown/empty ID.
    /// </summary>
    public static string GetTitle(string controlId)
    {
        if (string.IsNullOrEmpty(controlId)) return "";
        EnsureLoaded();
        if (Helpers.Lang.IsFrench)
        {
            // Titles are searched RISK then PASS within each language. A French PASS title beats
            // an English RISK title for the same ID.
            if ((_riskEntriesFr?.TryGetValue(controlId, out var frEntry) ?? false) && !string.IsNullOrEmpty(frEntry.Title))
                return frEntry.Title;
            if ((_passEntriesFr?.TryGetValue(controlId, out var frPass) ?? false) && !string.IsNullOrEmpty(frPass.Title))
                return frPass.Title;
        }
        if ((_riskEntries?.TryGetValue(controlId, out var entry) ?? false) && !string.IsNullOrEmpty(entry.Title))
            return entry.Title;
        if ((_passEntries?.TryGetValue(controlId, out var passEntry) ?? false) && !string.IsNullOrEmpty(passEntry.Title))
            return passEntry.Title;
        return "";
    }

    /// <summary>
    /// Returns the severity or status text from the entry's tag line. It is "" when the tag had
    /// none, and an empty French value falls back to English.
    /// </summary>
    public static string GetSeverity(string controlId, bool isPassing = false)
    {
        if (string.IsNullOrEmpty(controlId)) return "";
        EnsureLoaded();
        if (Helpers.Lang.IsFrench)
        {
            var frMap = isPassing ? _passEntriesFr : _riskEntriesFr;
            if (frMap != null && frMap.TryGetValue(controlId, out var fr) && !string.IsNullOrEmpty(fr.Severity))
                return fr.Severity;
        }
        var map = isPassing ? _passEntries : _riskEntries;
        if (map != null && map.TryGetValue(controlId, out var e))
            return e.Severity ?? "";
        return "";
    }

    /// <summary>
    /// Collapse hard-wrapped prose — intra-paragraph newlines → spaces, paragraphs
    /// kept apart by one blank line — leaving plain text that each consumer
    /// reflows with its own wrapping.
    /// </summary>
    private static string NormalizeBody(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Blank-line splits keep paragraph breaks. For example "a\nb\n\nc" becomes "a b\n\nc";
        // three or more newlines also collapse to a single paragraph gap.
        var parts = text.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.None);
        for (int i = 0; i < parts.Length; i++)
            parts[i] = System.Text.RegularExpressions.Regex.Replace(parts[i].Replace("\r\n", "\n"), @"\n+", " ").Trim();
        return string.Join("\n\n", parts);
    }

    /// <summary>Diagnostic — number of entries loaded into each map, loading the catalogs first.</summary>
    public static (int Risk, int Pass) LoadedCounts
    {
        get
        {
            EnsureLoaded();
            // The counts cover only the English catalogs; the French maps are not reported.
            return (_riskEntries?.Count ?? 0, _passEntries?.Count ?? 0);
        }
    }
}
