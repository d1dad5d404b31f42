/*
 * Records how group memberships change over time. SaveGroupSnapshot compares a caller-supplied
 * member list with the snapshot stored for that group. Within one transaction it logs Added and
 * Removed events, replaces the snapshot, updates a per-group state row and prunes that group's
 * events older than 90 days. LoadGroupSnapshot, LoadGroupChanges and GetGroupChangeStatus read
 * those tables back, and RefreshAllGroupSnapshotsAsync runs SaveGroupSnapshot for many groups off
 * the calling thread. Each method that opens a connection first calls EnsureGroupSnapshotTables,
 * and none of them throw: errors are swallowed and an empty or partial result is returned.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lordalin.Services;

public static partial class AuditService
{
    /// <summary>
    /// Machine-wide location under the common application data folder, so every Windows user on the
    /// host shares one database; _dbPath starts from it but is not readonly.
    /// </summary>
    private static readonly string _defaultDbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BrivaRia", "Lordalin", "database", "lordalin.db");
    private static string _dbPath = _defaultDbPath;
    private static readonly byte[] _dbKeySalt = new byte[32]; // placeholder: set the deployment's key salt
    private static readonly object _initLock = new object();
    private static string _liveDbType = "SQLite";
    /// <summary>
    /// Captured once, when the type is initialized, from the Windows identity of the running
    /// process, so later impersonation does not change it.
    /// </summary>
    private static readonly string _actor = WindowsIdentity.GetCurrent().Name;
    private static readonly string _machine = Environment.MachineName;

    public record UserReference(int Id, string ControlId, string Url, string AddedBy, string AddedAt);

    public record ExternalDbInfo(
        string Engine,
        string MachineName,
        string Edition,
        string Database,
        long   SizeBytes,
        string Drive,
        string PhysicalPath,
        bool   IsExpress);

    public partial record LordalinInstall(
        string MachineName,
        string UserDomain,
        string UserName,
        string LastSeenUtc,
        string FirstSeenUtc,
        string LordalinVersion);

    // =========================================================================
    // GROUP CHANGE TRACKING
    // Tracks membership changes (additions and removals) in AD groups
    // by comparing a stored snapshot against the current live membership.
    // Changes are stored in the local database and kept for 90 days.
    // =========================================================================

    /// <summary>
    /// Saves the current group membership as the new baseline snapshot.
    /// Any members that were added or removed since the last snapshot are logged as change events.
    /// On the very first snapshot for a group, no changes are recorded — just the baseline.
    /// </summary>
    public static List<GroupChangeRecord> SaveGroupSnapshot(
        string        groupName,
        string        groupDn,
        IEnumerable<(string Sam, string Display, string Type, string Dn)> currentMembers,
        string        detectedBy)
    {
        // Declared before the try so a list can still be returned after an exception is swallowed;
        // it then holds whatever events were computed before the failure.
        var newChanges = new List<GroupChangeRecord>();
        try
        {
            EnsureGroupSnapshotTables();
            using var conn = OpenLiveConnection();
            // Every read and write below shares this transaction, so the event log, snapshot and
            // state row change together; if anything throws before Commit, disposing the
            // uncommitted transaction rolls it back.
            using var tx   = conn.BeginTransaction();

            // Fixed-width, zero-padded text sorts in time order, which the 90-day purge comparison
            // and the ORDER BY DetectedAt in LoadGroupChanges depend on.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";

            // Step 1: Determine whether this is the first-ever snapshot for this group.
            // On first snapshot we just record the baseline — no "added/removed" events.
            bool isFirstSnapshot;
            using (var chk = conn.CreateCommand())
            {
                chk.Transaction = tx;
                chk.CommandText = "SELECT 1 FROM GroupSnapshotState WHERE GroupName=$gn COLLATE NOCASE LIMIT 1";
                AddDbParam(chk, "$gn", groupName);
                // ExecuteScalar returns null when no row matches, so a group without a state row
                // counts as never snapshotted.
                isFirstSnapshot = chk.ExecuteScalar() == null;
            }

            // Step 2: Load previous snapshot
            var prevSam = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive keys match the COLLATE NOCASE lookups, so "JSmith" and "jsmith"
            // count as the same member and produce no spurious Added/Removed pair.
            var prevInfo = new Dictionary<string, (string Display, string Type, string Dn)>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT MemberSam, MemberDisplay, MemberType, MemberDn FROM GroupMemberSnapshot WHERE GroupName=$gn COLLATE NOCASE";
                AddDbParam(cmd, "$gn", groupName);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    string sam = rd.GetString(0);
                    prevSam.Add(sam);
                    prevInfo[sam] = (rd.GetString(1), rd.GetString(2), rd.GetString(3));
                }
            }

            // Materialized once because the members are enumerated three times (set, added loop,
            // insert loop); a lazy loader would otherwise run again on each pass.
            var currList = currentMembers.ToList();
            var currSams = new HashSet<string>(currList.Select(m => m.Sam), StringComparer.OrdinalIgnoreCase);

            // Step 3: Only detect changes on 2nd+ snapshot — skip on first-ever baseline
            if (!isFirstSnapshot)
            {
                // Example: previous {a, b} and current {b, c} give Removed a here and Added c
                // below, while b produces nothing; removed members take their details from the
                // stored snapshot.
                foreach (var removedSam in prevSam.Where(s => !currSams.Contains(s)))
                {
                    var info = prevInfo[removedSam];
                    newChanges.Add(new GroupChangeRecord(groupName, groupDn, "Removed",
                        removedSam, info.Display, info.Type, info.Dn, detectedBy, now));
                }
                // Iterates the list rather than the set so added members carry the current display
                // name, type and DN.
                foreach (var added in currList.Where(m => !prevSam.Contains(m.Sam)))
                {
                    newChanges.Add(new GroupChangeRecord(groupName, groupDn, "Added",
                        added.Sam, added.Display, added.Type, added.Dn, detectedBy, now));
                }
            }

            // Write change events to the log table
            foreach (var ch in newChanges)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"INSERT INTO GroupChangeEvent
    (GroupName,GroupDn,ChangeType,MemberSam,MemberDisplay,MemberType,MemberDn,DetectedBy,DetectedAt)
VALUES ($gn,$gd,$ct,$sam,$disp,$typ,$dn,$by,$at)";
                AddDbParam(cmd, "$gn",   ch.GroupName);
                AddDbParam(cmd, "$gd",   ch.GroupDn);
                AddDbParam(cmd, "$ct",   ch.ChangeType);
                AddDbParam(cmd, "$sam",  ch.MemberSam);
                AddDbParam(cmd, "$disp", ch.MemberDisplay);
                AddDbParam(cmd, "$typ",  ch.MemberType);
                AddDbParam(cmd, "$dn",   ch.MemberDn);
                AddDbParam(cmd, "$by",   ch.DetectedBy);
                AddDbParam(cmd, "$at",   ch.DetectedAt);
                cmd.ExecuteNonQuery();
            }

            // Replace snapshot with current membership
            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                // Delete-then-insert replaces the whole snapshot, so members who left do not
                // linger in it.
                del.CommandText = "DELETE FROM GroupMemberSnapshot WHERE GroupName=$gn COLLATE NOCASE";
                AddDbParam(del, "$gn", groupName);
                del.ExecuteNonQuery();
            }
            foreach (var m in currList)
            {
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText =
                    @"INSERT INTO GroupMemberSnapshot (GroupName,GroupDn,MemberSam,MemberDisplay,MemberType,MemberDn,SnapshotTime)
VALUES ($gn,$gd,$sam,$disp,$typ,$dn,$t)";
                AddDbParam(ins, "$gn",   groupName);
                AddDbParam(ins, "$gd",   groupDn);
                AddDbParam(ins, "$sam",  m.Sam);
                AddDbParam(ins, "$disp", m.Display);
                AddDbParam(ins, "$typ",  m.Type);
                AddDbParam(ins, "$dn",   m.Dn);
                AddDbParam(ins, "$t",    now);
                ins.ExecuteNonQuery();
            }

            // Mark this group as snapshotted in the state table
            using (var stateCmd = conn.CreateCommand())
            {
                stateCmd.Transaction = tx;
                // The upsert keeps FirstSnapshotAt from the first insert and only moves
                // LastSnapshotAt; this row is what makes the next call a non-first snapshot, even
                // for a group that had no members.
                stateCmd.CommandText =
                    @"INSERT INTO GroupSnapshotState (GroupName, FirstSnapshotAt, LastSnapshotAt)
VALUES ($gn, $t, $t)
ON CONFLICT(GroupName) DO UPDATE SET LastSnapshotAt = excluded.LastSnapshotAt;";
                AddDbParam(stateCmd, "$gn", groupName);
                AddDbParam(stateCmd, "$t",  now);
                stateCmd.ExecuteNonQuery();
            }

            // Purge change events older than 90 days for this group
            using (var purge = conn.CreateCommand())
            {
                purge.Transaction = tx;
                purge.CommandText =
                    "DELETE FROM GroupChangeEvent WHERE GroupName=$gn COLLATE NOCASE AND DetectedAt < $cutoff";
                AddDbParam(purge, "$gn",     groupName);
                // The cutoff uses the same text format as DetectedAt, so a plain string comparison
                // drops this group's events older than 90 days; other groups are pruned only when
                // they are snapshotted.
                AddDbParam(purge, "$cutoff", DateTime.UtcNow.AddDays(-90).ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                purge.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch { /* non-fatal */ }

        // Holds only the events detected by this call, not the full history.
        return newChanges;
    }

    /// <summary>
    /// Returns the last saved membership snapshot for a group from the local cache.
    /// </summary>
    public static List<(string Sam, string Display, string Type, string Dn, string SnapshotTime)>
        LoadGroupSnapshot(string groupName)
    {
        var result = new List<(string,string,string,string,string)>();
        try
        {
            EnsureGroupSnapshotTables();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // Sorted by member type, then display name, so members of the same kind are listed
            // together.
            cmd.CommandText =
                "SELECT MemberSam,MemberDisplay,MemberType,MemberDn,SnapshotTime FROM GroupMemberSnapshot WHERE GroupName=$gn COLLATE NOCASE ORDER BY MemberType,MemberDisplay";
            AddDbParam(cmd, "$gn", groupName);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                result.Add((rd.GetString(0), rd.GetString(1), rd.GetString(2),
                            rd.GetString(3), rd.GetString(4)));
        }
        catch (Exception ex) { AppLogger.Verbose("Suppressed: " + ex.Message); }
        return result;
    }

    /// <summary>
    /// Returns logged group change events, optionally filtered to one group.
    /// </summary>
    public static List<GroupChangeRecord> LoadGroupChanges(
        string? groupName = null, int limit = 200)
    {
        var results = new List<GroupChangeRecord>();
        try
        {
            EnsureGroupSnapshotTables();
            using var conn = OpenLiveConnection();
            using var cmd  = conn.CreateCommand();
            // Only null means all groups; an empty string filters on an empty group name.
            if (groupName == null)
            {
                cmd.CommandText =
                    "SELECT GroupName,GroupDn,ChangeType,MemberSam,MemberDisplay,MemberType,MemberDn,DetectedBy,DetectedAt FROM GroupChangeEvent ORDER BY DetectedAt DESC LIMIT $lim";
                // The newest events come first, and at most limit rows are returned.
                AddDbParam(cmd, "$lim", limit);
            }
            else
            {
                cmd.CommandText =
                    "SELECT GroupName,GroupDn,ChangeType,MemberSam,MemberDisplay,MemberType,MemberDn,DetectedBy,DetectedAt FROM GroupChangeEvent WHERE GroupName=$gn COLLATE NOCASE ORDER BY DetectedAt DESC LIMIT $lim";
                AddDbParam(cmd, "$gn",  groupName);
                AddDbParam(cmd, "$lim", limit);
            }
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                results.Add(new GroupChangeRecord(
                    rd.GetString(0), rd.GetString(1), rd.GetString(2),
                    rd.GetString(3), rd.GetString(4), rd.GetString(5),
                    rd.GetString(6), rd.GetString(7), rd.GetString(8)));
        }
        catch (Exception ex) { AppLogger.Verbose("Suppressed: " + ex.Message); }
        return results;
    }

    /// <summary>
    /// Returns a status dictionary for the group change tracker:
    ///   Key   = group name
    ///   Value = (HasChanges, LastSnapshotAt)
    /// Reads from the local database only.
    /// </summary>
    public static Dictionary<string, (bool HasChanges, string LastSnapshotAt)> GetGroupChangeStatus()
    {
        // Built in two passes: every group with a state row starts as false, then any group with a
        // logged event is set to true. The flag stays true while any event for that group remains
        // in the log.
        var result = new Dictionary<string, (bool HasChanges, string LastSnapshotAt)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureGroupSnapshotTables();
            using var conn = OpenLiveConnection();

            // Load all groups that have been snapshotted and when
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT GroupName, LastSnapshotAt FROM GroupSnapshotState";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    result[rd.GetString(0)] = (false, rd.GetString(1));
            }

            // Flag groups that have recorded change events
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT DISTINCT GroupName FROM GroupChangeEvent";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    string gn = rd.GetString(0);
                    // Groups that have events but no state row are skipped, so the result lists
                    // only snapshotted groups; the case-insensitive dictionary matches names that
                    // differ only in case.
                    if (result.TryGetValue(gn, out var existing))
                        result[gn] = (true, existing.LastSnapshotAt);
                }
            }
        }
        catch (Exception ex) { AppLogger.Verbose("Suppressed: " + ex.Message); }
        return result;
    }

    /// <summary>
    /// Saves a membership snapshot for every group in the provided list,
    /// loading each group's members through the given loader.
    /// Runs on a background thread and does not block the UI.
    /// </summary>
    public static async Task RefreshAllGroupSnapshotsAsync(
        IEnumerable<(string Name, string Dn)> groups,
        Func<string, IEnumerable<(string Sam, string Display, string Type, string Dn)>> memberLoader,
        string detectedBy)
    {
        // Materialized so the count check and the background loop both read the same sequence;
        // with no groups the method returns without starting a task.
        var groupList = groups.ToList();
        if (groupList.Count == 0) return;

        // Moves the synchronous loader calls and database work to the thread pool; groups are
        // still handled one after another, not in parallel.
        await Task.Run(() =>
        {
            foreach (var (name, dn) in groupList)
            {
                try
                {
                    // The loader receives the group's DN, not its name.
                    var members = memberLoader(dn);
                    SaveGroupSnapshot(name, dn, members, detectedBy);
                }
                catch (Exception ex)
                {
                    // The per-group catch lets the remaining groups continue. SaveGroupSnapshot
                    // swallows its own errors, so this mainly catches exceptions thrown by the
                    // loader call itself.
                    AppLogger.Verbose($"Startup group snapshot failed for {name}: {ex.Message}");
                }
            }
        });
    }

}
