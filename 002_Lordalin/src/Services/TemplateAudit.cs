using System.Collections;
using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// What a template edit changes: the attributes to write (compared on the template's LDAP
/// attribute map), whether the enrollment ACL changed, and text for the audit log.
/// </summary>
public static class TemplateAudit
{
    /// <summary>The attributes of <paramref name="working"/> whose value differs from <paramref name="original"/>.</summary>
    public static Dictionary<string, object?> ChangedAttributes(TemplateRaw original, TemplateRaw working)
    {
        var before = original.ToAttributeMap();
        var changed = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in working.ToAttributeMap())
            if (!before.TryGetValue(kv.Key, out var old) || !SameValue(old, kv.Value))
                changed[kv.Key] = kv.Value;
        return changed;
    }

    /// <summary>True when the ACE sets differ (principal and rights, order ignored).</summary>
    public static bool AclChanged(TemplateRaw original, TemplateRaw working) =>
        !new HashSet<string>(original.Acl.Select(a => a.Signature)).SetEquals(working.Acl.Select(a => a.Signature));

    public static bool HasChanges(TemplateRaw original, TemplateRaw working) =>
        ChangedAttributes(original, working).Count > 0 || AclChanged(original, working);

    /// <summary>One (attribute, before, after) per changed attribute, then one "ACL" entry when the ACL changed.</summary>
    public static List<(string Attribute, string Before, string After)> Diff(TemplateRaw original, TemplateRaw working)
    {
        var before = original.ToAttributeMap();
        var list = ChangedAttributes(original, working)
            .Select(kv => (kv.Key, Format(before.TryGetValue(kv.Key, out var b) ? b : null), Format(kv.Value)))
            .ToList();
        if (AclChanged(original, working))
        {
            var o = original.Acl.Select(a => a.Signature).ToList();
            var w = working.Acl.Select(a => a.Signature).ToList();
            list.Add(("ACL", string.Join("; ", o.Except(w)), string.Join("; ", w.Except(o))));
        }
        return list;
    }

    /// <summary>"attribute: before → after" lines of a <see cref="Diff"/>.</summary>
    public static string Describe(List<(string Attribute, string Before, string After)> changes) =>
        changes.Count == 0 ? "(no changes)" : string.Join("\n", changes.Select(c => $"{c.Attribute}: {c.Before} → {c.After}"));

    /// <summary>Every setting of the template (identity, attributes, ACL) on one line, for recovery from the logs.</summary>
    public static string DumpAllSettings(TemplateRaw t)
    {
        var parts = new List<string>
        {
            $"CN={t.Cn}", $"OID={t.Oid}", $"DN={t.DistinguishedName}", $"PublishedOn={t.PublishedOn}",
            $"SchemaVersion={t.SchemaVersion}", $"Revision={t.Revision}", $"MinorRevision={t.MinorRevision}",
        };
        parts.AddRange(t.ToAttributeMap().Select(kv => $"{kv.Key}={Format(kv.Value)}"));
        parts.Add("ACL=" + string.Join(", ", t.Acl.Select(a => a.Signature)));
        return string.Join("; ", parts);
    }

    private static bool SameValue(object? a, object? b)
    {
        if (a == null || b == null) return a == null && b == null;
        if (a is byte[] ba && b is byte[] bb) return ba.SequenceEqual(bb);
        if (a is IList la && b is IList lb) return la.Cast<object>().SequenceEqual(lb.Cast<object>());
        return Equals(a, b);
    }

    private static string Format(object? v) => v switch
    {
        null => "(none)",
        byte[] b => Convert.ToHexString(b),
        IList l => "[" + string.Join(", ", l.Cast<object>()) + "]",
        _ => v.ToString() ?? "",
    };
}

/// <summary>Which templates the operational Templates view lists.</summary>
public static class TemplateOpsFilter
{
    /// <summary>
    /// Custom templates and published templates are shown; a built-in template that no CA
    /// publishes is not, unless <paramref name="showAll"/> is true.
    /// </summary>
    public static bool ShouldShowInOps(bool isCustom, bool isPublished, bool? showAll) =>
        showAll == true || isCustom || isPublished;
}
