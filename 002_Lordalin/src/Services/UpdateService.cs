using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordalin.Services;

/// <summary>
/// Holds no state besides the shared HttpClient and fixed paths, so any caller can run a check or
/// list versions without setup.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The generated batch script writes the new version string here after every deferred copy
    /// succeeds; on failure it appends a line to the same path with ".err" added.
    /// </summary>
    public static readonly string UpdateFlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrivaRia", "Lordalin", "Lordalin_updated.flag");

    /// <summary>
    /// Downloaded installers are saved here; CleanupInstallerTempDir removes the whole folder.
    /// </summary>
    public static readonly string InstallerTempDir = Path.Combine(
        Path.GetTempPath(), "Lordalin_Update");

    /// <summary>
    /// Deletes the installer folder recursively; a missing folder is a no-op, and any failure, such
    /// as a file still in use, is only logged, so callers can invoke it unconditionally.
    /// </summary>
    public static void CleanupInstallerTempDir()
    {
        try
        {
            if (!Directory.Exists(InstallerTempDir))
                return;
            Directory.Delete(InstallerTempDir, recursive: true);
            AppLogger.Verbose("UpdateService: cleaned installer temp dir " + InstallerTempDir);
        }
        catch (Exception ex)
        {
            AppLogger.Verbose("UpdateService: installer temp cleanup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Channel base URLs end with '/', so IsChannelUrl accepts them unchanged and "versions.json"
    /// is appended to find the index.
    /// </summary>
    public const string QuaraNiaChannelUrl =
        "https://updates.example/pki/quarania/";

    public const string BrareLiaChannelUrl =
        "https://updates.example/pki/brarelia/";

    public const string DefaultChannelUrl =
        "https://updates.example/pki/Lordalin/";

    public const string DownloadPageUrl =
        "https://updates.example/pki/Lordalin.htm";

    public const string SourcePageUrl =
        "https://updates.example/pki/lordalinsource";

    /// <summary>
    /// The "/prerelease" suffix is only a marker: GitHubIncludePreRelease reads it and GitHubApiUrl
    /// strips it before the request is sent.
    /// </summary>
    public const string GitHubReleasesUrl =
        "https://api.github.com/repos/example-owner/Lordalin/releases";

    public const string GitHubPreReleaseUrl =
        "https://api.github.com/repos/example-owner/Lordalin/releases/prerelease";

    /// <summary>
    /// One client serves every request; the five-minute timeout also bounds installer downloads,
    /// and timeouts surface as exceptions that each caller turns into a result or an empty list.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Lists the versions a source offers, newest first, for display or selection; fetch and parse
    /// errors give an empty list instead of an exception.
    /// </summary>
    public static async Task<System.Collections.Generic.List<VersionInfo>> GetAvailableVersionsAsync(
        string? sourceUrl = null)
    {
        var resolved = string.IsNullOrWhiteSpace(sourceUrl) ? DefaultChannelUrl : sourceUrl.Trim();
        if (resolved.EndsWith("versions.json", StringComparison.OrdinalIgnoreCase))
            resolved = resolved[..^"versions.json".Length];
        if (resolved.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            resolved.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            if (!resolved.EndsWith("/") && !resolved.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                resolved += "/";

        // The GitHub test runs on the normalised string; a releases URL that gained a trailing
        // slash above still matches, since the test only needs the repos prefix and a "/releases"
        // segment.
        if (IsGitHubReleasesUrl(resolved))
            return await GetAvailableVersionsFromGitHubAsync(resolved).ConfigureAwait(false);

        // Direct manifests and local paths have no versions index to list, so they yield an empty
        // list.
        if (!IsChannelUrl(resolved))
            return new System.Collections.Generic.List<VersionInfo>();

        try
        {
            var versionsUrl = resolved.TrimEnd('/') + "/versions.json";
            var json = await Http.GetStringAsync(versionsUrl).ConfigureAwait(false);
            var index = JsonSerializer.Deserialize<VersionsIndex>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A missing versions array is tolerated only when a redirect is present; a redirect is
            // followed even when versions are also listed.
            if (index?.Versions is null)
            {
                if (string.IsNullOrWhiteSpace(index?.Redirect))
                    return new System.Collections.Generic.List<VersionInfo>();
            }

            // Follow redirect (handles GitHub pre-releases, promoted channels, etc.)
            if (!string.IsNullOrWhiteSpace(index!.Redirect))
            {
                // A GitHub redirect goes straight to the release lister; any other target is
                // passed back through this method, so it gets the same normalisation as a
                // caller-supplied source.
                var redirectUrl = index.Redirect.Trim();
                if (IsGitHubReleasesUrl(redirectUrl))
                    return await GetAvailableVersionsFromGitHubAsync(redirectUrl).ConfigureAwait(false);
                return await GetAvailableVersionsAsync(redirectUrl).ConfigureAwait(false);
            }

            if (index?.Versions is null)
                return new System.Collections.Generic.List<VersionInfo>();

            return index.Versions
                .Where(v => !string.IsNullOrWhiteSpace(v.Version) &&
                            !string.IsNullOrWhiteSpace(v.Manifest))
                .OrderByDescending(v => Version.TryParse(v.Version, out var p) ? p : new Version(0, 0, 0, 0))
                .Select(v =>
                {
                    var manifestUrl = resolved.TrimEnd('/') + "/" + v.Manifest.TrimStart('/');
                    return new VersionInfo(v.Version, manifestUrl);
                })
                .ToList();
        }
        catch { return new System.Collections.Generic.List<VersionInfo>(); }
    }

    /// <summary>Probes whether the installation directory is writable without elevation.</summary>
    public static bool RequiresElevation()
    {
        // Both probes target the folder the running executable was loaded from, which is the
        // folder updated files are copied into.
        var appDir = AppContext.BaseDirectory;

        // Probe 1 — can we create files here?
        var probe = Path.Combine(appDir, $".pkimgr_probe_{Guid.NewGuid():N}");
        // A random GUID name avoids touching any existing file; any exception during create or
        // delete counts as no write access.
        try
        {
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
        }
        catch
        {
            return true;
        }

        // Probe 2 — is any loaded DLL locked?
        var anyDll = Directory.GetFiles(appDir, "*.dll", SearchOption.TopDirectoryOnly).FirstOrDefault();
        // Only the first DLL in the top folder is tried. Denied write access means elevation is
        // needed. An IOException such as a sharing conflict is ignored, because a lock is not a
        // permissions problem.
        if (anyDll is not null)
        {
            try
            {
                using (File.Open(anyDll, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete)) { }
            }
            catch (UnauthorizedAccessException) { return true; }
            catch (IOException) { }
        }

        // No DLL present, or the DLL opened for write: the folder is writable, so files can be
        // replaced without an elevated script.
        return false;
    }

    // ── Core ────────────────────────────────────────────────────────────────────

    /// <param name="forceRefresh">When true, re-downloads all files even if hashes match and treats current version as outdated.</param>
    public static async Task<UpdateResult> CheckAndApplyAsync(
        string? sourceUrl = null,
        IProgress<string>? progress = null,
        bool dryRun = false,
        bool forceRefresh = false)
    {
        // Same normalisation as GetAvailableVersionsAsync; the two must stay in step so listing
        // and applying resolve a source identically.
        var resolved = string.IsNullOrWhiteSpace(sourceUrl) ? DefaultChannelUrl : sourceUrl.Trim();
        if (resolved.EndsWith("versions.json", StringComparison.OrdinalIgnoreCase))
            resolved = resolved[..^"versions.json".Length];
        if (resolved.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            resolved.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            if (!resolved.EndsWith("/") && !resolved.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                resolved += "/";

        // ── GitHub release asset source ──────────────────────────────────────
        if (IsGitHubReleasesUrl(resolved))
            return await CheckAndApplyViaGitHubAsync(resolved, progress, dryRun, forceRefresh).ConfigureAwait(false);

        // Holds either a manifest discovered from a channel or the source itself when it is a
        // direct manifest address.
        string manifestUrl;

        // Channel sources are resolved to their newest manifest before the manifest itself is
        // fetched.
        if (IsChannelUrl(resolved))
        {
            progress?.Report("Discovering latest version…");
            // This first read only looks for a redirect. Its errors are swallowed because
            // DiscoverLatestManifestAsync fetches versions.json again and reports any network
            // problem there.
            try
            {
                // Check versions.json for a redirect directive (e.g. GitHub pre-release)
                var versionsUrl = resolved.TrimEnd('/') + "/versions.json";
                var versionsJson = await Http.GetStringAsync(versionsUrl).ConfigureAwait(false);
                var index = JsonSerializer.Deserialize<VersionsIndex>(versionsJson, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (!string.IsNullOrWhiteSpace(index?.Redirect))
                {
                    // A non-GitHub redirect replaces resolved. It is later passed to the installer
                    // as the preserved source, so the redirect target is what persists.
                    var redirectUrl = index.Redirect.Trim();
                    if (IsGitHubReleasesUrl(redirectUrl))
                        return await CheckAndApplyViaGitHubAsync(redirectUrl, progress, dryRun, forceRefresh).ConfigureAwait(false);
                    // Non-GitHub redirect — use the redirected URL as the new channel base
                    resolved = redirectUrl;
                }
            }
            catch { /* ignore — fall through to normal channel discovery */ }

            // Besides network errors, an empty index or one with no parsable entry throws
            // InvalidDataException and is also reported here as NetworkUnavailable.
            try { manifestUrl = await DiscoverLatestManifestAsync(resolved).ConfigureAwait(false); }
            catch (Exception ex)
            {
                return new UpdateResult(UpdateStatus.NetworkUnavailable,
                    "Cannot reach update channel:\r\n" + resolved + "\r\n\r\nReason: " + StripInner(ex));
            }
        }
        else
        {
            // A direct manifest URL or local path, such as "\\srv\share\manifest.json", is fetched
            // as-is by FetchTextAsync.
            manifestUrl = resolved;
        }

        // Any exception not handled by a narrower catch below becomes a Failed result, so callers
        // receive a result rather than an exception.
        try
        {
            progress?.Report("Checking for updates…");

            string json;
            // FetchTextAsync reads local paths from disk and everything else over HTTP.
            try { json = await FetchTextAsync(manifestUrl).ConfigureAwait(false); }
            catch (Exception ex)
            {
                return new UpdateResult(UpdateStatus.NetworkUnavailable,
                    "Cannot reach update source:\r\n" + manifestUrl + "\r\n\r\nReason: " + StripInner(ex));
            }

            UpdateManifest? manifest;
            // Malformed JSON and a manifest without a version both end the update as Failed before
            // anything is downloaded.
            try { manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch { return new UpdateResult(UpdateStatus.Failed, "Update manifest could not be parsed."); }

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
                return new UpdateResult(UpdateStatus.Failed, "Update manifest is empty.");

            // The parse result is deliberately not checked here; newVersion stays null on failure,
            // which only blocks the normal path, while force refresh continues with the raw
            // manifest string.
            Version.TryParse(manifest.Version, out var newVersion);

            // The current version comes from the executable's file version; when the module path
            // or its FileVersion is unavailable or unparsable, the executing assembly's version is
            // used.
            var exePath   = Process.GetCurrentProcess().MainModule?.FileName;
            Version? current = null;
            if (exePath is not null)
                Version.TryParse(FileVersionInfo.GetVersionInfo(exePath).FileVersion, out current);
            current ??= System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // versionStr is the normalised parse when possible, e.g. "02.1" becomes "2.1". It
            // names the cache folder and appears in messages and the flag file.
            var versionStr = newVersion?.ToString() ?? manifest.Version;

            if (!forceRefresh)
            {
                if (newVersion is null)
                    return new UpdateResult(UpdateStatus.Failed, "Cannot parse manifest version: " + manifest.Version);

                if (current is not null && newVersion <= current)
                    return new UpdateResult(UpdateStatus.UpToDate,
                        $"Running v{current.Major}.{current.Minor}.{current.Build}.{current.Revision} " +
                        $"— update source has v{newVersion}.", newVersion.ToString());

                // A dry run returns before any download or file change.
                if (dryRun)
                    return new UpdateResult(UpdateStatus.UpdateAvailable,
                        $"Version {newVersion} is available.", versionStr);

                progress?.Report($"Update available: v{newVersion}. Downloading…");
            }
            else
            {
                // A forced dry run skips the version comparison and only reports what would
                // happen.
                if (dryRun)
                    return new UpdateResult(UpdateStatus.UpdateAvailable,
                        "Force refresh: will re-download all components.", versionStr);

                progress?.Report("Force refresh: re-downloading all components…");
            }

            // If an installer URL is provided, download and run it, then exit.
            if (!string.IsNullOrWhiteSpace(manifest.InstallerUrl))
            {
                // An installer URL takes precedence over the file list, which is then ignored.
                // Relative installer names are resolved against the manifest's location, and an
                // empty InstallerSha256 skips the hash check.
                return await DownloadAndLaunchInstallerAsync(
                    ResolveInstallerUrl(manifest.InstallerUrl, manifestUrl),
                    manifest.InstallerSha256,
                    versionStr,
                    progress,
                    resolved).ConfigureAwait(false);
            }

            // Pre-flight multi-session block check.
            var selfInstanceCountInit = GetOtherSessionInstances();
            // Any instance in another Windows session stops the file-replacement path before
            // anything is downloaded.
            if (selfInstanceCountInit.Count > 0)
                return OtherSessionBlockedResult(selfInstanceCountInit);

            var appDir   = AppContext.BaseDirectory;
            var tempDir  = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrivaRia", "Lordalin", "UpdateCache",
                versionStr + (forceRefresh ? "_refresh" : ""));
            Directory.CreateDirectory(tempDir);

            // Pairs of cached download and final destination, filled only after a file has
            // downloaded and passed its hash check.
            var toApply = new System.Collections.Generic.List<(string src, string dest)>();

            // A null file list produces no work and ends at the "nothing to apply" result below.
            foreach (var entry in manifest.Files ?? Array.Empty<ManifestEntry>())
            {
                // Entries without a name or URL are skipped silently rather than failing the
                // update.
                if (string.IsNullOrWhiteSpace(entry.Name) || string.IsNullOrWhiteSpace(entry.Url))
                    continue;

                // "/lib/a.dll" becomes "lib\a.dll" and "./x.dll" becomes "x.dll", because leading
                // separators and dots are trimmed. Any entry with a ".." segment is skipped
                // outright rather than rewritten.
                var normalised = entry.Name.Replace('/', Path.DirectorySeparatorChar)
                                           .TrimStart(Path.DirectorySeparatorChar, '.');
                if (normalised.Split(Path.DirectorySeparatorChar).Any(s => s.Equals("..", StringComparison.Ordinal)))
                    continue;

                // Only the file part is used, for the database filter and progress messages.
                var safeName = Path.GetFileName(normalised);

                // Database files and their WAL and SHM companions are never downloaded or
                // replaced, so data stored in the install folder survives updates even if the
                // manifest lists it.
                if (safeName.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    || safeName.EndsWith(".db-wal", StringComparison.OrdinalIgnoreCase)
                    || safeName.EndsWith(".db-shm", StringComparison.OrdinalIgnoreCase))
                    continue;

                var destPath = Path.Combine(appDir, normalised);
                var tempPath = Path.Combine(tempDir, normalised);

                // In force-refresh mode: always re-download. Otherwise: skip if hash matches.
                if (!forceRefresh && !string.IsNullOrEmpty(entry.Sha256) &&
                    File.Exists(destPath) &&
                    Sha256File(destPath).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Entries without a sha256 are always downloaded and never verified. Hashes are
                // produced in lowercase hex and compared case-insensitively, so manifests may use
                // either case.
                progress?.Report("Downloading " + safeName + "…");
                byte[] fileBytes;
                // A single failed download aborts the whole update; nothing in the install folder
                // has changed yet because replacement starts only after this loop finishes.
                try { fileBytes = await FetchBytesAsync(entry.Url).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    return new UpdateResult(UpdateStatus.Failed,
                        $"Download failed for {safeName}:\r\n{entry.Url}\r\n\r\nReason: {StripInner(ex)}");
                }

                // All downloads are verified before any copy begins, so a mismatch leaves the
                // installed files untouched.
                if (!string.IsNullOrEmpty(entry.Sha256) &&
                    !Sha256Bytes(fileBytes).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    return new UpdateResult(UpdateStatus.Failed,
                        "Hash mismatch for " + safeName + " — update aborted for safety.");

                // Subfolders in entry names are mirrored inside the cache folder.
                Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
                await File.WriteAllBytesAsync(tempPath, fileBytes).ConfigureAwait(false);
                toApply.Add((tempPath, destPath));
            }

            // Reached when every entry was skipped or already matched its hash.
            if (toApply.Count == 0)
                return new UpdateResult(UpdateStatus.UpToDate,
                    forceRefresh
                        ? "No files were returned by the update source — manifest may be empty or all downloads were skipped."
                        : "All files already current.");

            // Replace what can be replaced now; the running exe and anything that fails
            // (or everything, when elevation is needed) is left to the batch script.
            var exeName        = Path.GetFileName(System.Windows.Forms.Application.ExecutablePath);
            // When the folder is not writable, every file is deferred to the script, which is then
            // launched elevated.
            var needsElevation = RequiresElevation();
            var deferred       = new System.Collections.Generic.List<(string src, string dest)>();

            // Each file is moved aside to ".bak", overwriting an older backup, then the new copy
            // is placed and the backup deleted. Any file whose replacement throws is deferred to
            // the script instead.
            foreach (var (src, dest) in toApply)
            {
                // The running executable is always deferred; the script copies it only after this
                // process has exited.
                if (string.Equals(Path.GetFileName(dest), exeName, StringComparison.OrdinalIgnoreCase) || needsElevation)
                {
                    deferred.Add((src, dest));
                    continue;
                }

                var bak = dest + ".bak";
                bool copied = false;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    if (File.Exists(dest))
                        File.Move(dest, bak, overwrite: true);
                    File.Copy(src, dest);
                    copied = true;
                    if (File.Exists(bak))
                    {
                        // A leftover backup is harmless; the script deletes stale ".bak" files
                        // only for the files it handles itself.
                        try { File.Delete(bak); } catch { }
                    }
                }
                catch
                {
                    // The original is restored only when the copy never happened and the
                    // destination is missing; a partly written destination is left for the script
                    // to overwrite.
                    if (!copied && File.Exists(bak) && !File.Exists(dest))
                    {
                        try { File.Move(bak, dest); } catch { }
                    }
                    deferred.Add((src, dest));
                }
            }

            if (deferred.Count > 0)
            {
                var script    = BuildBatchScript(deferred, System.Windows.Forms.Application.ExecutablePath, versionStr);
                // The script name is fixed, so each run overwrites the previous script in the temp
                // folder.
                var batchPath = Path.Combine(Path.GetTempPath(), "Lordalin_update.bat");
                File.WriteAllText(batchPath, script);
                try
                {
                    // UseShellExecute is required for the "runas" verb below, which asks Windows
                    // to start cmd.exe elevated.
                    var psi = new ProcessStartInfo("cmd.exe", "/c \"" + batchPath + "\"")
                    {
                        UseShellExecute = true,
                        WindowStyle     = ProcessWindowStyle.Hidden
                    };
                    if (needsElevation)
                        psi.Verb = "runas";
                    // The script loops until this process exits, so deferred files are applied
                    // only once the caller shuts the app down; RestartRequired tells it to do so.
                    Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    // Only this native error code is turned into the cancelled-elevation message;
                    // other launch failures reach the outer catch as an unexpected error.
                    return new UpdateResult(UpdateStatus.Failed,
                        "Administrator access is required to update files in the installation folder.\r\n\r\n" +
                        "The update was not applied because the elevation request was cancelled.\r\n\r\n" +
                        "To apply this update, run Lordalin as Administrator and try again.");
                }

                // Returned when some files still wait for the script, whether or not the others
                // were replaced in place.
                return new UpdateResult(UpdateStatus.RestartRequired,
                    forceRefresh
                        ? "All components refreshed to v" + versionStr + ". Restarting to apply…"
                        : "Updated to v" + versionStr + ". Restarting to apply…",
                    versionStr);
            }

            // Returned only when every file was replaced in place, so no script was started.
            return new UpdateResult(UpdateStatus.Updated,
                forceRefresh
                    ? "All components refreshed to v" + versionStr + "."
                    : "Updated to v" + versionStr + ".",
                versionStr);
        }
        catch (Exception ex)
        {
            // Catches anything else, such as a failed cache write or batch file write, and reports
            // its message.
            return new UpdateResult(UpdateStatus.Failed, "Unexpected update error: " + ex.Message);
        }
    }

    // ── Multi-session block ─────────────────────────────────────────────────────

    /// <summary>
    /// Returns the (pid, session) pairs of every running Lordalin.exe instance
    /// other than this process that runs in a different Windows session.
    /// </summary>
    internal static System.Collections.Generic.List<(int Pid, int Session)> GetOtherSessionInstances()
    {
        // Processes are matched by the name "Lordalin". Instances in this session and this process
        // itself are excluded, since only other sessions block updating.
        var result = new System.Collections.Generic.List<(int, int)>();
        int selfPid     = Environment.ProcessId;
        int workSession = Process.GetCurrentProcess().SessionId;
        // A process that exits mid-query is skipped, and a failed enumeration yields an empty
        // list, which lets the update proceed.
        try
        {
            foreach (var p in Process.GetProcessesByName("Lordalin"))
            {
                try
                {
                    using (p)
                    {
                        if (p.Id == selfPid) continue;
                        if (p.SessionId != workSession)
                            result.Add((p.Id, p.SessionId));
                    }
                }
                catch { /* process exited mid-query */ }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Builds the refusal message. Two instances in sessions 2 and 3 read "open in 2 other users'
    /// sessions (session 2, session 3)"; the count is of processes, not of distinct sessions.
    /// </summary>
    private static UpdateResult OtherSessionBlockedResult(
        System.Collections.Generic.List<(int Pid, int Session)> others)
    {
        string who = others.Count == 1
            ? $"Lordalin is currently open in another user's session (session {others[0].Session})."
            : $"Lordalin is currently open in {others.Count} other users' sessions " +
              $"({string.Join(", ", others.Select(o => $"session {o.Session}"))}).";

        return new UpdateResult(UpdateStatus.Failed,
            who + "\r\n\r\n" +
            "The installer cannot close applications running in other users' sessions. " +
            "Proceeding would leave those users with a partially-updated installation " +
            "which may crash or produce inconsistent behaviour.\r\n\r\n" +
            "Ask the other user(s) to close Lordalin and then retry the update.");
    }

    /// <summary>
    /// Repeats the session check because both the manifest installer path and the GitHub path reach
    /// here before CheckAndApplyAsync's own check.
    /// </summary>
    private static async Task<UpdateResult> DownloadAndLaunchInstallerAsync(
        string installerUrl,
        string expectedSha256,
        string versionStr,
        IProgress<string>? progress,
        string? preserveSourceUrl = null)
    {
        // Bail before downloading the installer if Lordalin is open in another session.
        var others = GetOtherSessionInstances();
        if (others.Count > 0)
            return OtherSessionBlockedResult(others);

        // The file name is the last URL segment, percent-decoded: ".../Setup%201.exe" saves as
        // "Setup 1.exe". A source without '/', such as a backslash drive path, falls back to a
        // name built from the version.
        var fileName = installerUrl.Contains('/')
            ? Uri.UnescapeDataString(installerUrl[(installerUrl.LastIndexOf('/') + 1)..])
            : "BrivaRia_LordalinSetup-" + versionStr + ".exe";

        progress?.Report("Downloading installer for v" + versionStr + "…");
        Directory.CreateDirectory(InstallerTempDir);
        var installerPath = Path.Combine(InstallerTempDir, fileName);

        byte[] fileBytes;
        // The whole installer is read into memory before anything is written to disk.
        try { fileBytes = await FetchBytesAsync(installerUrl).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return new UpdateResult(UpdateStatus.Failed,
                "Installer download failed:\r\n" + installerUrl + "\r\n\r\nReason: " + StripInner(ex));
        }

        // An empty expected hash skips verification; the GitHub path always passes an empty hash.
        if (!string.IsNullOrEmpty(expectedSha256) &&
            !Sha256Bytes(fileBytes).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            return new UpdateResult(UpdateStatus.Failed,
                "Installer hash mismatch — update aborted.\r\nThe downloaded file may be corrupt or tampered with.");

        // An earlier download with the same file name is overwritten.
        await File.WriteAllBytesAsync(installerPath, fileBytes).ConfigureAwait(false);

        progress?.Report("Launching installer...");
        // /URL= preserves the update source across updates.
        var installerUrlArg = string.IsNullOrWhiteSpace(preserveSourceUrl)
            ? ""
            : " /URL=\"" + preserveSourceUrl.Replace("\"", "") + "\"";
        try
        {
            // Shell execution lets Windows handle any elevation prompt for the installer; a
            // cancelled prompt lands in the first catch below.
            Process.Start(new ProcessStartInfo(installerPath,
                "/SILENT /SUPPRESSMSGBOXES /update" + installerUrlArg)
            { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User clicked No on the UAC prompt.
            return new UpdateResult(UpdateStatus.Failed,
                "The UAC elevation request was cancelled.\r\n" +
                "Run Lordalin as Administrator and try again.");
        }
        catch (Exception ex)
        {
            // Any other launch failure is reported without exiting, so the app stays open.
            return new UpdateResult(UpdateStatus.Failed,
                "Could not launch installer:\r\n" + StripInner(ex));
        }

        // Show a clear notice before closing so the user knows what is happening
        progress?.Report("Installing Lordalin v" + versionStr + "... closing app.");

        // The wait cursor and DoEvents give the progress message a chance to show before the
        // process ends.
        System.Windows.Forms.Application.UseWaitCursor = true;
        System.Windows.Forms.Application.DoEvents();

        // Short pause so the user can read the closing notice; then the process exits so the
        // installer can replace its files.
        await Task.Delay(800).ConfigureAwait(false);
        Environment.Exit(0);

        // Environment.Exit ends the process above, so this result only satisfies the method's
        // return type.
        return new UpdateResult(UpdateStatus.RestartRequired,
            "Installing Lordalin v" + versionStr + "…", versionStr);
    }

    // ── GitHub release asset channel ────────────────────────────────────────────

    private static bool IsGitHubReleasesUrl(string url) =>
        url.StartsWith("https://api.github.com/repos/", StringComparison.OrdinalIgnoreCase) &&
        url.Contains("/releases", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the URL ends exactly with "/prerelease"; pre-releases are then included
    /// alongside normal releases.
    /// </summary>
    private static bool GitHubIncludePreRelease(string url) =>
        url.EndsWith("/prerelease", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ".../releases/prerelease" becomes ".../releases" for the actual API request; other URLs pass
    /// through unchanged.
    /// </summary>
    private static string GitHubApiUrl(string channelUrl) =>
        GitHubIncludePreRelease(channelUrl)
            ? channelUrl[..^"/prerelease".Length]
            : channelUrl;

    /// <summary>
    /// GitHub's API rejects requests without a User-Agent header. A non-success status throws via
    /// EnsureSuccessStatusCode, and a JSON null body yields an empty array.
    /// </summary>
    private static async Task<GitHubRelease[]> FetchGitHubReleasesAsync(string channelUrl)
    {
        var apiUrl = GitHubApiUrl(channelUrl);
        using var req = new System.Net.Http.HttpRequestMessage(HttpMethod.Get, apiUrl);
        req.Headers.Add("User-Agent", "Lordalin-Updater/1.0");
        req.Headers.Add("Accept", "application/vnd.github+json");
        var resp = await Http.SendAsync(req).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonSerializer.Deserialize<GitHubRelease[]>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Array.Empty<GitHubRelease>();
    }

    /// <summary>
    /// Skips drafts, skips pre-releases unless flagged, and requires at least one .exe asset. Tag
    /// "v2.1.0" gives version "2.1.0", and the second field carries the release page URL rather
    /// than a manifest.
    /// </summary>
    private static async Task<System.Collections.Generic.List<VersionInfo>> GetAvailableVersionsFromGitHubAsync(
        string channelUrl)
    {
        try
        {
            var includePreRelease = GitHubIncludePreRelease(channelUrl);
            var releases = await FetchGitHubReleasesAsync(channelUrl).ConfigureAwait(false);
            return releases
                .Where(r => !r.Draft && (includePreRelease || !r.PreRelease))
                .Where(r => (r.Assets ?? Array.Empty<GitHubAsset>())
                    .Any(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                .Select(r => new VersionInfo(
                    r.TagName?.TrimStart('v') ?? "",
                    r.HtmlUrl ?? ""))
                .Where(v => !string.IsNullOrWhiteSpace(v.Version))
                .OrderByDescending(v => Version.TryParse(v.Version, out var p) ? p : new Version(0, 0, 0, 0))
                .ToList();
        }
        catch { return new System.Collections.Generic.List<VersionInfo>(); }
    }

    /// <summary>
    /// Always updates through an installer asset; GitHub releases are never applied file by file.
    /// </summary>
    private static async Task<UpdateResult> CheckAndApplyViaGitHubAsync(
        string channelUrl,
        IProgress<string>? progress,
        bool dryRun,
        bool forceRefresh)
    {
        var includePreRelease = GitHubIncludePreRelease(channelUrl);
        progress?.Report("Checking GitHub for updates…");

        GitHubRelease[] releases;
        try { releases = await FetchGitHubReleasesAsync(channelUrl).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return new UpdateResult(UpdateStatus.NetworkUnavailable,
                "Cannot reach GitHub:\r\n" + GitHubApiUrl(channelUrl) + "\r\n\r\nReason: " + StripInner(ex));
        }

        // For each eligible release the first .exe asset is taken, and the highest parsable tag
        // wins; unparsable tags rank as 0.0.0.0.
        var best = releases
            .Where(r => !r.Draft && (includePreRelease || !r.PreRelease))
            .Select(r => (Release: r, Asset: (r.Assets ?? Array.Empty<GitHubAsset>())
                .FirstOrDefault(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Asset != null)
            .OrderByDescending(x => Version.TryParse(
                x.Release.TagName?.TrimStart('v'), out var v) ? v : new Version(0, 0, 0, 0))
            .FirstOrDefault();

        // With no candidate, FirstOrDefault returns the default tuple whose fields are null,
        // caught here.
        if (best.Release == null || best.Asset == null)
            return new UpdateResult(UpdateStatus.NetworkUnavailable,
                "No releases with an installer were found on GitHub.");

        var versionStr = best.Release.TagName?.TrimStart('v') ?? "";
        // The winning tag must parse, or the update fails rather than guessing a version.
        if (!Version.TryParse(versionStr, out var newVersion))
            return new UpdateResult(UpdateStatus.Failed,
                "Cannot parse version from GitHub tag: " + best.Release.TagName);

        // Unlike the manifest path there is no fallback to the assembly version; when the file
        // version is unknown, any release counts as newer.
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        Version? current = null;
        if (exePath is not null) Version.TryParse(FileVersionInfo.GetVersionInfo(exePath).FileVersion, out current);

        // Force refresh skips only this comparison, so an equal or older release is reinstalled.
        if (!forceRefresh && current is not null && newVersion <= current)
            return new UpdateResult(UpdateStatus.UpToDate,
                $"Running v{current.Major}.{current.Minor}.{current.Build} — GitHub has v{newVersion}.",
                newVersion.ToString());

        if (dryRun)
            return new UpdateResult(UpdateStatus.UpdateAvailable,
                $"Version {newVersion} is available on GitHub.", versionStr);

        progress?.Report($"Downloading Lordalin v{newVersion} installer…");
        // The channel URL, including any "/prerelease" marker, is passed on so the installer keeps
        // the same source.
        return await DownloadAndLaunchInstallerAsync(
            best.Asset.BrowserDownloadUrl,
            "",
            versionStr,
            progress,
            channelUrl).ConfigureAwait(false);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────────

    private static string ResolveInstallerUrl(string installerUrl, string manifestUrl)
    {
        // Absolute URL (covers GitHub release asset URLs used in installer_url manifests)
        if (installerUrl.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase) ||
            installerUrl.StartsWith("https://objects.githubusercontent.com/", StringComparison.OrdinalIgnoreCase))
            return installerUrl;

        // "sub/Setup%20X.exe" gives "Setup X.exe" and "C:\x\Setup.exe" gives "Setup.exe". Other
        // absolute URLs are also cut to their file name and then placed beside the manifest.
        var name = installerUrl.Contains('/')
            ? Uri.UnescapeDataString(installerUrl[(installerUrl.LastIndexOf('/') + 1)..])
            : installerUrl.Contains('\\')
                ? installerUrl[(installerUrl.LastIndexOf('\\') + 1)..]
                : installerUrl;

        if (manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            manifestUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            var lastSlash = manifestUrl.LastIndexOf('/');
            return (lastSlash >= 0 ? manifestUrl[..(lastSlash + 1)] : manifestUrl + "/") + name;
        }

        // For local manifests, "\\srv\share\m.json" with "Setup.exe" gives
        // "\\srv\share\Setup.exe". With no directory the bare name is returned, relative to the
        // current directory.
        var dir = manifestUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(new Uri(manifestUrl).LocalPath) ?? ""
            : Path.GetDirectoryName(manifestUrl) ?? "";

        return !string.IsNullOrEmpty(dir) ? Path.Combine(dir, name) : name;
    }

    /// <summary>
    /// Local paths are read from disk; everything else goes through the shared HttpClient.
    /// </summary>
    private static async Task<string> FetchTextAsync(string source)
    {
        if (IsLocalSource(source)) return await File.ReadAllTextAsync(ToLocalPath(source)).ConfigureAwait(false);
        return await Http.GetStringAsync(source).ConfigureAwait(false);
    }

    /// <summary>
    /// Same dispatch as FetchTextAsync, returning raw bytes for hashing and saving.
    /// </summary>
    private static async Task<byte[]> FetchBytesAsync(string source)
    {
        if (IsLocalSource(source)) return await File.ReadAllBytesAsync(ToLocalPath(source)).ConfigureAwait(false);
        return await Http.GetByteArrayAsync(source).ConfigureAwait(false);
    }

    private static bool IsLocalSource(string source) =>
        source.StartsWith("\\\\") ||
        source.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
        (source.Length >= 3 && source[1] == ':' && (source[2] == '/' || source[2] == '\\'));

    private static string ToLocalPath(string source) =>
        source.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : source;

    /// <summary>
    /// Only http(s) URLs ending in '/' are channels; the ".json/" exclusion stops a manifest
    /// address with a stray slash from being treated as a channel.
    /// </summary>
    private static bool IsChannelUrl(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return false;
        return url.EndsWith("/") && !url.EndsWith(".json/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ignores any redirect in the index; CheckAndApplyAsync follows redirects before calling here.
    /// </summary>
    private static async Task<string> DiscoverLatestManifestAsync(string baseUrl)
    {
        var versionsUrl = baseUrl.TrimEnd('/') + "/versions.json";
        var json = await Http.GetStringAsync(versionsUrl).ConfigureAwait(false);
        var index = JsonSerializer.Deserialize<VersionsIndex>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (index?.Versions is null || index.Versions.Length == 0)
            throw new InvalidDataException("versions.json is empty or could not be parsed.");

        // Unlike the listing, unparsable versions are skipped rather than ranked last. Ties keep
        // the earlier entry because the comparison is strictly greater.
        VersionEntry? best = null;
        Version? bestVer = null;

        foreach (var entry in index.Versions)
        {
            if (string.IsNullOrWhiteSpace(entry.Version) || string.IsNullOrWhiteSpace(entry.Manifest)) continue;
            if (!Version.TryParse(entry.Version, out var v)) continue;
            if (bestVer is null || v > bestVer) { best = entry; bestVer = v; }
        }

        if (best is null)
            throw new InvalidDataException("No valid version entries found in versions.json.");

        return baseUrl.TrimEnd('/') + "/" + best.Manifest.TrimStart('/');
    }

    /// <summary>
    /// The script waits for this process to exit, clears old backups, copies each deferred file
    /// with retries, records success or failure next to UpdateFlagPath, restarts the app and
    /// deletes itself.
    /// </summary>
    private static string BuildBatchScript(
        System.Collections.Generic.List<(string src, string dest)> files,
        string exePath, string newVersion)
    {
        var parentPid = Environment.ProcessId;
        var exeName   = Path.GetFileName(exePath);
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("@echo off");
        // Delayed expansion lets !_rN! read a retry counter updated inside the same parenthesised
        // line, which %_rN% would not.
        sb.AppendLine("setlocal enabledelayedexpansion");

        sb.AppendLine(":waitpid");
        // Both the process id and the executable name must match, so another program that later
        // reuses the id does not keep the script waiting.
        sb.AppendLine($"tasklist /fi \"pid eq {parentPid}\" 2>nul | find /i \"{exeName}\" >nul 2>&1");
        sb.AppendLine("if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto waitpid)");
        sb.AppendLine("set _err=0");

        foreach (var (_, dest) in files)
        {
            var bak = dest + ".bak";
            // Backups are deleted before copying, clearing ones left by the in-place pass.
            sb.AppendLine($"if exist \"{bak}\" del /f /q \"{bak}\"");
        }

        int idx = 0;
        foreach (var (src, dest) in files)
        {
            // Each file gets its own counter and label, so the labels stay unique: files 0 and 1
            // use :cp0 and :cp1.
            var n   = idx++;
            var dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
                sb.AppendLine($"if not exist \"{dir}\\\" md \"{dir}\"");
            sb.AppendLine($"set _r{n}=0");
            sb.AppendLine($":cp{n}");
            sb.AppendLine($"copy /y \"{src}\" \"{dest}\" >nul 2>&1");
            // A failed copy raises the counter and retries after one second. After the fifth
            // failure, when the counter reaches 5, _err is set and the script moves on to the next
            // file.
            sb.AppendLine($"if errorlevel 1 (set /a _r{n}+=1 & if !_r{n}! lss 5 (timeout /t 1 /nobreak >nul & goto cp{n}) else set _err=1)");
        }

        sb.AppendLine($"if \"%_err%\"==\"0\" (");
        // With no space before '>', the flag file holds just the version text without a trailing
        // space; '>' overwrites any previous flag.
        sb.AppendLine($"    echo {newVersion}> \"{UpdateFlagPath}\"");
        sb.AppendLine($") else (");
        sb.AppendLine($"    echo Update failed: one or more files could not be replaced. >> \"{UpdateFlagPath}.err\"");
        sb.AppendLine($")");

        sb.AppendLine($"start \"\" \"{exePath}\"");
        // %~f0 expands to the script's own full path, so the script removes itself after
        // relaunching the app.
        sb.AppendLine($"del \"%~f0\"");

        return sb.ToString();
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole, returning lowercase hex to
    /// match Sha256Bytes.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs  = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes an in-memory download, returning lowercase hex like Sha256File.
    /// </summary>
    private static string Sha256Bytes(byte[] data)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Unwraps a single level of AggregateException so messages show the underlying cause; other
    /// exceptions report their own message.
    /// </summary>
    private static string StripInner(Exception ex) =>
        ex is AggregateException && ex.InnerException is not null
            ? ex.InnerException.Message
            : ex.Message;

    // ── VersionInfo ──────────────────────────────────────────────────────────────

    public sealed record VersionInfo(string Version, string ManifestUrl);

    // ── Manifest model ───────────────────────────────────────────────────────────

    private sealed class UpdateManifest
    {
        /// <summary>
        /// Parsed leniently; an empty version makes the manifest count as empty.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// Any non-blank value switches CheckAndApplyAsync to installer mode and ignores the file
        /// list.
        /// </summary>
        [JsonPropertyName("installer_url")]
        public string InstallerUrl { get; set; } = "";

        /// <summary>
        /// Empty means the downloaded installer is not hash-checked.
        /// </summary>
        [JsonPropertyName("installer_sha256")]
        public string InstallerSha256 { get; set; } = "";

        [JsonPropertyName("files")]
        public ManifestEntry[]? Files { get; set; }
    }

    private sealed class ManifestEntry
    {
        /// <summary>
        /// Names are paths relative to the install folder, with '/' or the platform separator.
        /// </summary>
        [JsonPropertyName("name")]   public string Name   { get; set; } = "";
        [JsonPropertyName("url")]    public string Url    { get; set; } = "";
        /// <summary>
        /// Empty means the file is always downloaded and never verified.
        /// </summary>
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")]   public long   Size   { get; set; }
    }

    private sealed class VersionsIndex
    {
        [JsonPropertyName("versions")] public VersionEntry[]? Versions { get; set; }
        [JsonPropertyName("channel")]  public string?         Channel  { get; set; }
        /// <summary>
        /// When set, the index is treated as a pointer to another source, GitHub or a channel.
        /// </summary>
        [JsonPropertyName("redirect")] public string?         Redirect { get; set; }
    }

    private sealed class VersionEntry
    {
        [JsonPropertyName("version")]  public string Version  { get; set; } = "";
        [JsonPropertyName("manifest")] public string Manifest { get; set; } = "";
    }

    private sealed class GitHubRelease
    {
        /// <summary>
        /// A leading 'v' is stripped before parsing, so "v2.1.0" reads as 2.1.0.
        /// </summary>
        [JsonPropertyName("tag_name")]    public string?        TagName    { get; set; }
        [JsonPropertyName("html_url")]    public string?        HtmlUrl    { get; set; }
        /// <summary>
        /// Drafts are always excluded from listing and updating.
        /// </summary>
        [JsonPropertyName("draft")]       public bool           Draft      { get; set; }
        /// <summary>
        /// Pre-releases are considered only when the channel URL carries the "/prerelease" marker.
        /// </summary>
        [JsonPropertyName("prerelease")]  public bool           PreRelease { get; set; }
        [JsonPropertyName("assets")]      public GitHubAsset[]? Assets     { get; set; }
    }

    private sealed class GitHubAsset
    {
        /// <summary>
        /// Only names ending in ".exe" qualify a release, and the first such asset's download URL
        /// is fetched.
        /// </summary>
        [JsonPropertyName("name")]                 public string Name               { get; set; } = "";
        [JsonPropertyName("browser_download_url")] public string BrowserDownloadUrl { get; set; } = "";
    }
}
