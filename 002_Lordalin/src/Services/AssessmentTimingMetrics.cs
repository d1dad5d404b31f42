namespace Lordalin.Services
{
    /// <summary>Wall-clock timing for a single assessment + scan metrics.</summary>
    public record AssessmentTimingMetrics(
        long TotalMs,
        long ServerScanMs,
        long GpoScanMs,
        long TemplateEscMs,
        long ForestEscMs,
        long HsmMs,
        long GpoAnalysisMs,
        int ServerCount,
        int ActiveServerCount
    );
}
