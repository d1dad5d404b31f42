using System.IO;
using System.Text.Json;

namespace Lordalin.Services;

/// <summary>
/// File-based settings handoff.
///
/// Drop a JSON object of settings-key → value pairs at
/// <c>&lt;env ALLUSERSPROFILE&gt;\BrkrOps\Lordalin\provisioning.json</c>, then launch
/// lordalin.exe. On its next start Lordalin applies whatever it finds (first-write-wins
/// per key — a value already set is never clobbered),
/// renames the file aside as processed so a value can't be silently re-applied,
/// and writes an audit event.
///
/// Limits worth knowing up front:
/// <list type="bullet">
///   <item>This imports <b>settings values only</b>, and only the keys listed in
///   <see cref="Importable"/>.</item>
/// </list>
/// Example file:
/// <code>
/// {
///   "AuthorizedDomains": "contoso.com;corp.contoso.net",
///   "AcmeRestrictedMode": "true",
///   "AcmeGmsaName": "CONTOSO$GMSA_PKIMGR$"
/// }
/// </code>
/// </summary>
public static class ProvisioningImport
{
    /// <summary>Settings keys this mechanism is allowed to set. Everything else in the file
    /// is reported and skipped — this can never be used to poke an arbitrary tuple.</summary>
    private static readonly string[] Importable =
    [
        "AuthorizedDomains", "AcmeTemplate", "AcmeCaConfigs", "AcmeDirectoryPort",
        "AcmeRestrictedMode", "AcmeGmsaName", "AcmeEndpointCertThumbprint",
    ];

    /// <summary>
    /// CommonApplicationData is the all-users application data folder.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BrivaRia", "Lordalin", "provisioning.json");

    /// <summary>Returns a one-line summary of what was applied, or <c>null</c> if there was
    /// nothing to do (no file, or nothing in it that changed anything).</summary>
    public static string? ApplyIfPresent()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return null;

            Dictionary<string, string>? incoming;
            try
            {
                // Every value must be a JSON string. A bare true or a number fails the whole file,
                // which is then retired unapplied.
                incoming = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            }
            catch (Exception parseEx)
            {
                // Not valid JSON. Retire it anyway so a malformed file never becomes
                // a re-tried-every-launch infinite warning loop.
                AppLogger.Verbose($"ProvisioningImport: {path} is not valid JSON — {parseEx.Message}");
                Retire(path, "FAILED — not valid JSON: " + parseEx.Message);
                return null;
            }
            // A literal JSON null also lands here and is retired as "empty".
            if (incoming is null || incoming.Count == 0) { Retire(path, "empty"); return null; }

            var applied = new List<string>();
            var skipped = new List<string>();
            var rejected = new List<string>();
            foreach (var (key, value) in incoming)
            {
                // Matching is case-insensitive, but SetAppKv receives the key as spelled in the
                // file.
                if (!Importable.Contains(key, StringComparer.OrdinalIgnoreCase)) { rejected.Add(key); continue; }
                if (string.IsNullOrWhiteSpace(value)) { skipped.Add(key + " (blank)"); continue; }
                // First-write-wins: only applied when the value has not been set yet.
                if (!string.IsNullOrWhiteSpace(AuditService.GetAppKv(key, "")))
                { skipped.Add(key + " (already set)"); continue; }

                AuditService.SetAppKv(key, value.Trim());
                applied.Add(key);
            }

            var summary = "applied: " + (applied.Count > 0 ? string.Join(", ", applied) : "none")
                      + (skipped.Count  > 0 ? " | skipped: "          + string.Join(", ", skipped)  : "")
                      + (rejected.Count > 0 ? " | not importable: "   + string.Join(", ", rejected) : "");

            // Retiring happens before the audit write, so an audit failure cannot cause the file
            // to be re-applied.
            Retire(path, summary);

            if (applied.Count > 0)
            {
                try { AuditService.Log("SettingsSaved", "Provisioning", "Imported deployment settings — " + summary, true); }
                catch { /* summary is already in the log file below */ }
            }
            AppLogger.Verbose("ProvisioningImport: " + summary);
            // Returns null when everything was skipped or rejected, even though the file was
            // retired.
            return applied.Count > 0 ? summary : null;
        }
        catch (Exception ex)
        {
            // A failure before Retire leaves the file in place, so it is retried on the next
            // start.
            AppLogger.Verbose("ProvisioningImport failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Renames the consumed file aside (never deletes it — a deployment
    /// pipeline may genuinely want to keep the source of truth for a value) and writes
    /// a sibling <c>.log</c> recording the outcome.</summary>
    private static void Retire(string path, string outcome)
    {
        try
        {
            // The stamp has one-second resolution. A second retirement within the same second
            // overwrites the moved file and appends to the same log.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var dest  = path + ".imported-" + stamp;
            File.Move(path, dest, overwrite: true);
            File.AppendAllText(dest + ".log", $"{DateTime.Now:u}  {outcome}{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("ProvisioningImport: could not retire " + path + " — " + ex.Message);
        }
    }
}
