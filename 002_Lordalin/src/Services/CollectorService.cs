/*
 * Creates and consumes single-use offline collection sessions. GenerateDownload makes a random
 * AES-256 key and IV, stores the key wrapped with machine-scope DPAPI in the CollectorSessions
 * table, and writes a ZIP kit holding session.dat with the raw key, a launcher, a readme and the
 * collector program. Import reads the layout that BuildPackage writes (magic bytes, a 36-character
 * session id, then AES-CBC ciphertext of a ZIP), finds the pending session, unwraps its key,
 * decrypts, and reads every entry as text. It then marks the session imported and maps the files
 * into a ServerCollectionData through BuildServerCollectionData and its parsers, which is saved
 * for later loading. EnsureSchema must have run before any session row is read or written;
 * GenerateDownload and Import call it themselves.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lordalin.Models;

namespace Lordalin.Services;

public static class CollectorService
{
    // Session database
    // The console's own SQLite file (encrypted), wherever AuditService keeps it.
    private static string DbPath => AuditService.DbPath;

    /// <summary>
    /// Opens a new connection from AuditService's connection string on every call; each caller
    /// disposes it with using, so no connection is shared between the helpers below.
    /// </summary>
    private static Microsoft.Data.Sqlite.SqliteConnection OpenDb()
    {
        var conn = new Microsoft.Data.Sqlite.SqliteConnection(AuditService.SqliteConnStr);
        conn.Open();
        return conn;
    }

    // ── Schema ────────────────────────────────────────────────────────────────

    public static void EnsureSchema()
    {
        // Any failure here, such as an unreachable database, is swallowed, so callers go on as if
        // the table exists; LoadSessions then returns an empty list, and SaveSession throws.
        try
        {
            // The folder must exist before SQLite can create the database file on first run; the
            // null-forgiving operator assumes DbPath always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            using var conn = OpenDb();
            using var cmd  = conn.CreateCommand();
            // SessionId holds the GUID text and is the key for every lookup; AesKey holds the
            // DPAPI-wrapped bytes, not the raw key; CreatedAt and ImportedAt hold round-trip "o"
            // strings, and a NULL ImportedAt is what marks a session as still pending.
            cmd.CommandText =
                @"CREATE TABLE IF NOT EXISTS CollectorSessions (
    SessionId    TEXT PRIMARY KEY,
    AesKey       BLOB NOT NULL,
    AesIv        BLOB NOT NULL,
    CreatedAt    TEXT NOT NULL,
    ImportedAt   TEXT,
    Hostname     TEXT,
    Roles        TEXT,
    OsVersion    TEXT,
    CollectorLog TEXT
);";
            cmd.ExecuteNonQuery();

            // Idempotent column add — no-op if column already exists
            try
            {
                // Tables created before CollectorLog was part of the CREATE statement gain the
                // column here; on a table that already has it the ALTER fails with a
                // duplicate-column error, which the inner catch ignores, so running this on every
                // call does no harm.
                using var alter = conn.CreateCommand();
                alter.CommandText = "ALTER TABLE CollectorSessions ADD COLUMN CollectorLog TEXT;";
                alter.ExecuteNonQuery();
            }
            catch { /* column already exists */ }
        }
        catch { /* DB not yet ready — safe to skip */ }
    }

    // ── Session DB helpers ────────────────────────────────────────────────────

    public static List<CollectorSession> LoadSessions()
    {
        // Returns sessions newest first; because CreatedAt is stored as an ISO 8601 "o" string,
        // sorting the text gives chronological order. Any error, from a missing table to an
        // unparsable date, ends the read and returns whatever rows were read so far, which may be
        // none.
        var list = new List<CollectorSession>();
        try
        {
            using var conn = OpenDb();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = @"SELECT SessionId,AesKey,AesIv,CreatedAt,ImportedAt,Hostname,Roles,OsVersion,CollectorLog FROM CollectorSessions ORDER BY CreatedAt DESC;";
            using var r = cmd.ExecuteReader();
            // Reader ordinals follow the column order of the SELECT; the nullable columns are
            // tested with IsDBNull before reading, and the BLOB columns come back as byte arrays.
            while (r.Read())
                list.Add(new CollectorSession
                {
                    SessionId    = r.GetString(0),
                    AesKey       = (byte[])r.GetValue(1),
                    AesIv        = (byte[])r.GetValue(2),
                    CreatedAt    = DateTime.Parse(r.GetString(3)),
                    ImportedAt   = r.IsDBNull(4)  ? null : DateTime.Parse(r.GetString(4)),
                    Hostname     = r.IsDBNull(5)  ? null : r.GetString(5),
                    Roles        = r.IsDBNull(6)  ? null : r.GetString(6),
                    OsVersion    = r.IsDBNull(7)  ? null : r.GetString(7),
                    CollectorLog = r.IsDBNull(8)  ? null : r.GetString(8),
                });
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Writes a full row with INSERT OR REPLACE keyed on SessionId; CollectorLog is not in the
    /// column list, so replacing an existing row leaves that column NULL. Errors are not caught
    /// here, so a failure stops GenerateDownload before any ZIP entry is written.
    /// </summary>
    private static void SaveSession(CollectorSession s)
    {
        using var conn = OpenDb();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT OR REPLACE INTO CollectorSessions
(SessionId,AesKey,AesIv,CreatedAt,ImportedAt,Hostname,Roles,OsVersion)
VALUES($sid,$key,$iv,$ca,$ia,$host,$roles,$os);";
        cmd.Parameters.AddWithValue("$sid",   s.SessionId);
        cmd.Parameters.AddWithValue("$key",   s.AesKey);
        cmd.Parameters.AddWithValue("$iv",    s.AesIv);
        // The "o" round-trip format lets LoadSessions parse the value back and keeps text order
        // equal to time order.
        cmd.Parameters.AddWithValue("$ca",    s.CreatedAt.ToString("o"));
        // The cast to object lets the null-coalescing operator mix a string with DBNull.Value,
        // which the provider stores as SQL NULL.
        cmd.Parameters.AddWithValue("$ia",    s.ImportedAt?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$host",  s.Hostname  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$roles", s.Roles     ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$os",    s.OsVersion ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stamps ImportedAt with the current UTC time, which is what makes a second Import of the same
    /// package fail its single-use check, and stores the manifest fields and collector log for
    /// display. If no row has this SessionId the UPDATE changes nothing and no error is raised.
    /// </summary>
    private static void MarkImported(string sessionId, string hostname, string roles,
        string os, string? log)
    {
        using var conn = OpenDb();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText =
            @"UPDATE CollectorSessions
SET ImportedAt=$ia, Hostname=$host, Roles=$roles, OsVersion=$os, CollectorLog=$log
WHERE SessionId=$sid;";
        cmd.Parameters.AddWithValue("$ia",    DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$host",  hostname);
        cmd.Parameters.AddWithValue("$roles", roles);
        cmd.Parameters.AddWithValue("$os",    os);
        cmd.Parameters.AddWithValue("$log",   log ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$sid",   sessionId);
        cmd.ExecuteNonQuery();
    }

    // ── Delete a pending session ──────────────────────────────────────────────

    public static void DeleteSession(string sessionId)
    {
        // Deleting an id that does not exist changes no rows; all database errors are swallowed,
        // so the caller gets no feedback either way.
        try
        {
            using var conn = OpenDb();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM CollectorSessions WHERE SessionId=$sid;";
            cmd.Parameters.AddWithValue("$sid", sessionId);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    // ── Generate download ─────────────────────────────────────────────────────

    /// <summary>Creates a new session and writes the collector ZIP package to <paramref name="destPath"/>.</summary>
    public static CollectorSession GenerateDownload(string destPath)
    {
        // Run first because SaveSession below does not catch errors and needs the table to exist.
        EnsureSchema();

        // 32 random bytes give an AES-256 key; 16 bytes are one AES block, the IV size CBC mode
        // requires.
        var key  = RandomNumberGenerator.GetBytes(32);   // AES-256
        var iv   = RandomNumberGenerator.GetBytes(16);   // CBC IV
        // The "D" format always yields 36 characters (32 hex digits and 4 hyphens); BuildPackage
        // and Import depend on that fixed width to find where the ciphertext starts.
        var sid  = Guid.NewGuid().ToString("D");
        var now  = DateTime.UtcNow;

        // Wrap AES key with DPAPI (scope: LocalMachine)
        var wrappedKey = ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine);

        // Only the wrapped key is stored in the session row; with LocalMachine scope, the
        // Unprotect call in Import works only on the machine that did this wrap.
        var session = new CollectorSession
        {
            SessionId = sid,
            AesKey    = wrappedKey,
            AesIv     = iv,
            CreatedAt = now,
        };
        // The row is saved before the ZIP is built, so if writing the package fails afterwards a
        // pending session remains and can be removed with DeleteSession.
        SaveSession(session);

        // ── Build session.dat (plaintext JSON header) ──────────────────────
        var header = new
        {
            sessionId = sid,
            aesKey    = Convert.ToBase64String(key),   // plaintext for collector to decrypt
            aesIv     = Convert.ToBase64String(iv),
            createdAt = now.ToString("o"),
        };
        // No naming policy is set, so the JSON field names are exactly the anonymous property
        // names (sessionId, aesKey, aesIv, createdAt), and key and IV appear as Base64 text.
        var sessionDatJson = JsonSerializer.Serialize(header, new JsonSerializerOptions
        { WriteIndented = true });

        // ── Locate the dedicated collector binary in the app directory ─────
        var appDir      = AppContext.BaseDirectory;
        // The presence of this file next to the running program decides which branch below builds
        // the kit: the single dedicated executable, or a copy of the whole program folder.
        var collectorExe = Path.Combine(appDir, "Lordalin_Collector_SFE.exe");
        var hasCollector = File.Exists(collectorExe);

        // Both sets are used only in the fallback branch, and both compare without regard to case;
        // Path.GetExtension returns the text after the last dot, so a file such as "data.db-wal"
        // yields ".db-wal" and is skipped.
        var excludedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".pdb", ".log", ".db", ".db-wal", ".db-shm", ".tmp", ".err", ".flag" };
        var excludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "session.dat", "CHANGELOG.txt", "Lordalin_Collector_SFE.exe" };

        // ── Bundle into ZIP ────────────────────────────────────────────────
        using var zipStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);
        // FileMode.Create truncates any existing file at destPath. The usings dispose in reverse
        // order, so the archive writes its central directory into the stream before the stream
        // closes when the method returns.
        using var zip        = new ZipArchive(zipStream, ZipArchiveMode.Create);

        // session.dat at root (plaintext)
        WriteZipEntry(zip, "session.dat", Encoding.UTF8.GetBytes(sessionDatJson));

        // Collector launcher bat and readme
        WriteZipEntry(zip, "Run-Collector.bat", Encoding.UTF8.GetBytes(LauncherBat));
        // The launcher and readme text come from the LauncherBat and ReadmeTxt constants at the
        // end of the class, written as UTF-8.
        WriteZipEntry(zip, "README.txt", Encoding.UTF8.GetBytes(ReadmeTxt));

        // Include the collector executable
        if (hasCollector)
        {
            // The entry name differs from the source file name, so the kit always contains the
            // name the launcher and README call; NoCompression stores the executable as is.
            var entry = zip.CreateEntry("Lordalin_Collector.exe", CompressionLevel.NoCompression);
            using var entryStream = entry.Open();
            using var srcStream   = File.OpenRead(collectorExe);
            srcStream.CopyTo(entryStream);
        }
        else
        {
            // Fallback: bundle the app directory (dev/debug scenario)
            foreach (var file in Directory.GetFiles(appDir))
            {
                // Directory.GetFiles lists only the top level of the program folder, so no
                // subfolder content goes into the fallback kit.
                var fileName = Path.GetFileName(file);
                var ext      = Path.GetExtension(fileName);
                if (excludedNames.Contains(fileName) || excludedExtensions.Contains(ext))
                    continue;

                string entryName;
                // The main program files are renamed so the kit always starts
                // Lordalin_Collector.exe, which is what Run-Collector.bat and the README call; the
                // runtimeconfig and deps files must follow the same rename for the host to find
                // them.
                if (fileName.Equals("Lordalin.exe", StringComparison.OrdinalIgnoreCase))
                    entryName = "Lordalin_Collector.exe";
                else if (fileName.Equals("Lordalin.runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
                    entryName = "Lordalin_Collector.runtimeconfig.json";
                else if (fileName.Equals("Lordalin.deps.json", StringComparison.OrdinalIgnoreCase))
                    entryName = "Lordalin_Collector.deps.json";
                else
                    entryName = fileName;

                // In Create mode only one entry can be open at a time; both streams are disposed
                // at the end of each loop pass, which closes the entry before the next
                // CreateEntry.
                using var entryStream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                using var srcStream   = File.OpenRead(file);
                srcStream.CopyTo(entryStream);
            }
        }

        // The audit record carries the session id so later import records can be matched to this
        // download.
        AuditService.Log("CollectorDownload", sid, $"Collector package generated: {Path.GetFileName(destPath)}", true);
        // The returned session holds the wrapped key, not the raw one, matching what was saved in
        // the database.
        return session;
    }

    /// <summary>
    /// The using disposes the entry stream when the method ends, completing the entry so the next
    /// CreateEntry call can proceed.
    /// </summary>
    private static void WriteZipEntry(ZipArchive zip, string name, byte[] data)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(data);
    }

    // ── Import package ────────────────────────────────────────────────────────

    public class ImportResult
    {
        /// <summary>
        /// Success starts false and stays false unless the import reaches its end; any Fail call
        /// sets it back to false and fills Error.
        /// </summary>
        public bool                                         Success        { get; set; }
        public ServerCollectionData?                        CollectionData { get; set; }
        public string                                       Error          { get; set; } = "";
        public string                                       Hostname       { get; set; } = "";
        public string                                       Roles          { get; set; } = "";
        public string                                       OsVersion      { get; set; } = "";
        public string                                       SessionId      { get; set; } = "";
        /// <summary>
        /// Filled with every archive entry, keyed by its full path without regard to case, even
        /// when the import later fails on a missing manifest.
        /// </summary>
        public Dictionary<string, string>                   Files          { get; set; } = new(); // path→text for preview
        /// <summary>
        /// The default matches the NormalizeRole fallback, so a failed import still reports "MGMT".
        /// </summary>
        public string                                       NormalizedRole { get; set; } = "MGMT";  // normalised PKI role
    }

    /// <summary>Decrypt and validate a .lordalinpkg file.</summary>
    public static ImportResult Import(string pkgPath)
    {
        // Every step sits inside one try block, so errors from file reads, DPAPI, decryption, ZIP
        // or JSON end in Fail with the exception text instead of propagating; the same result
        // object is returned on every path.
        var result = new ImportResult();
        try
        {
            EnsureSchema();
            // The whole file is read into memory; its layout must match BuildPackage: 11 ASCII
            // magic bytes, 36 ASCII id bytes, then ciphertext, so anything shorter than 11 + 37 =
            // 48 bytes is rejected before the magic comparison.
            var rawBytes = File.ReadAllBytes(pkgPath);

            // Minimum: magic + 36-char GUID + 1+ encrypted bytes
            if (rawBytes.Length < Magic.Length + 37)
                return Fail(result, "File is not a valid Lordalin collection package.");

            // Validate magic prefix
            for (int i = 0; i < Magic.Length; i++)
                if (rawBytes[i] != Magic[i])
                    return Fail(result, "Invalid package header — not an Lordalin collection package.");

            // Extract SessionId (36 chars after magic)
            string sid = Encoding.ASCII.GetString(rawBytes, Magic.Length, 36);
            // Set before the lookup so even a failed result reports which session id the package
            // carried; non-ASCII bytes decode as '?' and then match no stored id.
            result.SessionId = sid;

            // Lookup session
            var session = LoadSessions().FirstOrDefault(s => s.SessionId == sid);
            // LoadSessions reads every row and swallows database errors, so an unreadable database
            // also ends up here as "not found".
            if (session is null)
                return Fail(result, $"Session {sid} not found. The package does not match any pending collector download.");
            // A non-null ImportedAt, written by MarkImported, means the package was already
            // consumed.
            if (session.ImportedAt is not null)
            {
                // With the debug flag set, a consumed session is let through and only the first 8
                // characters of its id are logged.
                if (Lordalin.Helpers.DebugFlags.AllowReimport)
                    AppLogger.Verbose($"DebugFlags.AllowReimport: bypassing single-use guard for session {sid[..8]}… " +
                                      $"(originally imported {session.ImportedAt:yyyy-MM-dd HH:mm} UTC).");
                else
                    return Fail(result, $"This package has already been imported on {session.ImportedAt:yyyy-MM-dd HH:mm} UTC. Each collector package is single-use.");
            }

            // Decrypt ZIP
            int encOffset = Magic.Length + 36;
            // The ciphertext starts at byte 11 + 36 = 47 and runs to the end of the file.
            var encData   = rawBytes.AsSpan(encOffset).ToArray();
            // Unwrapping needs the same machine scope used in GenerateDownload; on any other
            // machine this throws and the catch turns it into a failed result.
            var key       = ProtectedData.Unprotect(session.AesKey, null, DataProtectionScope.LocalMachine);
            // A wrong key or damaged ciphertext most often fails the PKCS7 padding check here;
            // otherwise the ZIP reader below rejects the bytes. Both throw into the catch.
            var zipBytes  = AesDecrypt(encData, key, session.AesIv);

            using var zipStream = new MemoryStream(zipBytes);
            // The archive is read entirely from the decrypted bytes in memory; nothing is written
            // to disk.
            using var archive   = new ZipArchive(zipStream, ZipArchiveMode.Read);

            // Ingest all files into dictionary
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every entry is decoded as UTF-8 text, including empty directory entries; names are
            // compared without regard to case, so a later entry whose name differs only in case
            // replaces an earlier one.
            foreach (var ze in archive.Entries)
            {
                using var s = ze.Open();
                using var r = new StreamReader(s, Encoding.UTF8);
                files[ze.FullName] = r.ReadToEnd();
            }
            // Files is assigned before the manifest check so a caller can still preview what
            // arrived when the manifest is missing.
            result.Files = files;

            // Parse manifest
            if (!files.TryGetValue("manifest.json", out var manifestJson))
                return Fail(result, "Package is missing manifest.json — the collection may be incomplete.");

            // A manifest that is not valid JSON, or is the literal null, throws into the catch;
            // GetValue<string> below also throws if a field holds a non-string value.
            var manifest = JsonNode.Parse(manifestJson)!;
            // A missing hostname becomes "(unknown)", and that text is also what MarkImported
            // stores and RegisterServerFromImport registers.
            result.Hostname  = manifest["hostname"]?.GetValue<string>() ?? "(unknown)";
            result.Roles     = manifest["roles"]?.GetValue<string>()    ?? "";
            result.OsVersion = manifest["osVersion"]?.GetValue<string>() ?? "";

            // Extract embedded collector log
            files.TryGetValue("collector.log", out var collectorLog);

            // Mark session consumed — store hostname, roles, OS, and collector log for display
            MarkImported(sid, result.Hostname, result.Roles, result.OsVersion, collectorLog);

            // Success is set before the mapping steps; an exception from them reaches the catch,
            // which sets it back to false.
            result.Success = true;

            // Map collected files → ServerCollectionData for the scanner pipeline
            var csData = BuildServerCollectionData(
                result.Hostname, result.Roles, result.Files);
            // The same collection object is returned to the caller and serialised by
            // PersistScanData below.
            result.CollectionData = csData;

            // Normalise the PKI role string from the raw manifest roles
            result.NormalizedRole = NormalizeRole(result.Roles);

            // Auto-register the server so it appears in PkiServer in Settings
            RegisterServerFromImport(result.Hostname, result.Roles);

            // Persist the parsed scan data so it can be loaded later without re-importing.
            PersistScanData(result.Hostname, result.NormalizedRole, csData);

            // Written only when every earlier step finished without an exception.
            AuditService.Log("CollectorImport", sid,
                $"Imported collection from {result.Hostname} ({result.Roles})", true);
        }
        catch (Exception ex)
        {
            // The return value is not needed here because Fail changes the result object that the
            // method returns below.
            Fail(result, $"Import failed: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Changes the given result and returns it, so a check can end Import in one statement with
    /// return Fail(...).
    /// </summary>
    private static ImportResult Fail(ImportResult r, string msg)
    {
        r.Success = false;
        r.Error   = msg;
        return r;
    }

    /// <summary>Normalises a raw role string from the collector manifest to a clean PKI role key.</summary>
    private static string NormalizeRole(string roles)
    {
        // Collector sends combined strings like "Issuing CA, NDES, IIS, HTTP Server"
        if (roles.Contains("CA",    StringComparison.OrdinalIgnoreCase)) return "Issuing CA";
        // The first match wins, in the order CA, OCSP, CDP, CEWS, CEPS, NDES, using
        // case-insensitive substring tests; for example "Issuing CA, NDES, IIS" gives "Issuing
        // CA", "OCSP, IIS" gives "OCSP", and "IIS" gives "MGMT".
        if (roles.Contains("OCSP",  StringComparison.OrdinalIgnoreCase)) return "OCSP";
        if (roles.Contains("CDP",   StringComparison.OrdinalIgnoreCase)) return "CDP";
        if (roles.Contains("CEWS",  StringComparison.OrdinalIgnoreCase)) return "CEWS";
        if (roles.Contains("CEPS",  StringComparison.OrdinalIgnoreCase)) return "CEPS";
        if (roles.Contains("NDES",  StringComparison.OrdinalIgnoreCase)) return "NDES";
        // Also the result for an empty roles string.
        return "MGMT";
    }

    /// <summary>Adds or updates the hostname/role in the settings PkiServers dict so the
    /// Assessment tab detects the server without a manual Settings visit.</summary>
    private static void RegisterServerFromImport(string hostname, string roles)
    {
        // A hostname already in the settings keeps its stored role; only a new one is saved with
        // the detected role. The source tag is written on every import, and all errors are
        // swallowed so the import result does not depend on the settings store.
        try
        {
            var detectedRole = NormalizeRole(roles);
            var servers      = AppSettings.LoadPkiServers();
            if (!servers.ContainsKey(hostname))
                AppSettings.SavePkiServer(hostname, detectedRole);
            AppSettings.SavePkiServerSource(hostname, "OfflineCollector");
        }
        catch { }
    }

    /// <summary>
    /// Serialises the fully-parsed scan data and stores it as offline collection data
    /// for the given host and role.
    /// </summary>
    private static void PersistScanData(string hostname, string role, ServerCollectionData data)
    {
        try
        {
            // Default serializer options apply, so property names are written exactly as declared
            // on ServerCollectionData, without indentation.
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented         = false,   // compact
            });
            // Stored under hostname and normalised role; a failure is ignored and the import still
            // counts as successful.
            AuditService.SaveOfflineCollectionData(hostname, role, json);
        }
        catch { /* non-critical */ }
    }

    internal static ServerCollectionData BuildServerCollectionData(
        string hostname, string roles, Dictionary<string, string> files)
    {
        // Each block below reads one optional file from the archive by its forward-slash path; a
        // missing file leaves the defaults, and most blocks catch their own parse errors so one
        // bad file does not stop the others.
        var d = new ServerCollectionData
        {
            Hostname = hostname,
            Role     = NormalizeRole(roles), // use normalized role for scanner detection
        };

        // OS / system info
        if (files.TryGetValue("system/system_info.json", out var sysInfoJson))
        {
            // Each value must be a JSON string; a number or other type throws, and the catch
            // leaves that field and the ones after it at their defaults.
            try
            {
                var si  = JsonNode.Parse(sysInfoJson);
                d.OsBuildNumber       = si?["osBuild"]?.GetValue<string>()      ?? "";
                d.OsProductName       = si?["osCaption"]?.GetValue<string>()    ?? "";
                d.OsInstallationType  = si?["installationType"]?.GetValue<string>() ?? "";
                d.CollectedAt         = si?["collectedAt"]?.GetValue<string>()  ?? "";
            }
            catch { }
        }

        // Local administrators (may be empty)
        if (files.TryGetValue("system/local_admins.txt", out var adminsText)
            && !string.IsNullOrWhiteSpace(adminsText))
        {
            // Skip the header lines from net localgroup output
            bool inSection = false;
            // Matches the net localgroup layout: lines before the dashed separator are headers,
            // every non-blank line after it is a member, and the "The command completed" line ends
            // the list; for example the lines "-----", "Administrator", "CORP\Admins", "The
            // command completed successfully." add two members.
            foreach (var line in adminsText.Split('\n'))
            {
                var trimmed = line.TrimEnd('\r').Trim();
                if (trimmed.StartsWith("---")) { inSection = true; continue; }
                if (inSection && trimmed.Length > 0)
                {
                    if (trimmed.StartsWith("The command completed", StringComparison.OrdinalIgnoreCase))
                        break;
                    d.LocalAdministratorMembers.Add(trimmed);
                }
            }
        }

        // bool.TryParse accepts "True" or "false" in any case after trimming; any other text
        // leaves PartOfDomain unchanged.
        if (files.TryGetValue("system/part_of_domain.txt", out var partDomain)
            && !string.IsNullOrWhiteSpace(partDomain)
            && bool.TryParse(partDomain.Trim(), out var isPartDomain))
            d.PartOfDomain = isPartDomain;

        // last_hotfix.txt — simple text date string
        if (files.TryGetValue("system/last_hotfix.txt", out var hotfixText)
            && !string.IsNullOrWhiteSpace(hotfixText))
            d.LastHotfixInstallDate = hotfixText.Trim();

        // cdp_files.txt — list of CDP web-root filenames
        if (files.TryGetValue("system/cdp_files.txt", out var cdpText)
            && !string.IsNullOrWhiteSpace(cdpText))
        {
            // Each non-blank trimmed line is one file name; Trim also removes the carriage return
            // of CRLF line endings.
            foreach (var line in cdpText.Split('\n'))
            {
                var trimmed = line.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    d.CdpWebRootFiles.Add(trimmed);
            }
        }

        // secedit_local.inf — security policy parsing
        if (files.TryGetValue("system/secedit_local.inf", out var seceditText)
            && !string.IsNullOrWhiteSpace(seceditText))
        {
            // Tracks the current [Section] header; lines without '=' or starting with '=' are
            // skipped because eqIdx is -1 or 0.
            var currentSection = "";
            foreach (var line in seceditText.Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed;
                    continue;
                }

                var eqIdx = trimmed.IndexOf('=');
                if (eqIdx <= 0) continue;
                
                var key = trimmed[..eqIdx].Trim();
                var val = trimmed[(eqIdx + 1)..].Trim();

                if (currentSection.Equals("[System Access]", StringComparison.OrdinalIgnoreCase))
                {
                    // Only integer values count in this section; for example "LockoutBadCount = 5"
                    // sets the threshold to 5, and a non-numeric value is ignored.
                    if (int.TryParse(val, out var intVal))
                    {
                        if (key.Equals("LockoutBadCount", StringComparison.OrdinalIgnoreCase))
                            d.LocalLockoutThreshold = intVal;
                        else if (key.Equals("LockoutDuration", StringComparison.OrdinalIgnoreCase))
                            d.LocalLockoutDurationMin = intVal;
                    }
                }
                else if (currentSection.Equals("[Privilege Rights]", StringComparison.OrdinalIgnoreCase))
                {
                    // The right lists are comma-separated with empty items dropped, so
                    // "SeDenyNetworkLogonRight = UserA, ,UserB" adds "UserA" and "UserB"; rights
                    // other than the four below are ignored.
                    var users = val.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    if (users.Length > 0)
                    {
                        if (key.Equals("SeDenyInteractiveLogonRight", StringComparison.OrdinalIgnoreCase))
                            d.SeDenyInteractiveLogonRight.AddRange(users);
                        else if (key.Equals("SeDenyNetworkLogonRight", StringComparison.OrdinalIgnoreCase))
                            d.SeDenyNetworkLogonRight.AddRange(users);
                        else if (key.Equals("SeDenyRemoteInteractiveLogonRight", StringComparison.OrdinalIgnoreCase))
                            d.SeDenyRemoteInteractiveLogonRight.AddRange(users);
                        else if (key.Equals("SeAssignPrimaryTokenPrivilege", StringComparison.OrdinalIgnoreCase))
                            d.SeAssignPrimaryTokenPrivilege.AddRange(users);
                    }
                }
            }
        }

        // iis/applicationHost.config — double escaping check
        if (d.IisAllowDoubleEscaping == -1 && files.TryGetValue("iis/applicationHost.config", out var appHostXml) 
            && !string.IsNullOrEmpty(appHostXml) && !appHostXml.StartsWith("("))
        {
            // Runs only while the value is still -1 and the text does not start with "(", which is
            // treated as not being a config file. The attribute is read from the root element's
            // system.webServer/security/requestFiltering path: "true" in any case gives 1, any
            // other value or a missing attribute gives 0, and XML that fails to parse leaves -1.
            try
            {
                var xdoc = System.Xml.Linq.XDocument.Parse(appHostXml);
                var attr = xdoc.Root?.Element("system.webServer")?.Element("security")?.Element("requestFiltering")?.Attribute("allowDoubleEscaping");
                if (attr != null)
                {
                    d.IisAllowDoubleEscaping = attr.Value.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                }
                else
                {
                    d.IisAllowDoubleEscaping = 0; // Default is false/not present
                }
            }
            catch { }
        }

        // system/windows_features.json → InstalledFeatureNames + InstalledProducts
        // Format: [{ "Name": "AD-Certificate", "DisplayName": "Active Directory Certificate Services" }, ...]
        if (files.TryGetValue("system/windows_features.json", out var featJson))
        {
            try
            {
                // Name and DisplayName are added to separate lists without de-duplication; a file
                // whose root is not an array throws into the catch.
                var featArr = JsonNode.Parse(featJson)?.AsArray();
                if (featArr != null)
                {
                    foreach (var f in featArr)
                    {
                        var name        = f?["Name"]?.GetValue<string>()        ?? "";
                        var displayName = f?["DisplayName"]?.GetValue<string>() ?? "";
                        if (!string.IsNullOrEmpty(name))        d.InstalledFeatureNames.Add(name);
                        if (!string.IsNullOrEmpty(displayName)) d.InstalledProducts.Add(displayName);
                    }
                }
            }
            catch { }
        }

        // registry/*.json → flat RegStrings/RegDWords dictionaries
        // Each JSON file is a dict of { "HKLM\SOFTWARE\X": { "ValueName": "VALUE", ... } }
        if (files.TryGetValue("registry/security.json", out var regSecJson))
        {
            // This file uses the flat hive-path format; the files in the loop below use the nested
            // format handled by ParseRecursiveRegistryNode.
            ParseFlatRegistryJson(regSecJson, d);
        }
        // Each nested registry file is parsed under the HKLM-relative root path chosen by the
        // switch for its name, so keys inside it become paths below that root.
        foreach (var fileKey in new[] {
            "registry/cryptography.json", "registry/certsvc_config.json", "registry/schannel.json", "registry/iis.json", "registry/ocsp.json", "registry/ndes.json", "registry/ces.json" })
        {
            if (files.TryGetValue(fileKey, out var dynRegJson))
            {
                var rootPath = fileKey switch {
                    "registry/cryptography.json" => @"SOFTWARE\Microsoft\Cryptography",
                    "registry/certsvc_config.json" => @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration",
                    "registry/schannel.json" => @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL",
                    "registry/iis.json" => @"SOFTWARE\Microsoft\InetStp",
                    "registry/ocsp.json" => @"SYSTEM\CurrentControlSet\Services\OCSPSvc",
                    "registry/ndes.json" => @"SOFTWARE\Microsoft\Cryptography\MSCEP",
                    "registry/ces.json" => @"SOFTWARE\Microsoft\CES",
                    _ => ""
                };
                if (!string.IsNullOrEmpty(rootPath))
                {
                    try
                    {
                        // A JSON literal null gives a null node and adds nothing; invalid JSON is
                        // caught per file, so the remaining files in the list are still parsed.
                        var node = JsonNode.Parse(dynRegJson);
                        if (node != null) ParseRecursiveRegistryNode(node, rootPath, d);
                    }
                    catch { }
                }
            }
        }

        // system/services.json → DisplayName values appended to InstalledProducts.
        if (files.TryGetValue("system/services.json", out var svcJson))
        {
            try
            {
                // Service display names are added only when not already present; List.Contains
                // compares with case here, unlike the installed-products block further down.
                var svcArr = JsonNode.Parse(svcJson)?.AsArray();
                if (svcArr != null)
                    foreach (var svc in svcArr)
                    {
                        var displayName = svc?["DisplayName"]?.GetValue<string>() ?? "";
                        if (!string.IsNullOrEmpty(displayName) && !d.InstalledProducts.Contains(displayName))
                            d.InstalledProducts.Add(displayName);
                    }
            }
            catch { }
        }

        // gpo/gpo_settings.json → AppliedGpos and LocalPolicySettings
        if (files.TryGetValue("gpo/gpo_settings.json", out var gpoJson)
            && !string.IsNullOrEmpty(gpoJson) && !gpoJson.StartsWith("("))
        {
            try
            {
                // A root that is not a JSON object throws into the catch, and the GPO lists,
                // policy settings and audit flags all stay at their defaults.
                var gpoRoot = JsonNode.Parse(gpoJson)?.AsObject();
                if (gpoRoot != null)
                {
                    // Applied GPO List
                    var appliedList = gpoRoot["AppliedGpos"]?.AsArray();
                    if (appliedList != null)
                    {
                        foreach (var gpoNode in appliedList)
                        {
                            // Order and Type must be JSON numbers; a value of another type throws
                            // and ends the whole GPO block, leaving the entries added up to that
                            // point.
                            var appliedEntry = new AppliedGpoEntry
                            {
                                Guid  = gpoNode?["Guid"]?.GetValue<string>() ?? "",
                                Name  = gpoNode?["Name"]?.GetValue<string>() ?? "",
                                Link  = gpoNode?["Link"]?.GetValue<string>() ?? "",
                                Order = gpoNode?["Order"]?.GetValue<int>() ?? 0,
                            };

                            var settingsList = gpoNode?["Settings"]?.AsArray();
                            if (settingsList != null)
                            {
                                foreach (var setNode in settingsList)
                                {
                                    appliedEntry.Settings.Add(new GpoRegistrySetting
                                    {
                                        Key       = setNode?["Key"]?.GetValue<string>() ?? "",
                                        ValueName = setNode?["ValueName"]?.GetValue<string>() ?? "",
                                        Type      = setNode?["Type"]?.GetValue<int>() ?? 0,
                                        Data      = setNode?["Data"]?.GetValue<string>() ?? "",
                                    });
                                }
                            }
                            
                            d.AppliedGpos.Add(appliedEntry);
                        }
                    }

                    // Local Policy (Registry.pol)
                    var localList = gpoRoot["LocalPolicySettings"]?.AsArray();
                    if (localList != null)
                    {
                        foreach (var setNode in localList)
                        {
                            d.LocalPolicySettings.Add(new GpoRegistrySetting
                            {
                                Key       = setNode?["Key"]?.GetValue<string>() ?? "",
                                ValueName = setNode?["ValueName"]?.GetValue<string>() ?? "",
                                Type      = setNode?["Type"]?.GetValue<int>() ?? 0,
                                Data      = setNode?["Data"]?.GetValue<string>() ?? "",
                            });
                        }
                    }

                    // Local Audit Groups (Classic Event Audit)
                    var tmplText = gpoRoot["LocalGptTmplContent"]?.GetValue<string>() ?? "";
                    // Both texts come from the same gpo_settings.json; a missing field counts as
                    // empty.
                    var csvText  = gpoRoot["LocalAuditCsvContent"]?.GetValue<string>() ?? "";

                    // Advanced auditing counts as present when the CSV text has any non-blank
                    // content, or when the template text contains the advanced-audit section
                    // header.
                    bool hasAdv = !string.IsNullOrWhiteSpace(csvText);
                    if (!hasAdv && !string.IsNullOrEmpty(tmplText) && tmplText.Contains("[Advanced Audit Policy Configuration]", StringComparison.OrdinalIgnoreCase))
                        hasAdv = true;

                    bool hasClassic = false;
                    if (!string.IsNullOrEmpty(tmplText))
                    {
                        // Scans only the [Event Audit] section of the template text; the first
                        // value above zero sets the flag and stops the scan. For example
                        // "AuditLogonEvents = 3" sets it, while a section where every value is 0
                        // leaves it false.
                        bool inEventAudit = false;
                        foreach (var lineRaw in tmplText.Split('\n'))
                        {
                            var line = lineRaw.Trim();
                            if (line.Equals("[Event Audit]", StringComparison.OrdinalIgnoreCase))
                            {
                                inEventAudit = true;
                                continue;
                            }
                            if (inEventAudit && line.StartsWith("["))
                                break; // Next section started

                            if (inEventAudit && line.Contains('='))
                            {
                                var eqIdx = line.IndexOf('=');
                                if (int.TryParse(line[(eqIdx + 1)..].Trim(), out int flagVal) && flagVal > 0)
                                {
                                    hasClassic = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Both flags are assigned only when the GPO root parsed as an object.
                    d.LocalPolicyHasClassicAudit  = hasClassic;
                    d.LocalPolicyHasAdvancedAudit = hasAdv;
                }
            }
            catch { }
        }

        // iis/apppool_accounts.json - flat dict { PoolName: ResolvedPrincipalString }
        if (files.TryGetValue("iis/apppool_accounts.json", out var iisAccountsRaw)
            && !string.IsNullOrEmpty(iisAccountsRaw) && !iisAccountsRaw.StartsWith("("))
        {
            try
            {
                // Accounts resolved by the collector are written first;
                // ParseApplicationHostPoolAccounts below adds only pools not yet present, so these
                // values win.
                var acctsJson = JsonNode.Parse(iisAccountsRaw)?.AsObject();
                if (acctsJson != null)
                    foreach (var kvp in acctsJson)
                        if (!string.IsNullOrEmpty(kvp.Key) && kvp.Value != null)
                            d.IisAppPoolAccounts[kvp.Key] = kvp.Value.GetValue<string>();
            }
            catch { }
        }

        // iis/applicationHost.config → app pool identities, app-to-pool map and site bindings
        if (files.TryGetValue("iis/applicationHost.config", out var ahRaw)
            && !string.IsNullOrEmpty(ahRaw) && !ahRaw.StartsWith("("))
        {
            // Called for any applicationHost.config that does not start with "(", and that call
            // sets IisInstalled before the XML is parsed.
            ParseApplicationHostPoolAccounts(ahRaw, d);
        }



        // iis/webconfigs.json → WebConfigFiles (path already HTTP URL or physical)
        if (files.TryGetValue("iis/webconfigs.json", out var wcJson))
        {
            try
            {
                // Keys are kept as they appear in the file; entries with an empty path or empty
                // content are skipped, and a repeated key replaces the earlier content.
                var wcObj = JsonNode.Parse(wcJson)?.AsObject();
                if (wcObj != null)
                    foreach (var kvp in wcObj)
                    {
                        var content = kvp.Value?.GetValue<string>() ?? "";
                        if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(content))
                            d.WebConfigFiles[kvp.Key] = content;
                    }
            }
            catch { }
        }

        // certutil/store_My.txt → CertificateEntries from certutil view
        if (files.TryGetValue("certutil/store_My.txt", out var myStore) && !string.IsNullOrEmpty(myStore))
        {
            // Only the personal "My" store is read, and the store name is recorded on each
            // certificate entry.
            ParseCertutilStoreText(myStore, "My", d);
        }

        // Enrollment endpoints snapshot + ACLs.
        if (files.TryGetValue("certutil/enrollment_servers.txt", out var enrolls)
            && !string.IsNullOrEmpty(enrolls) && !enrolls.StartsWith("("))
        {
            // Skipped when the text starts with "(", the same marker test used for the IIS files.
            ParseEnrollmentServerUrls(enrolls, d);
        }

        if (files.TryGetValue("system/ndes_cert_key_acls.txt", out var ndesAcls)
            && !string.IsNullOrEmpty(ndesAcls))
        {
            // Stored as raw text; no parsing is done here.
            d.NdesServiceCertKeyAcls = ndesAcls;
        }

        // registry/installed_products.json → InstalledProductEntries + InstalledProducts name list
        if (files.TryGetValue("registry/installed_products.json", out var instJson)
            && !string.IsNullOrEmpty(instJson))
        {
            try
            {
                // Names are compared without regard to case in both lists, so a product already
                // added from features or services, even with different casing, is not added again.
                var instArr = JsonNode.Parse(instJson)?.AsArray();
                if (instArr != null)
                    foreach (var p in instArr)
                    {
                        var dn = p?["DisplayName"]?.GetValue<string>()    ?? "";
                        var dv = p?["DisplayVersion"]?.GetValue<string>() ?? "";
                        var pub = p?["Publisher"]?.GetValue<string>()     ?? "";
                        if (!string.IsNullOrEmpty(dn))
                        {
                            if (!d.InstalledProducts.Contains(dn, StringComparer.OrdinalIgnoreCase))
                                d.InstalledProducts.Add(dn);
                            if (!d.InstalledProductEntries.Any(e =>
                                    e.DisplayName.Equals(dn, StringComparison.OrdinalIgnoreCase)))
                                d.InstalledProductEntries.Add(new InstalledProductEntry
                                {
                                    DisplayName    = dn,
                                    DisplayVersion = dv,
                                    Publisher      = pub,
                                });
                        }
                    }
            }
            catch { }
        }

        // registry/ocsp_ca_certs.json — captured HKLM\SOFTWARE\Microsoft\SystemCertificates\CA\Certificates
        if (files.TryGetValue("registry/ocsp_ca_certs.json", out var ocspCaJson)
            && !string.IsNullOrEmpty(ocspCaJson))
        {
            try
            {
                // Fills the registry-style dictionaries as if the key had been read live: the root
                // path in RegExists, each value name as a subkey in RegSubKeys, and each hex blob
                // in RegBinaries under "root\name#Blob"; for example the name "ABCD" gives
                // "...\Certificates\ABCD#Blob".
                var blobObj = JsonNode.Parse(ocspCaJson)?.AsObject();
                if (blobObj != null)
                {
                    // Mark the root key as present so HasRegistryKey() works.
                    const string caRootKey = @"SOFTWARE\Microsoft\SystemCertificates\CA\Certificates";
                    // The root is marked present even when the object is empty or every blob is
                    // empty.
                    d.RegExists.Add(caRootKey);

                    var subKeys = new List<string>();
                    foreach (var kvp in blobObj)
                    {
                        var blobHex = kvp.Value?.GetValue<string>() ?? "";
                        if (!string.IsNullOrEmpty(blobHex))
                        {
                            // Populate RegSubKeys so EnumerateSubKeyNames() works.
                            subKeys.Add(kvp.Key);
                            // Populate RegBinaries with "path#Blob" key so GetBytes() works.
                            d.RegBinaries[$@"{caRootKey}\{kvp.Key}#Blob"] = blobHex;
                        }
                    }
                    // The subkey list is written only when at least one non-empty blob was found.
                    if (subKeys.Count > 0)
                        d.RegSubKeys[caRootKey] = subKeys;
                }
            }
            catch { /* non-critical */ }
        }

        // registry/webhosting_certs.json — captured HKLM\SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates
        if (files.TryGetValue("registry/webhosting_certs.json", out var webHostJson)
            && !string.IsNullOrEmpty(webHostJson))
        {
            try
            {
                var blobObj = JsonNode.Parse(webHostJson)?.AsObject();
                if (blobObj != null)
                {
                    // Same mapping as the CA certificates block above, under the WebHosting
                    // certificate root.
                    const string whRootKey = @"SOFTWARE\Microsoft\SystemCertificates\WebHosting\Certificates";
                    d.RegExists.Add(whRootKey);
                    var subKeys = new List<string>();
                    foreach (var kvp in blobObj)
                    {
                        var blobHex = kvp.Value?.GetValue<string>() ?? "";
                        if (!string.IsNullOrEmpty(blobHex))
                        {
                            subKeys.Add(kvp.Key);
                            d.RegBinaries[$@"{whRootKey}\{kvp.Key}#Blob"] = blobHex;
                        }
                    }
                    if (subKeys.Count > 0)
                        d.RegSubKeys[whRootKey] = subKeys;
                }
            }
            catch { /* non-critical */ }
        }

        // system/capolicy.inf — ADCS CA policy file
        if (files.TryGetValue("system/capolicy.inf", out var capolicyText)
            && !string.IsNullOrEmpty(capolicyText))
        {
            // The policy file is kept as raw text for later checks; nothing is parsed here.
            d.CaPolicyInfContent = capolicyText;
        }

        // iis/applicationHost.config — raw content kept for IIS checks
        if (files.TryGetValue("iis/applicationHost.config", out var appHostContent)
            && !string.IsNullOrEmpty(appHostContent)
            && !appHostContent.StartsWith("("))
        {
            // Kept in full alongside the values already parsed from it above, using the same "("
            // test.
            d.ApplicationHostConfigContent = appHostContent;
        }

        // iis/administration.config — raw text
        if (files.TryGetValue("iis/administration.config", out var adminCfg)
            && !string.IsNullOrEmpty(adminCfg))
        {
            // Kept as raw text; no "(" test is applied to this file.
            d.AdministrationConfigContent = adminCfg;
        }

        // system/rsat_tools.json — ordered [{Name, Category, Installed}, ...]
        if (files.TryGetValue("system/rsat_tools.json", out var rsatJson) && !string.IsNullOrEmpty(rsatJson))
        {
            try
            {
                // Entries with no Name are skipped; Installed must be a JSON boolean, and a value
                // of another type throws and ends the block with the entries added so far.
                var arr = JsonNode.Parse(rsatJson)?.AsArray();
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var nm = item?["Name"]?.GetValue<string>() ?? "";
                        if (string.IsNullOrEmpty(nm)) continue;
                        d.RsatToolEntries.Add(new RsatToolEntry
                        {
                            Name      = nm,
                            Category  = item?["Category"]?.GetValue<string>() ?? "",
                            Installed = item?["Installed"]?.GetValue<bool>()   ?? false,
                        });
                    }
                }
            }
            catch { /* non-critical */ }
        }

        // system/certenroll_inf.json — captured CertEnroll directory .inf/.txt files
        if (files.TryGetValue("system/certenroll_inf.json", out var certEnrollJson)
            && !string.IsNullOrEmpty(certEnrollJson))
        {
            try
            {
                // Maps file name to content; entries with an empty name or empty content are
                // skipped.
                var obj = JsonNode.Parse(certEnrollJson)?.AsObject();
                if (obj != null)
                {
                    foreach (var kvp in obj)
                    {
                        var content = kvp.Value?.GetValue<string>() ?? "";
                        if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(content))
                            d.CertEnrollInfFiles[kvp.Key] = content;
                    }
                }
            }
            catch { }
        }

        // Called after every section above has run; the counts logged next are read after this
        // call.
        d.PopulateFirewallRuleLists();

        // Debug: report counts so missing data is visible in AppLogger.
        AppLogger.Verbose($"  BuildServerCollectionData: firewall rules " +
                          $"gpo={d.FirewallGpoRuleValues.Count} " +
                          $"local={d.FirewallLocalRuleValues.Count}");

        // The same object is both returned and, in Import, stored on the result and persisted.
        return d;
    }

    /// <summary>
    /// Parses applicationHost.config to construct pool mapping key -> "IIS AppPool\PoolName"
    /// and resolves actual accounts based on common patterns.
    /// </summary>
    private static void ParseApplicationHostPoolAccounts(string xml, ServerCollectionData data)
    {
        // IisInstalled is set before parsing, so even XML that fails to parse marks IIS as
        // installed; any later error is swallowed and keeps whatever entries were already added.
        try
        {
            data.IisInstalled = true;
            var xdoc = System.Xml.Linq.XDocument.Parse(xml);
            // Uses the first applicationPools element anywhere in the document; if none exists,
            // the defaults and pool loop below find nothing.
            var appPools = xdoc.Descendants("applicationPools").FirstOrDefault();
            
            var defaultsPm = appPools?.Element("applicationPoolDefaults")?.Element("processModel");
            // Pool defaults come from applicationPoolDefaults/processModel; without them the
            // identity is ApplicationPoolIdentity with no user name.
            string defaultIdentity = (string?)defaultsPm?.Attribute("identityType") ?? "ApplicationPoolIdentity";
            string defaultUserName = (string?)defaultsPm?.Attribute("userName") ?? "";

            // 1. Parse Application Pools
            foreach (var poolEl in appPools?.Elements("add") ?? Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                string poolName = (string?)poolEl.Attribute("name") ?? "";
                if (string.IsNullOrEmpty(poolName)) continue;

                var poolPm = poolEl.Elements("processModel").FirstOrDefault();
                string identityType = (string?)poolPm?.Attribute("identityType") ?? defaultIdentity;
                string customUser = (string?)poolPm?.Attribute("userName") ?? defaultUserName;

                // Maps the identity type to an account name; for example a pool "DefaultAppPool"
                // with no processModel and no default user resolves to "IIS
                // AppPool\DefaultAppPool". An unknown identity type is kept as its own text, and
                // SpecificUser without a userName resolves to an empty string, which is skipped
                // below.
                string resolved = identityType switch
                {
                    "LocalSystem"          => @"NT AUTHORITY\SYSTEM",
                    "LocalService"         => @"NT AUTHORITY\LOCAL SERVICE",
                    "NetworkService"       => @"NT AUTHORITY\NETWORK SERVICE",
                    "ApplicationPoolIdentity" => string.IsNullOrEmpty(customUser) ? $@"IIS AppPool\{poolName}" : customUser,
                    "SpecificUser"         => customUser,
                    _                      => identityType
                };

                // The first value for a pool wins, including any value already taken from
                // apppool_accounts.json.
                if (!string.IsNullOrEmpty(resolved) && !data.IisAppPoolAccounts.ContainsKey(poolName))
                {
                    data.IisAppPoolAccounts[poolName] = resolved;
                }
            }

            // 2. Parse Sites & Applications to map NodeKey -> AppPoolName
            foreach (var siteEl in xdoc.Descendants("site"))
            {
                // A site without a name is keyed as "site" plus its id, for example "site2".
                string siteName = (string?)siteEl.Attribute("name") ?? ("site" + (string?)siteEl.Attribute("id"));

                // Applications inside the site
                foreach (var appEl in siteEl.Elements("application"))
                {
                    string appPath = (string?)appEl.Attribute("path") ?? "";
                    string appPool = (string?)appEl.Attribute("applicationPool") ?? "";
                    if (!string.IsNullOrEmpty(appPool))
                    {
                        // The key joins the site name and the application path, for example
                        // "Default Web Site" and "/CertSrv" give "Default Web Site/CertSrv";
                        // TryAdd keeps the first pool for a repeated key.
                        string mapKey = siteName + appPath;
                        data.IisAppToPool.TryAdd(mapKey, appPool);
                    }
                }

                // Bindings inside the site represent root application defaults
                foreach (var bindEl in siteEl.Descendants("binding"))
                {
                    // Only http and https bindings are used; the protocol is compared in lower
                    // case.
                    string protocol = ((string?)bindEl.Attribute("protocol") ?? "").Trim().ToLowerInvariant();
                    if (protocol != "http" && protocol != "https")
                        continue;

                    string info = ((string?)bindEl.Attribute("bindingInformation") ?? "").Trim();
                    var parts = info.Split(':');
                    string ip = parts.Length >= 1 && !string.IsNullOrEmpty(parts[0]) ? parts[0] : "*";
                    string port = parts.Length >= 2 && !string.IsNullOrEmpty(parts[1]) ? parts[1] : (protocol == "https" ? "443" : "80");
                    string host = parts.Length >= 3 && !string.IsNullOrEmpty(parts[2]) ? parts[2] : ip;
                    string scheme = $"{protocol}://{host}:{port}";

                    // Duplicate URLs across sites are kept once.
                    if (!data.IisDefaultSiteBindings.Contains(scheme))
                    {
                        data.IisDefaultSiteBindings.Add(scheme);
                    }
                }

            }
        }
        catch { /* Ignore exceptions */ }
    }

private static void ParseEnrollmentServerUrls(string text, ServerCollectionData data)
{
    // Capture all unique https:// URLs embedded in any line of the enrollment servers output.
    var lines = text.Split('\n');
    foreach (var line in lines)
    {
        var trimmed = line.Trim();
        var idx = trimmed.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) continue;
        var url = trimmed[idx..].Trim().TrimEnd('\'', '"', ',', ';');
        if (!string.IsNullOrEmpty(url) && !data.EnrollmentServerUrls.Contains(url))
            data.EnrollmentServerUrls.Add(url);
    }
}

        // ── certutil -store output parser ────────────────────────────────────────────

    /// <summary>Parses certutil -store output into <see cref="ServerCollectionData.CertificateEntries"/>.</summary>
    private static void ParseCertutilStoreText(string text, string storeName, ServerCollectionData data)
    {
        // The certutil output is split on runs of 16 '=' characters; each block is treated as one
        // certificate, and blocks without "Serial Number" or "Subject:" are skipped. Any exception
        // ends the parse and keeps the entries added so far.
        try
        {
            var blocks = text.Split(new[] { "================" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var block in blocks)
            {
                // Returns the text after the first colon of the first line in the block that
                // starts with the label, or an empty string if no line does.
                string GetField(string label)
                {
                    foreach (var line in block.Split('\n'))
                    {
                        var trimmed = line.Trim();
                        if (trimmed.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                            return trimmed[(trimmed.IndexOf(':') + 1)..].Trim();
                    }
                    return "";
                }

                if (!block.Contains("Serial Number", StringComparison.OrdinalIgnoreCase) &&
                    !block.Contains("Subject:",      StringComparison.OrdinalIgnoreCase))
                    continue;

                string thumbprint = "";
                foreach (var line in block.Split('\n'))
                {
                    var trimmed = line.Trim();
                    // 16 is the length of "Cert Hash(sha1):"; the spaces between hex pairs are
                    // removed, so "ab cd ef" becomes "abcdef".
                    if (trimmed.StartsWith("Cert Hash(sha1):", StringComparison.OrdinalIgnoreCase))
                    {
                        thumbprint = trimmed[16..].Trim().Replace(" ", "");
                        break;
                    }
                }

                string subject   = GetField("Subject:");
                string issuer    = GetField("Issuer:");
                string notBefore = GetField("NotBefore:");
                string notAfter  = GetField("NotAfter:");
                // The longer template label is tried first, then the shorter one.
                string tmpl      = GetField("Certificate Template Name (Certificate Type):");
                if (string.IsNullOrEmpty(tmpl))
                    tmpl = GetField("Certificate Template Name:");
                
                string templateOid = "";
                // A template OID is taken only from a value that starts with a digit, up to its
                // first space, so "1.2.3 (Web)" gives "1.2.3"; the "Certificate Template:" value
                // is preferred over the "Template:" value.
                string vc = GetField("Certificate Template:");
                string vt = GetField("Template:");
                if (!string.IsNullOrEmpty(vc) && vc.Length > 0 && char.IsDigit(vc[0]))
                    templateOid = vc.Split(' ')[0];
                if (string.IsNullOrEmpty(templateOid) && !string.IsNullOrEmpty(vt) && vt.Length > 0 && char.IsDigit(vt[0]))
                    templateOid = vt.Split(' ')[0];
                // Together with the next check, an empty template name falls back to the whole
                // "Template:" value, whether or not it starts with a digit.
                if (string.IsNullOrEmpty(tmpl) && !string.IsNullOrEmpty(vt))
                {
                    if (vt.Length == 0 || !char.IsDigit(vt[0]))
                        tmpl = vt;
                }
                if (string.IsNullOrEmpty(tmpl) && !string.IsNullOrEmpty(vt))
                    tmpl = vt;

                var purposes = new List<string>();
                bool captureEku = false;
                foreach (var line in block.Split('\n'))
                {
                    var t = line.Trim();
                    // After the "Enhanced Key Usage" header, each non-blank line adds the text
                    // before its first '(', so "Server Authentication (1.3.6.1.5.5.7.3.1)" adds
                    // "Server Authentication". Blank lines are passed over, and capture stops at a
                    // "Key Usage" line or at a line that neither starts with a digit nor contains
                    // '('.
                    if (t.StartsWith("Enhanced Key Usage", StringComparison.OrdinalIgnoreCase))
                    {
                        captureEku = true;
                        continue;
                    }
                    if (captureEku)
                    {
                        if (t.StartsWith("Key Usage") || 
                           (t.Length > 0 && !t.StartsWith(" ") && !char.IsDigit(t[0]) && !t.StartsWith("(") && !t.Contains("(")))
                        {
                            break;
                        }
                        if (!string.IsNullOrWhiteSpace(t))
                        {
                            var token = t.Split('(')[0].Trim();
                            purposes.Add(token);
                        }
                    }
                }
                string purpose = string.Join(", ", purposes);

                var sans = new List<string>();
                // After the "Subject Alternative Name" header, indented lines and lines with a
                // known name prefix keep the capture going, and the first other non-blank line
                // ends it. Prefixes map to "DNS:", "IP:", "Email:" and "UPN:", so "DNS Name=host1"
                // adds "DNS:host1". "URL=" lines keep the capture going but add nothing, and an
                // "Other Name:" line without '=' adds nothing while a following "Principal
                // Name=a@b" line adds "UPN:a@b".
                bool captureSans = false;
                foreach (var line in block.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.StartsWith("Subject Alternative Name", StringComparison.OrdinalIgnoreCase))
                    {
                        captureSans = true;
                        continue;
                    }
                    if (captureSans)
                    {
                        bool indented = line.StartsWith("    ") || line.StartsWith("\t");
                        if (t.Length > 0 && !indented && 
                            !t.StartsWith("DNS Name", StringComparison.OrdinalIgnoreCase) && 
                            !t.StartsWith("IP Address", StringComparison.OrdinalIgnoreCase) && 
                            !t.StartsWith("Other Name", StringComparison.OrdinalIgnoreCase) && 
                            !t.StartsWith("RFC822 Name", StringComparison.OrdinalIgnoreCase) && 
                            !t.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }

                        if (t.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase))
                            sans.Add("DNS:" + t["DNS Name=".Length..].Trim());
                        else if (t.StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase))
                            sans.Add("IP:" + t["IP Address=".Length..].Trim());
                        else if (t.StartsWith("RFC822 Name=", StringComparison.OrdinalIgnoreCase))
                            sans.Add("Email:" + t["RFC822 Name=".Length..].Trim());
                        else if (t.StartsWith("Other Name:", StringComparison.OrdinalIgnoreCase) || 
                                 t.StartsWith("Principal Name=", StringComparison.OrdinalIgnoreCase))
                        {
                            var eqIdx = t.IndexOf('=');
                            if (eqIdx >= 0)
                                sans.Add("UPN:" + t[(eqIdx + 1)..].Trim());
                        }
                    }
                }

                // A block yields an entry only when it has a thumbprint or a subject. Entries with
                // a thumbprint are de-duplicated against existing entries without regard to case,
                // while entries without one are always added.
                if (!string.IsNullOrEmpty(thumbprint) || !string.IsNullOrEmpty(subject))
                {
                    var entry = new CertificateEntry
                    {
                        Thumbprint = thumbprint,
                        Subject    = subject,
                        Issuer     = issuer,
                        ValidFrom  = notBefore,
                        ValidTo    = notAfter,
                        Purpose    = purpose,
                        Store      = storeName,
                        Template   = tmpl,
                        TemplateOid = templateOid,
                        SubjectAlternativeNames = sans
                    };

                    if (string.IsNullOrEmpty(thumbprint) || !data.CertificateEntries.Any(e =>
                        e.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase)))
                    {
                        data.CertificateEntries.Add(entry);
                    }
                }
            }
        }
        catch { }
    }

    // A registry value as text: a JSON string as it is, a number or a bool as its JSON text.
    private static string RegistryValueText(JsonNode? value) =>
        value is JsonValue jv && jv.TryGetValue<string>(out var text) ? text : value?.ToString() ?? "";

    /// <summary>
    /// Parses a flat registry JSON dict: { "HKLM\SOFTWARE\PATH": { "Name": value, ... } }
    /// into RegStrings / RegDWords using key format "SOFTWARE\PATH#Name".
    /// </summary>
    private static void ParseFlatRegistryJson(string json, ServerCollectionData data)
    {
        // Each top-level key is a hive path and each inner property is a value. For example
        // {"HKLM\\SOFTWARE\\X": {"Enabled": 1, "Name": "abc"}} gives
        // RegDWords["SOFTWARE\X#Enabled"] = 1 and RegStrings["SOFTWARE\X#Name"] = "abc". Values
        // are read through RegistryValueText, so a string "5" is also stored as a DWORD, while
        // true, decimals and numbers outside the int range are stored as text.
        try
        {
            var root = JsonNode.Parse(json)?.AsObject();
            if (root == null) return;
            foreach (var hiveKvp in root)
            {
                // Strip HKLM\ prefix if present so keys match scanner's HasRegistryKey lookups
                var hklmPath = StripHklmPrefix(hiveKvp.Key);
                // A path that is empty after the prefix is stripped is skipped.
                if (string.IsNullOrEmpty(hklmPath)) continue;
                // Register the hive path so HasRegistryKey() returns true even when 0 named values were found.
                data.RegExists.Add(hklmPath);
                // AsObject throws when the value is not an object, which ends the whole parse
                // through the outer catch but keeps the entries already stored.
                var valuesNode = hiveKvp.Value?.AsObject();
                if (valuesNode == null) continue;
                foreach (var valKvp in valuesNode)
                {
                    var name  = valKvp.Key;
                    var strVal = RegistryValueText(valKvp.Value);
                    var compositeKey = hklmPath + "#" + name;
                    if (int.TryParse(strVal, out var intVal))
                        data.RegDWords[compositeKey] = intVal;
                    else
                        data.RegStrings[compositeKey] = strVal;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Marks the path as existing, stores the properties of "_values" and any other non-bracketed
    /// properties as values, and recurses into every "[Name]" property as a subkey. For example
    /// {"_values": {"A": 1}, "[Sub]": {"B": "x"}} under root R gives RegDWords["R#A"] = 1,
    /// RegSubKeys[R] = ["Sub"], RegStrings["R\Sub#B"] = "x", and both R and R\Sub in RegExists.
    /// Exceptions are not caught here; the caller's catch ends that file's parse.
    /// </summary>
    private static void ParseRecursiveRegistryNode(JsonNode node, string currentPath, ServerCollectionData data)
    {
        data.RegExists.Add(currentPath);
        // An array or plain value still marks the path as existing, but nothing below it is read.
        var obj = node as JsonObject;
        if (obj == null) return;

        var childKeys = new List<string>();

        foreach (var kvp in obj)
        {
            if (kvp.Key == "_values")
            {
                // AsObject throws when "_values" is not an object, ending the parse of this
                // registry file in the caller's catch.
                var valsObj = kvp.Value?.AsObject();
                if (valsObj != null)
                {
                    foreach (var valKvp in valsObj)
                    {
                        var compositeKey = currentPath + "#" + valKvp.Key;
                        var strVal = RegistryValueText(valKvp.Value);
                        if (int.TryParse(strVal, out var intVal))
                            data.RegDWords[compositeKey] = intVal;
                        else
                            data.RegStrings[compositeKey] = strVal;
                    }
                }
            }
            else if (kvp.Key.StartsWith("[") && kvp.Key.EndsWith("]"))
            {
                // The range [1..^1] drops the brackets, so "[Parameters]" gives "Parameters"; "[]"
                // gives an empty name and a path ending in a backslash.
                var childName = kvp.Key[1..^1];
                var childPath = currentPath + "\\" + childName;
                childKeys.Add(childName);
                if (kvp.Value != null)
                    ParseRecursiveRegistryNode(kvp.Value, childPath, data);
            }
            else
            {
                var compositeKey = currentPath + "#" + kvp.Key;
                var strVal = RegistryValueText(kvp.Value);
                if (int.TryParse(strVal, out var intVal))
                    data.RegDWords[compositeKey] = intVal;
                else
                    data.RegStrings[compositeKey] = strVal;
            }
        }

        // The list replaces any earlier subkey list stored for the same path; a key with no
        // bracketed children gets no entry.
        if (childKeys.Count > 0)
            data.RegSubKeys[currentPath] = childKeys;
    }

    /// <summary>
    /// 5 is the length of "HKLM\" and 19 the length of "HKEY_LOCAL_MACHINE\"; both are matched
    /// without regard to case, and paths under other hives are returned unchanged.
    /// </summary>
    private static string StripHklmPrefix(string path)
    {
        if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
            return path[5..];
        if (path.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
            return path[19..];
        return path;
    }

    // ── AES helpers ───────────────────────────────────────────────────────

    public static byte[] AesEncrypt(byte[] data, byte[] key, byte[] iv)
    {
        // CBC with PKCS7 padding makes the output the input length rounded up to the next multiple
        // of 16, with a full extra block when the input is already a multiple; for example 100
        // bytes give 112, and 96 bytes also give 112. The Key and IV setters throw unless the key
        // is 16, 24 or 32 bytes and the IV is 16.
        using var aes = Aes.Create();
        aes.Key   = key;
        aes.IV    = iv;
        aes.Mode  = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        return enc.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>
    /// Must use the same mode and padding as AesEncrypt; TransformFinalBlock throws when the
    /// padding check fails, which Import reports as a failed import.
    /// </summary>
    private static byte[] AesDecrypt(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key   = key;
        aes.IV    = iv;
        aes.Mode  = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>
    /// Writes the layout that Import reads: the magic bytes, the session id as ASCII, then the
    /// ciphertext. The id must be the 36-character "D" form of a GUID, because Import reads exactly
    /// 36 bytes before decrypting.
    /// </summary>
    public static byte[] BuildPackage(string sessionId, byte[] zipBytes, byte[] key, byte[] iv)
    {
        var encrypted = AesEncrypt(zipBytes, key, iv);
        var sidBytes  = Encoding.ASCII.GetBytes(sessionId);   // always 36 bytes
        using var ms  = new MemoryStream();
        ms.Write(Magic);
        ms.Write(sidBytes);
        ms.Write(encrypted);
        return ms.ToArray();
    }

    // ── Package constants ────────────────────────────────────────────────

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("LORDALINPKG");

    /// <summary>
    /// %~dp0 expands to the batch file's own folder with a trailing backslash, so the collector
    /// starts no matter what the current directory is; "if errorlevel 1 pause" keeps the window
    /// open when the collector exits with a non-zero code.
    /// </summary>
    private const string LauncherBat =
        "@echo off\necho Lordalin Offline Collector\necho ========================\n" +
        "\"%~dp0Lordalin_Collector.exe\" --collect\nif errorlevel 1 pause";

    /// <summary>
    /// The text names Lordalin_Collector.exe, Run-Collector.bat and session.dat, the same entry
    /// names GenerateDownload writes, so renaming any of those entries needs a matching change
    /// here.
    /// </summary>
    private const string ReadmeTxt =
        "Lordalin Offline Collector\n" +
        "=======================\n" +
        "This package collects PKI configuration data from an air-gapped server for\n" +
        "import into Lordalin.\n\n" +
        "IMPORTANT — MUST BE RUN FROM AN ADMINISTRATOR COMMAND PROMPT\n" +
        "-------------------------------------------------------------\n" +
        "Do NOT double-click Lordalin_Collector.exe or Run-Collector.bat from Explorer.\n" +
        "The collector requires Administrator privileges AND an interactive console.\n" +
        "Double-clicking will cause the window to flash and close immediately.\n\n" +
        "IMPORTANT: This package is single-use. The session key in session.dat is\n" +
        "unique to this download and will be invalidated after the first import.\n\n" +
        "Instructions:\n" +
        "1. Copy this entire folder to the target server (USB, shared folder, etc.)\n" +
        "2. Open an Administrator command prompt (Win+X > \"Terminal (Admin)\"\n" +
        "   or search for \"cmd\", right-click > \"Run as administrator\")\n" +
        "3. Navigate to the folder:\n" +
        "      cd C:\\Path\\To\\ExtractedFolder\n" +
        "4. Run the collector:\n" +
        "      Lordalin_Collector.exe --collect\n" +
        "5. Wait for the collection to complete — a .lordalinpkg file will be created\n" +
        "   in the same folder\n" +
        "6. Copy the .lordalinpkg file back to the Lordalin workstation\n" +
        "7. In Lordalin > Assessment > Offline Collector, click Import and select the file\n\n" +
        "The .lordalinpkg file is AES-256 encrypted and can only be decrypted by the\n" +
        "Lordalin instance that generated this package. Do not share session.dat.\n\n" +
        "A detailed collector.log is embedded in the package and will be visible in\n" +
        "Lordalin after import (Assessment > Offline Collector > select the session row).";
}
