namespace Lordalin.Services
{
    /// <summary>Severity-classified finding from AD/network scan.</summary>
    public record AssessmentFindingRecord(
        string Severity,
        string Category,
        string Server,
        string Role,
        string CheckName,
        string Finding,
        string Recommendation,
        string Source,
        string Section     = "",
        string ReferenceUrl = ""
    );
}
