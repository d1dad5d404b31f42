namespace Lordalin.Services;

/// <summary>
/// Run-local view of a configured CA, carrying only what authorization selection needs.
/// The host/COM enumeration populates this; the logic below stays COM-free so it is
/// unit-testable.
/// </summary>
public sealed class AcmeCaCandidate
{
    /// <summary>Config string, e.g. "CAHOST\ContosoIssuingCA1" (server + CA common name).</summary>
    public string CaConfig { get; init; } = "";
    /// <summary>CA common/friendly name (enrollment policy list keys are CA-specific).</summary>
    public string CaName { get; init; } = "";
    /// <summary>The CA's Enterprise PKI enrollment policy list publishes the ACME template.</summary>
    public bool PublishesTemplate { get; init; }
    /// <summary>The CA responded to a live "certutil -ping".</summary>
    public bool Healthy { get; init; }
}

/// <summary>Result of one attempted issuance against a single CA.</summary>
public enum AttemptDisposition
{
    /// <summary>Issued; certificate returned.</summary>
    Issued,
    /// <summary>CA responded but policy refused — deterministic, never rotate by CA.</summary>
    Denied,
    /// <summary>CA unreachable / transport error / auth prompt — rotate to next candidate.</summary>
    Unavailable,
}

/// <summary>
/// One attempt's result against one CA; only Issued carries a certificate, and the factories are
/// the intended way to build it so Disposition and Certificate stay consistent.
/// </summary>
public sealed class AttemptResult
{
    /// <summary>What happened on this attempt.</summary>
    public AttemptDisposition Disposition { get; init; }
    /// <summary>PEM/PFX bytes on success; null otherwise.</summary>
    public byte[]? Certificate { get; init; }
    /// <summary>Denial text or error text to log/return.</summary>
    public string? Detail { get; init; }

    /// <summary>Build a successful result.</summary>
    public static AttemptResult Issued(byte[] cert, string? detail = null) =>
        new() { Disposition = AttemptDisposition.Issued, Certificate = cert, Detail = detail };

    /// <summary>Build an unavailable (retryable) result.</summary>
    public static AttemptResult Unavailable(string? detail = null) =>
        new() { Disposition = AttemptDisposition.Unavailable, Detail = detail };

    /// <summary>Build a policy-refusal (non-retryable) result.</summary>
    public static AttemptResult Denied(string? detail = null) =>
        new() { Disposition = AttemptDisposition.Denied, Detail = detail };
}

/// <summary>
/// Final status of a whole run; distinguishes "nobody publishes the template" from "publishers
/// existed but none answered" so callers can report them differently.
/// </summary>
public enum CaIssueStatus
{
    /// <summary>Issued by a CA; see <see cref="CaIssueOutcome.CaName"/>.</summary>
    Issued,
    /// <summary>A policy refusal ended the run (deterministic; no rotation).</summary>
    Denied,
    /// <summary>Candidates existed and were ALL tried; every one was unavailable.</summary>
    AllPublishingCasUnavailable,
    /// <summary>The ACME template is not published by ANY configured CA (distinct outcome).</summary>
    NoCaPublishesTemplate,
}

/// <summary>
/// Result of one Issue run; Attempts is always set, and is empty only for NoCaPublishesTemplate.
/// </summary>
public sealed class CaIssueOutcome
{
    /// <summary>Final outcome of the run.</summary>
    public CaIssueStatus Status { get; init; }
    /// <summary>CA that issued (Issued only).</summary>
    public string? CaName { get; init; }
    /// <summary>PEM/PFX bytes (Issued only).</summary>
    public byte[]? Certificate { get; init; }
    /// <summary>Failure/denial text.</summary>
    public string? Detail { get; init; }
    /// <summary>Ordered, audit-safe list of CA names actually attempted.</summary>
    public List<string> Attempts { get; init; } = new();
}

/// <summary>
/// CA-selection and failover rules for ACME issuance. Pure, deterministic, and host-independent
/// (no COM) so the ordering, skip, and per-attempt behavior are unit-testable. The host
/// supplies candidates (enterprise enumeration + live certutil -ping health) and an attempt
/// delegate.
/// </summary>
public static class AcmeCaSelector
{
    /// <summary>
    /// Deterministic candidate order: only CAs that publish the template, healthy ones first,
    /// then name (case-insensitive ordinal) so "first candidate" is reproducible.
    /// </summary>
    public static List<AcmeCaCandidate> SelectCandidates(IEnumerable<AcmeCaCandidate>? cas)
    {
        // A null input is treated as no CAs. Unhealthy publishers are kept but sorted last, so
        // they are still tried after healthy ones; e.g. {B healthy, a unhealthy, C healthy} yields
        // B, C, a.
        return (cas ?? Enumerable.Empty<AcmeCaCandidate>())
            .Where(c => c.PublishesTemplate)
            .OrderByDescending(c => c.Healthy)
            .ThenBy(c => c.CaName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Execute issuance with CA selection and failover. Each candidate is attempted with its own
    /// <see cref="AttemptResult"/>: Issued stops the loop; Denied stops the loop (deterministic
    /// policy denial must not rotate); Unavailable advances to the next candidate. If candidates
    /// existed and all were unavailable → <see cref="CaIssueStatus.AllPublishingCasUnavailable"/>;
    /// if none publish the template → <see cref="CaIssueStatus.NoCaPublishesTemplate"/>.
    /// </summary>
    public static CaIssueOutcome Issue(IEnumerable<AcmeCaCandidate>? cas, Func<AcmeCaCandidate, AttemptResult> attempt)
    {
        // Checked before candidate selection so a missing delegate fails even when no CA publishes
        // the template.
        if (attempt is null) throw new ArgumentNullException(nameof(attempt));
        var candidates = SelectCandidates(cas);
        var attempts = new List<string>();
        // Returning here is what keeps NoCaPublishesTemplate apart from
        // AllPublishingCasUnavailable; the loop below never runs on an empty list.
        if (candidates.Count == 0)
        {
            return new CaIssueOutcome
            {
                Status = CaIssueStatus.NoCaPublishesTemplate,
                Detail = "No CA publishes the configured ACME template.",
                Attempts = attempts,
            };
        }
        foreach (var ca in candidates)
        {
            // Recorded before the call, so a CA whose attempt throws is not reported back, but one
            // that returns any disposition is always listed.
            attempts.Add(ca.CaName);
            var r = attempt(ca);
            // Unavailable, and any disposition not handled here, falls through and moves on to the
            // next candidate.
            switch (r.Disposition)
            {
                case AttemptDisposition.Issued:
                    return new CaIssueOutcome
                    {
                        Status = CaIssueStatus.Issued,
                        CaName = ca.CaName,
                        Certificate = r.Certificate,
                        Detail = r.Detail,
                        Attempts = attempts,
                    };
                // A refusal ends the run at once: another CA would apply the same policy, so
                // rotating would only repeat the denial.
                case AttemptDisposition.Denied:
                    return new CaIssueOutcome
                    {
                        Status = CaIssueStatus.Denied,
                        CaName = ca.CaName,
                        Detail = r.Detail,
                        Attempts = attempts,
                    };
            }
        }
        // Reached only when every candidate was tried and none issued or denied.
        return new CaIssueOutcome
        {
            Status = CaIssueStatus.AllPublishingCasUnavailable,
            Detail = "All CAs publishing the template were unavailable.",
            Attempts = attempts,
        };
    }
}
