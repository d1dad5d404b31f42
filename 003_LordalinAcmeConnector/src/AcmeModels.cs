namespace Lordalin.AcmeConnector;

/// <summary>
/// Stored as JSON by AcmeStore. Timestamps are strings in the yyyy-MM-ddTHH:mm:ssZ form it
/// produces.
/// </summary>
public sealed class AcmeAccount
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "valid";
    public string JwkJson { get; set; } = "";                  // the registering RS256/ES256 key
    public List<string> Contact { get; set; } = new();         // parsed contact URI strings
    public string CreatedUtc { get; set; } = "";
    public string SourceIp { get; set; } = "";                 // IP of the creating client
    public string EabKeyId { get; set; }                       // external account binding key that authorized this account (if any)
}

public sealed class AcmeChallenge
{
    public string Type { get; set; } = "http-01";
    public string Token { get; set; } = "";
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Null until validation finishes.
    /// </summary>
    public string ValidatedUtc { get; set; }
    public string Error { get; set; }
}

public sealed class AcmeAuthorization
{
    public string Id { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Null when no expiry has been set.
    /// </summary>
    public string ExpiresUtc { get; set; }
    public AcmeChallenge Challenge { get; set; } = new();
}

public sealed class AcmeOrder
{
    public string Id { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Identifiers and AuthorizationIds are separate lists; nothing here keeps them the same length
    /// or order.
    /// </summary>
    public List<string> Identifiers { get; set; } = new();
    public List<string> AuthorizationIds { get; set; } = new();
    public string CreatedUtc { get; set; } = "";
    /// <summary>
    /// Optional requested validity bounds, as strings; null when the client gave none.
    /// </summary>
    public string NotBeforeUtc { get; set; }
    public string NotAfterUtc { get; set; }
    public string CertSerial { get; set; }                     // set once issued
    public string Error { get; set; }
}

/// <summary>
/// Provenance recorded for each cert issued: which ACME account + validated name(s)
/// + source IP authorized it.
/// </summary>
public sealed class AcmeProvenance
{
    public string Serial { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string ApiSourceIp { get; set; } = "";              // control-plane source IP
    /// <summary>
    /// Can differ from ApiSourceIp, because validation traffic arrives separately from the API
    /// call.
    /// </summary>
    public string ChallengeIp { get; set; } = "";              // source IP observed validating the name
    public string ChangeTicket { get; set; }
    public List<string> ValidatedNames { get; set; } = new();
    /// <summary>
    /// A record is keyed by Serial, so saving a second one with the same serial replaces the first.
    /// </summary>
    public string CsrFingerprint { get; set; } = "";
    public string IssuingCa { get; set; } = "";
    public string IssuedUtc { get; set; } = "";
}
