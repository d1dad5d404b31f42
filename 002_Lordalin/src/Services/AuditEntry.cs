namespace Lordalin.Services
{
    /// <summary>A single audited action.</summary>
    public record AuditEntry(
        long   Id,
        string Timestamp,
        string Actor,
        string Machine,
        string Action,
        string Target,
        string Details,
        bool   Success
    );
}
