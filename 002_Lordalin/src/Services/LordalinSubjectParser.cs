using Lordalin.Models;

namespace Lordalin.Services;

/// <summary>
/// Builds certificate subject strings. The extra values go under the subject field configured in
/// the settings (RitmSubjectField, "OU" by default), the field the console reads back out of
/// issued subjects.
/// </summary>
public static class LordalinSubjectParser
{
    /// <summary>"CN=cn" followed by each non-empty value, comma-separated, under the configured field.</summary>
    public static string BuildFromSettings(UserSettings s, string cn, string ou2, string ou3, string ou4, string ou5)
    {
        string field = string.IsNullOrWhiteSpace(s?.RitmSubjectField) ? "OU" : s!.RitmSubjectField.Trim();
        string subject = "CN=" + (cn ?? "").Trim();
        foreach (var value in new[] { ou2, ou3, ou4, ou5 })
            subject = ApplyOptional(subject, field, value, ',');
        return subject;
    }

    /// <summary>
    /// Appends "sep field=value" to the subject when the value is not blank; a blank value leaves
    /// the subject as it is.
    /// </summary>
    public static string ApplyOptional(string subj, string field, string value, char sep)
    {
        if (string.IsNullOrWhiteSpace(value)) return subj ?? "";
        string head = subj ?? "";
        return (head.Length == 0 ? "" : head + sep + " ") + field + "=" + value.Trim();
    }
}
