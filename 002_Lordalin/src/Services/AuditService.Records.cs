using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Lordalin.Services;

// Manages audit_db.sqlite -- Lordalin's persistent database.
//
// Tables:
//   lordalin_installs          -- who has run Lordalin and when
//   ca_sync_progress          -- live snapshot sync progress per CA
//   eol_email_log             -- tracks which EOL alert emails have been sent
//   survey_commits            -- certificate survey progress/commit snapshots
//   group_change_log          -- AD DS group membership change records per cycle
public static partial class AuditService
{
    // -- CaSyncProgress -------------------------------------------------------
    
    public record CaSyncProgressRow(
        string SourceCa,
        long   SyncedRows,
        long   CaMaxRequestId,
        long   HighWaterMark,
        string Phase,
        string LastRunUtc,
        string LastError,
        long   CaActualRows);

    // -- Overall sync progress (for snapshot) --------------------------------
    
    public record CaSyncProgress(
        List<CaSyncProgressRow> PerCa,
        double OverallPct,
        long   TotalSynced,
        long   TotalCaMax);

    // -- EOL email log --------------------------------------------------------
    
    public record EolEmailLogEntry(
        string CaConfig,
        string RequestId,
        string CaName,
        string CommonName,
        string SentAt,
        string SentBy);

    // TOTP users register
    
    public record TotpUser(
        string Username,
        string Secret,
        string RegisteredAt);

    // Survey commit records
    /// <summary>Summary row from survey_commits — used by the Survey List dialog.</summary>
    public record SurveyCommitInfo(
        long   Id,
        string CommittedAt,
        string CommittedBy);

    // AD DS group change log records
    
    public partial record GroupChangeRecord(
        string GroupName,
        string GroupDn,
        string ChangeType,
        string MemberSam,
        string MemberDisplay,
        string MemberType,
        string MemberDn,
        string DetectedBy,
        string DetectedAt);

}
